/*
 * A console application base that copies the product configuration into branding and global
 * settings when constructed, then on run looks for an "activate" or "deactivate" argument and
 * hands it to a licensing wrapper. The wrapper is built through an overridable factory each time
 * one of those commands runs, and is kept in a field so ShutdownLicenseController can reach it
 * later. Failures the wrapper reports are logged through ExecContext and end the process with an
 * exit code. Subclasses supply the registry root and product name used to build the wrapper.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.ConsoleAsyncKit;
using TELTATRO.CoreKit;

namespace TELTATRO.ConsoleLicensingKit
{
    public abstract partial class LicensedAsyncConsoleApplication : AsyncConsoleApplication, ILicenseApplication
    {
        #region Fields

        private ConsoleLicensingWrapper _licenseWrapper;

        #endregion

        #region Constructor

        public LicensedAsyncConsoleApplication(IProductConfiguration productConfiguration)
            : base()
        {
            // Must be assigned first, because every following line reads from this property.
            ProductConfiguration = productConfiguration;

            Branding.Name = ProductConfiguration.Name;
            Branding.Version = ProductConfiguration.Version;
            Branding.ApplicationVersion = new Version(ProductConfiguration.AssemblyVersion);
            GlobalVariables.ProgramVersion = ProductConfiguration.ProgramVersion;
            GlobalVariables.ProgramVersionValue = ProductConfiguration.ProductKeyVersion;
            GlobalVariables.ReleaseStatus = ProductConfiguration.ProductReleaseStatus;
            GlobalVariables.ProgramTitle = ProductConfiguration.ProductTitle;
            AppKit.Application.Shared.ProductConfiguration = ProductConfiguration;
            Title = ProductConfiguration.ProductTitle;
        }

        #endregion

        #region Methods

        protected override async Task<int> RunAsync(CancellationToken cancellationToken)
        {
            // Runs before any branch because the wrapper and both error reporters log through
            // ExecContext.
            InitExecContext(cancellationToken);

            // "activate" is checked first, so if both arguments are present only activation runs;
            // with neither, nothing happens and 0 is returned.
            if (ContainsArgument("activate"))
            {
                return await ActivateProductAsync();
            }
            else if (ContainsArgument("deactivate"))
            {
                DeactivateProduct();
                return 0;
            }
            return 0;
        }

        #endregion

        #region Custom

        /// <summary>
        /// Override point that lets a subclass return a different wrapper, for example
        /// CloudConsoleLicensingWrapper; publicKey and dataFilePath stay null when called from
        /// InitializeLicenseWrapper.
        /// </summary>
        protected virtual ConsoleLicensingWrapper CreateLicensingWrapper(ExecContext logContext, Brand productBrand, string regRoot, 
            string product, string company, string productTitle, System.DateTime applicationReleaseDate, 
            string keyVersion, int trialVersion, int trialLength, System.EventHandler sessionTimeoutHandler, 
            RaiseCodedExceptionHandler handler, Url publicKey = null, Url dataFilePath = null)
        {
            return new ConsoleLicensingWrapper(logContext, productBrand, regRoot, product, company, productTitle, 
                applicationReleaseDate, keyVersion, trialVersion, trialLength, sessionTimeoutHandler, handler, 
                publicKey, dataFilePath);
        }

        /// <summary>
        /// Replaces any earlier wrapper in the field, so the one shut down later is the most
        /// recently created.
        /// </summary>
        private void InitializeLicenseWrapper()
        {
            _licenseWrapper = CreateLicensingWrapper(ExecContext, Branding.Name, RegistryRoot, Product,
                ProductConfiguration.Company, ProductConfiguration.ProductTitle, ProductConfiguration.ApplicationReleaseDate,
                ProductConfiguration.ProductKeyVersion, ProductConfiguration.TrialVersion, ProductConfiguration.TrialLength,
                ReportSessionTimeoutError, ReportCodedException);
        }

        async private Task<int> ActivateProductAsync()
        {
            InitializeLicenseWrapper();
			return await _licenseWrapper.ActivateProduct();
		}

        private void DeactivateProduct()
        {
            InitializeLicenseWrapper();
            _licenseWrapper.DeactivateProduct();
        }
      
        /// <summary>
        /// The field is null unless activation or deactivation ran, so without a wrapper this does
        /// nothing.
        /// </summary>
        public void ShutdownLicenseController()
        {
            if (_licenseWrapper != null)
            {
                _licenseWrapper.ShutdownLicenseController();
            }
        }

        private void ReportSessionTimeoutError(object sender, System.EventArgs args)
        {
            ExecContext.LogException(StringResources.Get(10, "Unable to maintain a connection to the server. The floating session has timed out."));
            // The process ends here with a fixed exit code, so the caller never sees the timeout.
            System.Environment.Exit(2009);
        }

        private void ReportCodedException(string format, int errorCode, params object[] args)
        {
            // With no arguments the message is reported as it is, so braces in it don't make
            // string.Format throw.
            ExecContext.LogException(args == null || args.Length == 0 ? format : string.Format(format, args));
            // The wrapper's error code becomes the process exit code.
            System.Environment.Exit(errorCode);
        }

		#endregion

		#region ILicenseApplication Implementation

		public abstract override string RegistryRoot { get; }

		public abstract string Product { get; }

		#endregion
	}
}
