/*
 * Wraps a LicenseController so a console program can check its license, and can activate or
 * deactivate itself and its connector plugins without any UI. The constructor copies its arguments
 * into properties and then builds the controller from them. CheckLicense decides between licensed
 * and trial mode from the stored data file and registry, and passes each failure to
 * RaiseCodedException; the default handler prints the message and exits with the code. Activation
 * reads license.json, merges its top-level fields with the matching Products entry into an
 * ActivateProductModel, validates it, asks the activation server, verifies the returned code and
 * saves it. The public activate and deactivate methods return 0 on success or a
 * ConsoleLicenseReturnCodes value; the batch versions also log a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Net;
using TELTATRO.ActivationCommonKit;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.LicensingKit;
using TELTATRO.LicensingKit.Models;
using TELTATRO.XmlKit;
using TELTATRO.ConsoleAsyncKit;
using TELTATRO.ConsoleKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace TELTATRO.ConsoleLicensingKit
{
  public class ConsoleLicensingWrapper
  {
    /// <summary>
    /// Resolved as a relative or absolute Url in LoadLicenseFile, so a bare name is looked up
    /// relative to wherever the Url type resolves relative paths.
    /// </summary>
    const string LicenseFileName = "license.json";
    /// <summary>
    /// Top-level section that holds one entry per product; LoadLicenseFile matches it trimmed and
    /// case-insensitively.
    /// </summary>
    const string ProductsSectionName = "Products";
    /// <summary>
    /// Removed from a connector's Product name by GetConnectorBrandName to get the brand part of
    /// its entry name.
    /// </summary>
    const string ConnectorProductSuffix = "Connect";
    /// <summary>
    /// Every Products entry name is this prefix followed by a brand name, so the brand "X" is
    /// matched by an entry named "TorbeTra_X".
    /// </summary>
    const string ProductEntryPrefix = "TorbeTra_";
    /// <summary>
    /// This field and ProxyFieldName are honored only at the top level of the license file;
    /// GetActivationModel skips them inside product entries.
    /// </summary>
    const string UseProxyFieldName = "UseProxy";
    const string ProxyFieldName = "Proxy";

    #region Properties

    public ExecContext LogContext
    {
      get; internal set;
    }

    public Brand ProductBrand
    {
      get; internal set;
    }
    
    public string RegistryRoot 
    { 
      get; internal set; 
    }

    public string Product 
    { 
      get; internal set; 
    }

    public string Company 
    { 
      get; internal set; 
    }

    public string ProductTitle 
    { 
      get; internal set; 
    }

    public DateTime ApplicationReleaseDate 
    { 
      get; internal set; 
    }

    public string KeyVersion 
    { 
      get; internal set; 
    }

    public int TrialVersion 
    { 
      get; internal set; 
    }

    public int TrialLength 
    { 
      get; internal set; 
    }
    
    /// <summary>
    /// Defaults to the resources:Activation/Public.xml Url when the constructor receives null, and
    /// is handed to the controller as its public key.
    /// </summary>
    public Url PublicKey
    {
      get;
      internal set;
    }

    /// <summary>
    /// Subscribed to the controller's SessionTimeoutWithoutUIHandler event; the short constructor
    /// uses SessionTimeoutError, which exits the process.
    /// </summary>
    public EventHandler SessionTimeoutHandler
    {
      get;
      internal set;
    }

    /// <summary>
    /// Called with a message and a code for every failed check. With the default
    /// HandleCodedException the process exits at the first failure, so a handler that returns
    /// instead lets CheckLicenseNormal go on to its later checks.
    /// </summary>
    public RaiseCodedExceptionHandler RaiseCodedException
    {
      get;
      internal set;
    }

    /// <summary>
    /// When null, InitializeLicenseController builds a default path under the common application
    /// data folder.
    /// </summary>
    public Url DataFilePath
    {
      get;
      internal set;
    }

    /// <summary>
    /// -1 means no floating session has been obtained; CheckLicenseNormal requests one when it sees
    /// -1 and validates the session otherwise. This class sets it only in the constructor.
    /// </summary>
    public int SessionID 
    { 
      get; set; 
    }

    #endregion

    /// <summary>
    /// Created once by the constructor; every license check, activation and release of the host
    /// product goes through it.
    /// </summary>
    protected LicenseController mLicense;

    #region Constructors

    /// <summary>
    /// Initializes class properties.
    /// </summary>
    /// <param name="productBrand">Brand of the product.</param>
    /// <param name="regRoot">Registry root for the product.</param>
    /// <param name="product">Name of the product.</param>
    /// <param name="company">Name of the product's company.</param>
    /// <param name="productTitle">Product title.</param>
    /// <param name="applicationReleaseDate">Release date of the product.</param>
    /// <param name="keyVersion">Version number of the product's current key release, which is a reference to the XML public key on the activation server.</param>
    /// <param name="trialVersion">Version number of the product's current trial, with each build update a new trial number is distributed.</param>
    /// <param name="trialLength">Number of days the product will run in trial mode. Set to zero for no trial mode.</param>
    public ConsoleLicensingWrapper(ExecContext logContext, Brand productBrand, string regRoot, string product, string company, string productTitle, 
      DateTime applicationReleaseDate, string keyVersion, int trialVersion, int trialLength, EventHandler sessionTimeoutHandler, 
      RaiseCodedExceptionHandler handler, Url publicKey = null, Url dataFilePath = null)
    {
      LogContext = logContext;
      ProductBrand = productBrand;
      RegistryRoot = regRoot;
      Product = product;
      Company = company;
      ProductTitle = productTitle;
      ApplicationReleaseDate = applicationReleaseDate;
      KeyVersion = keyVersion;
      TrialVersion = trialVersion;
      TrialLength = trialLength;
      PublicKey = publicKey ?? new Url(@"resources:Activation/Public.xml", UrlParseOptions.None, UriKind.RelativeOrAbsolute);
      SessionTimeoutHandler = sessionTimeoutHandler;
      RaiseCodedException = handler;
      DataFilePath = dataFilePath;
      // Starts with no floating session, so the first floating-key check requests one.
      SessionID = -1;

      // Runs last because it reads the properties assigned above; calling it earlier would
      // configure the controller with unset values.
      InitializeLicenseController();
    }

    /// <summary>
    /// Uses SessionTimeoutError and HandleCodedException as handlers, both of which print and end
    /// the process, and lets the public key and data file path take their defaults.
    /// </summary>
    public ConsoleLicensingWrapper(ExecContext logContext, Brand productBrand, string regRoot, string product, string company, string productTitle, 
      DateTime applicationReleaseDate, string keyVersion, int trialVersion, int trialLength) : this(logContext, productBrand, regRoot, product, company, productTitle, applicationReleaseDate, keyVersion, trialVersion, trialLength, SessionTimeoutError, HandleCodedException, null, null)
    {}

    /// <summary>
    /// Configures the controller for headless use: XML storage, key and trial settings, no dialogs,
    /// and the data file location.
    /// </summary>
    private void InitializeLicenseController()
    {
      mLicense = new LicenseController(RegistryRoot, useXml: true, null);
      mLicense.KeyVersion = KeyVersion;
      mLicense.TrialVersion = TrialVersion;
      mLicense.TrialLength = TrialLength;
      mLicense.PublicKey = PublicKey;
      mLicense.SessionTimeoutWithoutUIHandler += SessionTimeoutHandler;
      mLicense.ShowDialogs = false;
      Url dataFilePath = DataFilePath;
      // Default location is CommonApplicationData/Company/Product/ProductTitle.mcdat; for example
      // company "C", product "P" and title "T" give .../C/P/T.mcdat.
      if (dataFilePath == null)
      {
        dataFilePath = new Url(Environment.SpecialFolder.CommonApplicationData);
        dataFilePath.AppendFolder(Company);
        dataFilePath.AppendFolder(Product);
        dataFilePath.AppendFile(string.Format("{0}.mcdat", ProductTitle));
      }
      mLicense.SourceUrl = dataFilePath;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Executes license conformation checks to validate the running status of the product.
    /// </summary>
    public virtual void CheckLicense()
    {
      // Virtual so a derived class can replace or extend the check; the base version runs only the
      // normal check.
      CheckLicenseNormal();
    }

    /// <summary>
    /// Runs the checks in order: trial decision, activation presence, activation validity, key
    /// expiry, then floating session. Each failure goes to RaiseCodedException with codes from 2000
    /// to 2008.
    /// </summary>
    private void CheckLicenseNormal()
    {
      // Save the current value of ProgramTitle so we can restore it at the end of the method.
      var oldProgramTitle = GlobalVariables.ProgramTitle;
      // The program title is used as the prefix of every error message below, as in "Title:
      // Product not activated.".
      GlobalVariables.ProgramTitle = ProductTitle;
      GlobalVariables.ApplicationReleaseDate = ApplicationReleaseDate;

      // Check license key is available
      var emailAddress = mLicense.DataFile.EmailAddress;
      var licenseKey = mLicense.DataFile.LicenseKey;
      var activationCodeXml = mLicense.DataFile.ActivationCodeXml;
      var activationCode = mLicense.DataFile.ActivationCode;

      // Determine if we're in trial mode.
      // If the InTrial value is true from the registry, or the license key or activationCode are not valid then we are in trial.
      GlobalVariables.InTrial = mLicense.UserLicenseRegistry.GetBool(mLicense.InTrialString, false) || string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(activationCodeXml);

      if (string.IsNullOrEmpty(licenseKey) && GlobalVariables.InTrial == false)
      {
        RaiseCodedException(string.Format("{0}: {1}", GlobalVariables.ProgramTitle, StringResources.Get(1, "You must enter a license key in order to run this product.")), 2000);
      }

      // Licensed branch: the key and activation XML are non-empty here, but the separately stored
      // activation code is still checked below.
      if (GlobalVariables.InTrial == false)
      {
        // Check if there is an activation code present
        if (string.IsNullOrEmpty(licenseKey) || string.IsNullOrEmpty(activationCodeXml) || string.IsNullOrEmpty(activationCode))
        {
          RaiseCodedException(string.Format("{0}: {1}", GlobalVariables.ProgramTitle, StringResources.Get(2, "Product not activated.")), 2001);
        }
        
        // Check if this is a floating key
        if (mLicense.IsFloatingKey(licenseKey))
        {
          ValidateFloatingActivation(licenseKey);
        }
        else  // This is not a floating key
        {
          // The activation XML must match this key, this machine's fingerprint, the stored email
          // address, the brand's product code, and the running application's major and minor
          // version.
          if (!mLicense.VerifyActivationCode(activationCodeXml, licenseKey, LicenseController.MachineFingerprint, emailAddress,
            Branding.GetProductCodeForBrand(ProductBrand), Application.Shared.Version.Major, Application.Shared.Version.Minor))
          {
            RaiseCodedException(string.Format("{0}: {1}", GlobalVariables.ProgramTitle, StringResources.Get(3, "Product activation code is invalid.")), 2002);
          }
          else if (!mLicense.ValidateKeyActivation(licenseKey))
          {
            RaiseCodedException(string.Format("{0}: {1}", GlobalVariables.ProgramTitle, StringResources.Get(2, "Product not activated.")), 2001);
          }
        }

        // Check Expiration
        if (mLicense.IsSubscriptionKey(licenseKey) && mLicense.IsKeyExpired(licenseKey))
        {
          RaiseCodedException(string.Format("{0}: {1}", GlobalVariables.ProgramTitle, StringResources.Get(4, "License key has expired.")), 2003);
        }

        if (mLicense.IsEvaluationKey(licenseKey) && mLicense.IsKeyExpired(licenseKey))
        {
          RaiseCodedException(string.Format("{0}: {1}", GlobalVariables.ProgramTitle, StringResources.Get(5, "Evaluation license key has expired")), 2004);
        }

        // A floating key also needs a server session: the first check requests one, later checks
        // validate the existing SessionID.
        if (mLicense.IsFloatingKey(licenseKey))
        {
          if (SessionID == -1)
          {
            RequestSession();
          }
          else
          {
            ValidateActiveSession();
          }
        }
      }
      else // Trial mode is set
      {
        // Loads the trial values before TrialDaysLeft is read; with zero or fewer days left the
        // trial has ended.
        mLicense.InitTrialKeyValues();
        if (mLicense.TrialDaysLeft < 1)
        {
          RaiseCodedException(StringResources.Get(6, "Your trial period has ended."), 2005);
        }
      }

      // Reached only when no RaiseCodedException call ended the process.
      GlobalVariables.ProgramTitle = oldProgramTitle;
    }

    /// <summary>
    /// A null activation is reported with the ActivationError message; on success the controller is
    /// marked activated.
    /// </summary>
    private void ValidateFloatingActivation(string licenseKey)
    {
      // See if there is a valid activation on the system
      var activation = mLicense.GetFloatingKeyActivation(licenseKey);
      if (activation == null || activation.Status != ActivationStatusCode.Success)
      {
        RaiseCodedException(mLicense.GetActivationErrorMessage(activation != null ? activation.Status : ActivationStatusCode.ActivationError), 2002);
      }
      else
      {
        mLicense.IsActivated = true;
      }
    }

    /// <summary>
    /// Requests a session from the server. 
    /// </summary>
    private void RequestSession()
    {
      // The controller fills requestSession through the ref parameter; if it stays null, the
      // fallback "No license key" text is used with code 2008.
      RequestSession requestSession = null;
      if (mLicense.RequestSessionWithoutUI(ref requestSession) == false)
      {
        RaiseCodedException((requestSession != null) ? requestSession.ErrorMessage : StringResources.Get(7, "No license key"), 2008);
      }
    }

    /// <summary>
    /// Checks the current session.
    /// </summary>
    private void ValidateActiveSession()
    {
      // Asks the controller to confirm the session held in SessionID; failure uses the same code,
      // 2008, as a failed session request.
      if (mLicense.ValidateActiveSession(SessionID) == false)
      {
        RaiseCodedException(StringResources.Get(9, "Unable to get a floating key session from the server"), 2008);
      }
    }

    /// <summary>
    /// Shuts down the license controller.
    /// </summary>
    public void ShutdownLicenseController()
    {
      // Guards against a controller that was never created.
      if (mLicense != null)
      {
        mLicense.Shutdown();
      }
    }

    /// <summary>
    /// Default timeout handler: prints the message and ends the process with exit code 2009.
    /// </summary>
    static void SessionTimeoutError(object sender, EventArgs args)
    {
      System.Console.WriteLine(StringResources.Get(8, "The floating session has timed out."));
      Environment.Exit(2009);
    }

    /// <summary>
    /// Default coded-exception handler. With no args the text is printed as it is, so braces in a
    /// message are not parsed as format items; otherwise args are formatted in. The process then
    /// exits with errorCode as its exit code, for example 2001 for "Product not activated.".
    /// </summary>
    static void HandleCodedException(string format, int errorCode, params object[] args)
    {
      string message = null;

      if (args == null ||  args.Length == 0)
      {
        message = format;
      }
      else
      {
        message = string.Format(format, args);
      }
      
      System.Console.WriteLine(message);
      Environment.Exit(errorCode);
    }

    /// <summary>
    /// Loads the license file model for the host brand and activates with it; a nonzero load status
    /// is returned without contacting the server.
    /// </summary>
    public async Task<int> ActivateProduct()
    {
      var status = LoadActivationModel(HostBrandName, out var activationModel);
      if (status != 0)
      {
        return status;
      }

      return await ActivateProduct(activationModel);
    }

    /// <summary>
    /// Activates the host product: requests activation, accepts Success or LicenseReleased,
    /// verifies the returned code locally, then stores the key, names and activation in the data
    /// file. Returns 0 or a ConsoleLicenseReturnCodes value.
    /// </summary>
    async Task<int> ActivateProduct(ActivateProductModel activationModel)
    {
      // Read before anything is saved, so a key from an earlier activation can be warned about
      // afterwards.
      var previousLicenseKey = mLicense.DataFile.LicenseKey;
      var userFirstName = GetActivationUserName(activationModel.FirstName);
      var userLastName = GetActivationUserName(activationModel.LastName);
      var machineID = LicenseController.MachineFingerprint;
      // Product code and version are computed once and used both in the request and in the local
      // verification, so the two must agree.
      var productCode = Branding.GetProductCodeForBrand(Branding.Name);
      var version = new UpdateVersion(Application.Shared.Version);
      // A proxy data file is built only when the model asks for a proxy; its WebProxy is passed to
      // the request and the file is saved only after a successful activation.
      var proxyDataFile = activationModel.UseProxy ? GetProxyDataFile(activationModel.UseProxy, activationModel.Proxy) : null;

      var activation = await RequestActivation(activationModel, productCode, version, userFirstName, userLastName, proxyDataFile?.GetWebProxy());
      // Null means RequestActivation already logged a server error; mapping it to ActivationError
      // gives UnableToConnectToActivationServer.
      if (activation == null)
      {
        return GetActivationStatusErrorCode(ActivationStatusCode.ActivationError);
      }

      if (activation.Status != ActivationStatusCode.Success && activation.Status != ActivationStatusCode.LicenseReleased)
      {
        return GetActivationStatusErrorCode(activation.Status);
      }
      // The returned code is verified against this machine before anything is written, so a code
      // that fails verification leaves the data file as it was.
      if (!mLicense.VerifyActivationCode(activation.ActivationCode, activationModel.LicenseKey, machineID, activationModel.EmailAddress,
        productCode, version.Major, version.Minor))
      {
        return GetActivationStatusErrorCode(ActivationStatusCode.ActivationFailure);
      }

      var dataFile = mLicense.DataFile;
      dataFile.LicenseKey = activationModel.LicenseKey;
      dataFile.FirstName = userFirstName;
      dataFile.LastName = userLastName;
      dataFile.ActivationCodeXml = activation.ActivationCode;
      // Optional server values are copied only when present, so null leaves any earlier stored
      // values in place.
      if (activation.WarnSubscriptionDaysLeft != null)
      {
        dataFile.WarnSubscriptionDaysLeft = activation.WarnSubscriptionDaysLeft;
      }
      if (activation.EvaluationOnlineActivationChecks != null)
      {
        dataFile.EvaluationOnlineActivationChecks = activation.EvaluationOnlineActivationChecks;
        // The count is set to 1 whenever evaluation check settings arrive with this activation.
        dataFile.EvaluationOnlineActivationCount = 1;
      }
      dataFile.ActivationDate = DateTime.Now;
      dataFile.Save();

      proxyDataFile?.Save();

      // Recomputed from the status so that "Activation complete" is logged; only a 0 result
      // triggers the replaced-key warning.
      var code = GetActivationStatusErrorCode(activation.Status);
      if (code == 0)
      {
        LogReplacedActivation(HostBrandName, previousLicenseKey, activationModel.LicenseKey);
      }

      return code;
    }

    /// <summary>
    /// Releases the host activation through the controller and logs the result from
    /// LogContext.LastException. Clearing it first keeps an exception left from an earlier step
    /// from being reported as the deactivation error.
    /// </summary>
    public void DeactivateProduct()
    {
      LogContext.LastException = null;

      mLicense.ReleaseActivation();

      if (LogContext.LastException == null)
      {
        LogContext.LogOutput("Product deactivated");
      }
      else
      {
        LogContext.LogOutput("Error deactivating product: " + LogContext.LastException.Message);
      }
    }

    /// <summary>
    /// Looks up the connector by the given name; an unknown name is logged and returns
    /// UnknownConnector before the license file is read.
    /// </summary>
    public async Task<int> ActivateConnector(string connectorName)
    {
      var connectorConfiguration = GetConnectorConfiguration(connectorName);
      if (connectorConfiguration == null)
      {
        LogContext.LogOutput("Unable to activate: Unknown connector \"" + connectorName + "\". Use servicenow, salesforce or zendesk");
        return ConsoleLicenseReturnCodes.UnknownConnector;
      }

      // The model is taken from the connector's own Products entry, found by its brand name, or
      // from the top-level fields.
      var status = LoadActivationModel(GetConnectorBrandName(connectorConfiguration), out var activationModel);
      if (status != 0)
      {
        return status;
      }

      return await ActivateConnector(connectorConfiguration, activationModel);
    }

    /// <summary>
    /// Activates one connector through its own PluginLicenseController. Unlike the host path, only
    /// Success is accepted, and ApplyActivation does the verification and storing.
    /// </summary>
    async Task<int> ActivateConnector(TorbeTraPluginConfiguration connectorConfiguration, ActivateProductModel activationModel)
    {
      var connectorLicense = new PluginLicenseController(connectorConfiguration);
      // The connector may have no data file yet, so the previous key can be null;
      // LogReplacedActivation treats that as no previous key.
      var previousLicenseKey = connectorLicense.DataFile?.LicenseKey;
      var connectorTitle = connectorLicense.ConsoleSafeProgramTitle;
      var userFirstName = GetActivationUserName(activationModel.FirstName);
      var userLastName = GetActivationUserName(activationModel.LastName);
      var version = new UpdateVersion(connectorLicense.Version);
      var proxyDataFile = activationModel.UseProxy ? GetProxyDataFile(activationModel.UseProxy, activationModel.Proxy) : null;

      var activation = await RequestActivation(activationModel, connectorLicense.ProductCode, version, userFirstName, userLastName, proxyDataFile?.GetWebProxy());
      if (activation == null)
      {
        return GetActivationStatusErrorCode(ActivationStatusCode.ActivationError);
      }
      if (activation.Status != ActivationStatusCode.Success)
      {
        return GetActivationStatusErrorCode(activation.Status);
      }

      if (!connectorLicense.ApplyActivation(activationModel.LicenseKey, activationModel.EmailAddress, userFirstName, userLastName, activation))
      {
        return GetActivationStatusErrorCode(ActivationStatusCode.ActivationFailure);
      }

      // The proxy settings are saved only after the connector accepted the activation.
      proxyDataFile?.Save();

      LogContext.LogOutput(connectorTitle + " activated");
      LogReplacedActivation(GetConnectorBrandName(connectorConfiguration), previousLicenseKey, activationModel.LicenseKey);

      return 0;
    }

    /// <summary>
    /// Activates every product in the license file. Without a Products section only the host is
    /// activated from the top-level fields. Otherwise all entries are resolved and validated first,
    /// so an unknown entry or a bad model aborts before anything is activated. The host then goes
    /// first and the connectors follow in file order. The result is the first nonzero code.
    /// </summary>
    public async Task<int> ActivateAll()
    {
      var status = LoadLicenseFile(out var licenseFile);
      if (status != 0)
      {
        return status;
      }

      if (licenseFile.Products == null)
      {
        status = GetActivationModel(licenseFile, HostBrandName, null, out var hostActivationModel);
        if (status != 0)
        {
          return status;
        }

        return await ActivateProduct(hostActivationModel);
      }

      var activations = new List<ProductOutcome>();
      var skipped = new List<ProductOutcome>();
      // First pass: resolve each entry to the host, a connector, a skipped sibling brand, or an
      // error.
      foreach (var entry in licenseFile.Products)
      {
        TorbeTraPluginConfiguration connectorConfiguration = null;
        var brandName = HostBrandName;
        if (!IsEntryFor(entry.Name, HostBrandName))
        {
          // An entry that is not for the host is matched against each connector's entry name.
          connectorConfiguration = GetConnectorConfigurations().FirstOrDefault(c => IsEntryFor(entry.Name, GetConnectorBrandName(c)));
          if (connectorConfiguration == null)
          {
            // A recognized Brand whose own tool knows how to activate it is left alone.
            var siblingTool = Enum.GetNames(typeof(Brand)).FirstOrDefault(b => IsEntryFor(entry.Name, b));
            if (siblingTool != null)
            {
              skipped.Add(new ProductOutcome(entry.Name)
              {
                Outcome = "skipped, activate it with " + siblingTool
              });
              continue;
            }

            // An unrecognized entry stops the whole run before any server call, and the message
            // lists the accepted entry names.
            LogContext.LogOutput("Unable to activate: Unknown product \"" + entry.Name + "\" in the license file. Use " + string.Join(", ", GetActivatableEntryNames()) + ", or another TorbeTra product's name starting with TorbeTra_");
            return ConsoleLicenseReturnCodes.UnknownProductInLicenseFile;
          }
          brandName = GetConnectorBrandName(connectorConfiguration);
        }

        // The entry name becomes the label in error messages, so each failure names the product it
        // came from.
        status = GetActivationModel(licenseFile, brandName, entry.Name, out var activationModel);
        if (status != 0)
        {
          return status;
        }

        var outcome = new ProductOutcome(entry.Name, connectorConfiguration, activationModel);
        if (connectorConfiguration == null)
        {
          // The host goes to the front, so it is activated before any connector whatever its place
          // in the file.
          activations.Insert(0, outcome);
        }
        else
        {
          activations.Add(outcome);
        }
      }

      // Every entry was skipped, so there is nothing to activate; the skipped list is still shown
      // in the summary.
      if (activations.Count == 0)
      {
        LogContext.LogOutput("Unable to activate: The license file's Products section has no " + string.Join(", ", GetActivatableEntryNames()) + " entries");
        LogOutcomes(skipped);
        return ConsoleLicenseReturnCodes.NoProductsInLicenseFile;
      }

      var result = 0;
      var serverUnreachable = false;
      foreach (var activation in activations)
      {
        // After one unreachable-server result, the remaining products are marked and not tried, so
        // the run does not wait on the server again for each of them.
        if (serverUnreachable)
        {
          activation.Outcome = "not attempted, the activation server couldn't be reached";
          continue;
        }

        LogContext.LogOutput("Activating " + activation.Name);
        var activateStatus = activation.Connector == null
          ? await ActivateProduct(activation.Model)
          : await ActivateConnector(activation.Connector, activation.Model);
        activation.Outcome = activateStatus == 0 ? "activated" : $"failed ({activateStatus})";
        // Keeps the first failure code; for example codes 0, 5 and 7 in turn give a result of 5.
        result = FirstFailure(result, activateStatus);
        serverUnreachable |= activateStatus == ConsoleLicenseReturnCodes.UnableToConnectToActivationServer;
      }

      LogOutcomes(activations.Concat(skipped));
      return result;
    }

    /// <summary>
    /// Looks up the connector by name and releases its activation; an unknown name returns
    /// UnknownConnector.
    /// </summary>
    public async Task<int> DeactivateConnector(string connectorName)
    {
      var connectorConfiguration = GetConnectorConfiguration(connectorName);
      if (connectorConfiguration == null)
      {
        LogContext.LogOutput("Unable to deactivate: Unknown connector \"" + connectorName + "\". Use servicenow, salesforce or zendesk");
        return ConsoleLicenseReturnCodes.UnknownConnector;
      }

      return await DeactivateConnector(new PluginLicenseController(connectorConfiguration));
    }

    /// <summary>
    /// Releases a connector's activation on the server and removes its data file. A connector with
    /// no stored key counts as success with nothing to do.
    /// </summary>
    async Task<int> DeactivateConnector(PluginLicenseController connectorLicense)
    {
      var connectorTitle = connectorLicense.ConsoleSafeProgramTitle;
      var licenseKey = connectorLicense.DataFile?.LicenseKey;
      if (string.IsNullOrEmpty(licenseKey))
      {
        LogContext.LogOutput(connectorTitle + " is not activated on this machine");
        return 0;
      }

      return await ReleaseAndRemoveActivation(connectorTitle, licenseKey, connectorLicense.DataFile, () =>
        connectorLicense.ServiceClient.ReleaseProductActivation(licenseKey, connectorLicense.ProductCode,
          PluginLicenseController.MachineFingerprint, NetworkHelpers.GetNetworkDomainName(), connectorLicense.Version.Major,
          connectorLicense.Version.Minor));
    }

    /// <summary>
    /// Calls release and then deletes the local data file. If release throws, the file is kept and
    /// UnableToConnectToActivationServer is returned. If the server answers false, the file is
    /// still deleted: enterprise floating keys then return 0, any other key returns
    /// ReleaseActivationFailed.
    /// </summary>
    async Task<int> ReleaseAndRemoveActivation(string productName, string licenseKey, LicenseDataFile dataFile, Func<Task<bool>> release)
    {
      bool serverReleasedActivation;
      try
      {
        // Every exception here counts as a failure to reach the server, and the exception is kept
        // in LastException.
        serverReleasedActivation = await release();
      }
      catch (Exception e)
      {
        LogContext.LastException = e;
        LogContext.LogOutput("Unable to deactivate " + productName + ": " + GetActivationServerErrorMessage(e));
        return ConsoleLicenseReturnCodes.UnableToConnectToActivationServer;
      }

      // Deleted only after the server answered, so a machine that never reached the server stays
      // activated locally.
      dataFile.Delete();

      if (!serverReleasedActivation && LicenseKey.IsEnterpriseFloating(licenseKey))
      {
        LogContext.LogOutput(productName + " deactivated on this machine. The activation server had no activation for it to release");
        return 0;
      }
      if (!serverReleasedActivation)
      {
        LogContext.LogOutput(productName + " deactivated on this machine, but the activation server did not release an activation");
        return ConsoleLicenseReturnCodes.ReleaseActivationFailed;
      }

      LogContext.LogOutput(productName + " deactivated");
      return 0;
    }

    /// <summary>
    /// Deactivates every connector and then the host, logs a summary and returns the first failure
    /// code. Products with no stored key are reported as "not activated". Once the server can't be
    /// reached, every later product is marked as not attempted.
    /// </summary>
    public async Task<int> DeactivateAll()
    {
      var outcomes = new List<ProductOutcome>();
      var result = 0;
      var serverUnreachable = false;

      foreach (var connectorConfiguration in GetConnectorConfigurations())
      {
        var connectorLicense = new PluginLicenseController(connectorConfiguration);
        var outcome = new ProductOutcome(GetConnectorBrandName(connectorConfiguration), connectorConfiguration);
        outcomes.Add(outcome);

        if (string.IsNullOrEmpty(connectorLicense.DataFile?.LicenseKey))
        {
          outcome.Outcome = "not activated";
        }
        else if (serverUnreachable)
        {
          outcome.Outcome = "not attempted, the activation server couldn't be reached";
        }
        else
        {
          LogContext.LogOutput("Deactivating " + outcome.Name);
          var status = await DeactivateConnector(connectorLicense);
          result = RecordReleaseOutcome(outcome, status, result);
          serverUnreachable |= status == ConsoleLicenseReturnCodes.UnableToConnectToActivationServer;
        }
      }

      // The host is handled after all connectors and is also skipped when the server was
      // unreachable for a connector.
      var hostOutcome = new ProductOutcome(HostBrandName);
      outcomes.Add(hostOutcome);

      if (string.IsNullOrEmpty(mLicense.DataFile.LicenseKey))
      {
        hostOutcome.Outcome = "not activated";
      }
      else if (serverUnreachable)
      {
        hostOutcome.Outcome = "not attempted, the activation server couldn't be reached";
      }
      else
      {
        LogContext.LogOutput("Deactivating " + hostOutcome.Name);
        var status = await ReleaseHostActivation();
        result = RecordReleaseOutcome(hostOutcome, status, result);
      }

      LogOutcomes(outcomes);
      return result;
    }

    /// <summary>
    /// Releases the host activation with the stored key, the brand's product code, this machine's
    /// fingerprint and the running version.
    /// </summary>
    async Task<int> ReleaseHostActivation()
    {
      var licenseKey = mLicense.DataFile.LicenseKey;
      var version = Application.Shared.Version;

      return await ReleaseAndRemoveActivation(HostBrandName, licenseKey, mLicense.DataFile, () =>
        mLicense.ServiceClient.ReleaseProductActivation(licenseKey, Branding.GetProductCodeForBrand(Branding.Name),
          LicenseController.MachineFingerprint, NetworkHelpers.GetNetworkDomainName(), version.Major, version.Minor));
    }

    /// <summary>
    /// Turns a release code into summary text and folds it into the running result with
    /// FirstFailure. ReleaseActivationFailed and UnableToConnectToActivationServer get wording that
    /// says what state the machine is left in.
    /// </summary>
    static int RecordReleaseOutcome(ProductOutcome outcome, int code, int result)
    {
      switch (code)
      {
        case 0:
          outcome.Outcome = "deactivated";
          break;
        case ConsoleLicenseReturnCodes.ReleaseActivationFailed:
          outcome.Outcome = "removed from this machine, but the activation server did not release an activation";
          break;
        case ConsoleLicenseReturnCodes.UnableToConnectToActivationServer:
          outcome.Outcome = "failed, the activation server couldn't be reached; still activated on this machine";
          break;
        default:
          outcome.Outcome = $"failed ({code})";
          break;
      }
      return FirstFailure(result, code);
    }

    /// <summary>
    /// Shared by every instance. Its order sets the order of connector lookups, of DeactivateAll
    /// and of the entry names listed in messages.
    /// </summary>
    static TorbeTraPluginConfiguration[] smConnectorConfigurations = new TorbeTraPluginConfiguration[]
    {
      new ServiceNowLicenseConfiguration(),
      new SalesforceLicenseConfiguration(),
      new ZendeskLicenseConfiguration()
    };

    /// <summary>
    /// Returns the same array each time, so callers must not change its contents.
    /// </summary>
    static TorbeTraPluginConfiguration[] GetConnectorConfigurations()
    {
      return smConnectorConfigurations;
    }

    /// <summary>
    /// Matches a trimmed, case-insensitive name against each connector's product code, its product
    /// name, or its brand name; the first match in array order wins. A null or blank name returns
    /// null.
    /// </summary>
    static TorbeTraPluginConfiguration GetConnectorConfiguration(string connectorName)
    {
      if (string.IsNullOrWhiteSpace(connectorName))
      {
        return null;
      }

      var name = connectorName.Trim();

      return GetConnectorConfigurations().FirstOrDefault(c =>
        string.Equals(c.ProductCode, name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(c.Product, name, StringComparison.OrdinalIgnoreCase) ||
        NamesMatch(name, GetConnectorBrandName(c)));
    }

    /// <summary>
    /// Its result is both the connector's name in the summaries and, with the prefix added, its
    /// Products entry name.
    /// </summary>
    static string GetConnectorBrandName(TorbeTraPluginConfiguration connectorConfiguration)
    {
      var product = connectorConfiguration.Product;
      // Only an exact, case-sensitive "Connect" suffix is removed. For example, "ZendeskConnect"
      // becomes "Zendesk", and the entry name is then "TorbeTra_Zendesk".
      return product.EndsWith(ConnectorProductSuffix, StringComparison.Ordinal) ? product.Substring(0, product.Length - ConnectorProductSuffix.Length) : product;
    }

    /// <summary>
    /// The enum member name of ProductBrand; it is the host's summary name and the brand part of
    /// its entry name.
    /// </summary>
    string HostBrandName
    {
      get
      {
        return ProductBrand.ToString();
      }
    }

    /// <summary>
    /// The host's entry name first, then each connector's entry name, all with the prefix; used to
    /// list the accepted names in error messages.
    /// </summary>
    IEnumerable<string> GetActivatableEntryNames()
    {
      return (new[] { HostBrandName }).Concat(GetConnectorConfigurations().Select(GetConnectorBrandName)).Select(GetEntryName);
    }

    static string GetEntryName(string brandName)
    {
      return ProductEntryPrefix + brandName;
    }

    /// <summary>
    /// For example an entry named " torbetra_x " matches the brand "X", because both sides are
    /// trimmed and compared ignoring case.
    /// </summary>
    static bool IsEntryFor(string entryName, string brandName)
    {
      return NamesMatch(entryName, GetEntryName(brandName));
    }

    /// <summary>
    /// Trims both names and compares them ordinally ignoring case; two nulls count as a match.
    /// </summary>
    static bool NamesMatch(string name, string otherName)
    {
      return string.Equals(name?.Trim(), otherName?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps an earlier nonzero result: (0, 7) gives 7, (5, 7) gives 5, and (5, 0) gives 5.
    /// </summary>
    static int FirstFailure(int result, int code)
    {
      return result == 0 ? code : result;
    }

    /// <summary>
    /// Single-product path: loads the file and builds the model for one brand, with no product
    /// label in the messages.
    /// </summary>
    int LoadActivationModel(string brandName, out ActivateProductModel activationModel)
    {
      activationModel = null;

      var status = LoadLicenseFile(out var licenseFile);
      if (status != 0)
      {
        return status;
      }

      return GetActivationModel(licenseFile, brandName, null, out activationModel);
    }

    /// <summary>
    /// Parsed license file: Defaults is the root object with every Products section removed and
    /// duplicate fields dropped; Products is null when the file has no Products section.
    /// </summary>
    sealed class LicenseFile
    {
      public LicenseFile(JObject defaults, IReadOnlyList<JProperty> products, ISet<string> repeatedEntryNames)
      {
        Defaults = defaults;
        Products = products;
        RepeatedEntryNames = repeatedEntryNames;
      }

      /// <summary>
      /// Trimmed entry names that appeared more than once; a warning is logged only when such an
      /// entry is actually used.
      /// </summary>
      public ISet<string> RepeatedEntryNames { get; }
      public JObject Defaults { get; }
      public IReadOnlyList<JProperty> Products { get; }
    }

    /// <summary>
    /// One product's row in the summary; Connector is null for the host, and Outcome is filled in
    /// as processing goes.
    /// </summary>
    sealed class ProductOutcome
    {
      public ProductOutcome(string name, TorbeTraPluginConfiguration connector = null, ActivateProductModel model = null)
      {
        Name = name;
        Connector = connector;
        Model = model;
      }

      public string Name { get; }
      public TorbeTraPluginConfiguration Connector { get; }
      public ActivateProductModel Model { get; }
      public string Outcome { get; set; }
    }

    /// <summary>
    /// Reads license.json and splits it into defaults and product entries. A missing file returns
    /// LicenseFileNotFound; unreadable or invalid JSON and a non-object Products section return
    /// InvalidLicenseFile. On success licenseFile is set and 0 is returned.
    /// </summary>
    int LoadLicenseFile(out LicenseFile licenseFile)
    {
      licenseFile = null;

      var url = new Url(LicenseFileName, UrlParseOptions.None, UriKind.RelativeOrAbsolute);
      if (!url.DoesFileExist())
      {
        LogContext.LogOutput("Unable to activate: License file does not exist");
        return ConsoleLicenseReturnCodes.LicenseFileNotFound;
      }

      string json;
      try
      {
        json = File.ReadAllText(url.ToFileSystemPath());
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      {
        LogContext.LogOutput("Unable to activate: The license file couldn't be read. " + e.Message);
        return ConsoleLicenseReturnCodes.InvalidLicenseFile;
      }

      JObject root;
      try
      {
        // Ignore keeps the first of exactly duplicated property names, the same first-wins rule
        // that KeepFirstValues applies to names that differ only in case or spacing.
        root = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Ignore });
      }
      catch (JsonException e)
      {
        LogContext.LogOutput("Unable to activate: The license file is not valid JSON. " + e.Message);
        return ConsoleLicenseReturnCodes.InvalidLicenseFile;
      }

      // Products sections are found case-insensitively and removed before duplicates are dropped,
      // so they never become default fields and are not merged away as repeats of each other.
      var productsSections = root.Properties().Where(p => NamesMatch(p.Name, ProductsSectionName)).ToList();
      foreach (var section in productsSections)
      {
        section.Remove();
      }
      // Deduplicates the top-level fields; a null path makes the messages show bare field names.
      KeepFirstValues(root, null);

      IReadOnlyList<JProperty> products = null;
      var repeatedEntryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      if (productsSections.Count > 0)
      {
        if (productsSections.Count > 1)
        {
          LogContext.LogOutput("The license file has more than one Products section. Using the first one");
        }

        // Only the first Products section is used, and it must be a JSON object whose properties
        // are the product entries.
        if (!(productsSections[0].Value is JObject productsSection))
        {
          LogContext.LogOutput("Unable to activate: The license file's Products section must be an object with an entry for each product");
          return ConsoleLicenseReturnCodes.InvalidLicenseFile;
        }

        var productEntries = new List<JProperty>();
        foreach (var entry in productsSection.Properties())
        {
          // Later entries whose trimmed name matches an earlier one ignoring case are dropped; the
          // first one listed is the one used.
          if (productEntries.Any(p => NamesMatch(p.Name, entry.Name.Trim())))
          {
            repeatedEntryNames.Add(entry.Name.Trim());
          }
          else
          {
            productEntries.Add(entry);
          }
        }
        products = productEntries;
      }

      licenseFile = new LicenseFile(root, products, repeatedEntryNames);
      return 0;
    }

    /// <summary>
    /// Keeps only the first value of each field, and keeps descending into where that value is an 
    /// object. A duplicate can't overwrite the value an entry lists first.
    /// </summary>
    void KeepFirstValues(JObject fields, string path)
    {
      var kept = new List<JProperty>();
      foreach (var field in fields.Properties())
      {
        var name = field.Name.Trim();
        if (kept.Any(k => NamesMatch(k.Name, name)))
        {
          LogContext.LogOutput("The license file sets " + (path == null ? name : path + "." + name) + " more than once. Using the first value");
          continue;
        }
        kept.Add(new JProperty(name, field.Value));
      }

      // All fields are removed and the kept ones added back, so the object keeps the order of
      // first appearance under trimmed names.
      fields.RemoveAll();
      foreach (var field in kept)
      {
        fields.Add(field);
        if (field.Value is JObject nested)
        {
          KeepFirstValues(nested, path == null ? field.Name : path + "." + field.Name);
        }
      }
    }

    /// <summary>
    /// Builds one product's model: a copy of the top-level fields, overridden by the entry's fields
    /// except the proxy fields, deserialized and then checked. Returns 0 or the code of the first
    /// failed check: entry shape, value types, presence of a key, key format, enterprise key,
    /// email, then proxy.
    /// </summary>
    int GetActivationModel(LicenseFile licenseFile, string brandName, string productLabel, out ActivateProductModel activationModel)
    {
      activationModel = null;
      var errorPrefix = productLabel == null ? "Unable to activate: " : "Unable to activate " + productLabel + ": ";

      // A deep copy, so merging one entry does not change the defaults used by the next product in
      // ActivateAll.
      var merged = (JObject)licenseFile.Defaults.DeepClone();
      var entry = licenseFile.Products?.FirstOrDefault(p => IsEntryFor(p.Name, brandName));
      if (entry != null)
      {
        if (licenseFile.RepeatedEntryNames.Contains(entry.Name.Trim()))
        {
          LogContext.LogOutput("The license file lists " + entry.Name.Trim() + " more than once. Using the first entry");
        }
        if (!(entry.Value is JObject entryValue))
        {
          LogContext.LogOutput(errorPrefix + "The license file's " + entry.Name + " entry must be an object");
          return ConsoleLicenseReturnCodes.InvalidLicenseFile;
        }

        // The entry is copied and deduplicated on the copy, so the parsed file stays as it is for
        // later products.
        var fields = (JObject)entryValue.DeepClone();
        KeepFirstValues(fields, entry.Name);
        foreach (var field in fields.Properties())
        {
          if (NamesMatch(field.Name, UseProxyFieldName) || NamesMatch(field.Name, ProxyFieldName))
          {
            LogContext.LogOutput("The license file's " + entry.Name + " entry sets " + field.Name + ", which is ignored. Proxy settings are only read from the top level of the file");
            continue;
          }

          // Defaults whose names match ignoring case are removed first, so the entry's value
          // replaces them; a top-level "LicenseKey" and an entry "licensekey" leave only the
          // entry's value.
          foreach (var duplicate in merged.Properties().Where(p => NamesMatch(p.Name, field.Name)).ToList())
          {
            duplicate.Remove();
          }
          merged.Add(new JProperty(field.Name, field.Value));
        }
      }

      try
      {
        // Conversion failures of the listed kinds are reported as a wrongly typed value and return
        // InvalidLicenseFile.
        activationModel = merged.ToObject<ActivateProductModel>();
      }
      catch (Exception e) when (e is JsonException || e is ArgumentException || e is FormatException || e is OverflowException)
      {
        LogContext.LogOutput(errorPrefix + "The license file has a value of the wrong type. " + e.Message);
        return ConsoleLicenseReturnCodes.InvalidLicenseFile;
      }

      // With a Products section present, a product that has no entry can still use a top-level
      // license key; with no key at all it returns ProductNotInLicenseFile.
      if (licenseFile.Products != null && entry == null && string.IsNullOrWhiteSpace(activationModel?.LicenseKey))
      {
        LogContext.LogOutput(errorPrefix + "The license file has no " + GetEntryName(brandName) + " entry in its Products section, and no top-level license key");
        return ConsoleLicenseReturnCodes.ProductNotInLicenseFile;
      }

      if (!LicenseKey.VerifyLicenseKey(activationModel?.LicenseKey))
      {
        LogContext.LogOutput(errorPrefix + "Invalid license key entry");
        return ConsoleLicenseReturnCodes.InvalidLicenseKey;
      }
      // Command-line activation accepts only enterprise floating keys, even when the key itself is
      // valid.
      if (!LicenseKey.IsEnterpriseFloating(activationModel.LicenseKey))
      {
        LogContext.LogOutput(errorPrefix + "Command line activation only available for enterprise license keys");
        return ConsoleLicenseReturnCodes.ActivationOnlyForEnterpriseKey;
      }

      if (string.IsNullOrWhiteSpace(activationModel.EmailAddress))
      {
        LogContext.LogOutput(errorPrefix + "Email address missing from license file");
        return ConsoleLicenseReturnCodes.EmailAddressNotFound;
      }

      if (!new EmailAddressValidator("Email Address", false, false).TryValidate(activationModel.EmailAddress))
      {
        LogContext.LogOutput(errorPrefix + "The entered email address contains invalid characters: \"" + activationModel.EmailAddress + "\"");
        return ConsoleLicenseReturnCodes.InvalidEmailAddress;
      }

      // Proxy settings are checked only when UseProxy is true; the port must be 1 to 65535, so 0
      // or 70000 is rejected.
      if (activationModel.UseProxy)
      {
        var proxy = activationModel.Proxy;
        if (string.IsNullOrWhiteSpace(proxy?.Address) || proxy.Port < 1 || proxy.Port > 65535)
        {
          LogContext.LogOutput(errorPrefix + "UseProxy is true, but the license file has no Proxy with an Address and a Port from 1 to 65535");
          return ConsoleLicenseReturnCodes.InvalidLicenseFile;
        }
      }

      return 0;
    }

    /// <summary>
    /// Warns when the key just activated differs from the one stored before, after both are
    /// normalized; an empty previous key or the same key logs nothing.
    /// </summary>
    void LogReplacedActivation(string productName, string previousLicenseKey, string licenseKey)
    {
      var previousKey = NormalizeLicenseKey(previousLicenseKey);
      if (previousKey.Length == 0 || previousKey == NormalizeLicenseKey(licenseKey))
      {
        return;
      }

      // Only the last five characters are shown, for example "12345" for "ABCDE12345"; shorter
      // keys are shown whole.
      var ending = previousKey.Length > 5 ? previousKey.Substring(previousKey.Length - 5) : previousKey;
      LogContext.LogOutput("Warning: " + productName + " was activated with another license key, ending in " + ending + ". That activation was replaced on this machine, but not released on the activation server.");
    }

    /// <summary>
    /// Removes hyphens and whitespace and upper-cases, so "ab-cd 12" and "ABCD12" compare equal;
    /// null becomes an empty string.
    /// </summary>
    static string NormalizeLicenseKey(string licenseKey)
    {
      return new string((licenseKey ?? string.Empty).Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    }

    /// <summary>
    /// Prints a "Summary:" header followed by one indented "name: outcome" line per product; an
    /// empty list prints nothing.
    /// </summary>
    void LogOutcomes(IEnumerable<ProductOutcome> outcomes)
    {
      if (!outcomes.Any())
      {
        return;
      }

      LogContext.LogOutput("Summary:");
      foreach (var outcome in outcomes)
      {
        LogContext.LogOutput("  " + outcome.Name + ": " + outcome.Outcome);
      }
    }

    /// <summary>
    /// A null or blank name becomes "enterpriseuser"; any other name is used trimmed.
    /// </summary>
    static string GetActivationUserName(string name)
    {
      if (string.IsNullOrEmpty(name?.Trim()))
      {
        return "enterpriseuser";
      }
      return name.Trim();
    }

    /// <summary>
    /// Sends the activation request through a client created with the given proxy, which may be
    /// null. The IP address is sent only when the model asks for it, otherwise an empty string.
    /// Failures accepted by IsActivationServerException are logged and give null; callers map null
    /// to ActivationError. Any other exception propagates.
    /// </summary>
    async Task<AppActivation> RequestActivation(ActivateProductModel activationModel, string productCode, UpdateVersion version, string userFirstName, string userLastName, WebProxy proxy)
    {
      var ipAddress = activationModel.UseIpAddress ? NetworkHelpers.GetIPAddress() : string.Empty;

      var service = ActivationClientFactory.CreateClient(proxy);
      try
      {
        return await service.ActivateProduct(activationModel.LicenseKey, productCode, version, LicenseController.MachineFingerprint, Environment.MachineName, NetworkHelpers.GetNetworkDomainName(),
            activationModel.EmailAddress, userFirstName, userLastName, ipAddress, ActivationCode.CurrentActivationRequestVersion);
      }
      catch (Exception e) when (IsActivationServerException(e))
      {
        LogContext.LastException = e;
        LogContext.LogOutput("Activation server error: " + GetActivationServerErrorMessage(e));
        return null;
      }
    }

    /// <summary>
    /// Whether a failure came from reaching the activation server or reading its response.
    /// </summary>
    static bool IsActivationServerException(Exception e)
    {
      // ArgumentNullException is counted here because GetActivationServerErrorMessage reports it
      // as an error response from the server.
      return e is WebException
        || e.InnerException is WebException
        || e is TaskCanceledException
        || e is ArgumentNullException
        || e is JsonException
        || e.InnerException is JsonException;
    }

    /// <summary>
    /// Gives fixed text for a timeout or an error response; otherwise uses the message of the
    /// innermost exception.
    /// </summary>
    static string GetActivationServerErrorMessage(Exception e)
    {
      if (e is TaskCanceledException)
      {
        return "The request to the activation server timed out";
      }

      if (e is ArgumentNullException)
      {
        return "The activation server returned an error response";
      }

      return e.GetBaseException().Message;
    }

    /// <summary>
    /// Callers invoke this only when UseProxy is true, and GetActivationModel has then already
    /// required a Proxy with an address and a valid port. The port is stored as text.
    /// </summary>
    ProxyDataFile GetProxyDataFile(bool useProxy, ActivateProductProxyModel model)
    {
      return new ProxyDataFile
      {
        UseProxyConnection = useProxy,
        Address = model.Address,
        Port = model.Port.ToString(),
        EnableAuthentication = model.UseAuthentication,
        Username = model.Username,
        Password = model.Password
      };
    }

    /// <summary>
    /// Logs a message for an activation status and returns its console return code. Success and
    /// LicenseReleased both log "Activation complete" and return 0. MaxActivations and
    /// MaxEvalActivations share one message but return different codes. A status not listed returns
    /// -1 without logging.
    /// </summary>
    int GetActivationStatusErrorCode(ActivationStatusCode statusCode)
    {
      switch (statusCode)
      {
        case ActivationStatusCode.Success:
        case ActivationStatusCode.LicenseReleased:
          LogContext.LogOutput("Activation complete");
          return 0;
        case ActivationStatusCode.InvalidKey:
          LogContext.LogOutput("Unable to activate: Invalid license key entry");
          return ConsoleLicenseReturnCodes.InvalidLicenseKey;
        case ActivationStatusCode.InvalidKeyForProduct:
          LogContext.LogOutput("Unable to activate: Invalid license key for product");
          return ConsoleLicenseReturnCodes.InvalidLicenseKeyForProduct;
        case ActivationStatusCode.KeyExpired:
          LogContext.LogOutput("Unable to activate: License key expired");
          return ConsoleLicenseReturnCodes.LicenseKeyExpired;
        case ActivationStatusCode.KeyDisabled:
          LogContext.LogOutput("Unable to activate: License key disabled");
          return ConsoleLicenseReturnCodes.LicenseKeyDisabled;
        case ActivationStatusCode.MaxActivations:
          LogContext.LogOutput("Unable to activate: Out of product activations");
          return ConsoleLicenseReturnCodes.OutOfActivationsForProduct;
        case ActivationStatusCode.MaxEvalActivations:
          LogContext.LogOutput("Unable to activate: Out of product activations");
          return ConsoleLicenseReturnCodes.OutOfActivationsForProductOnDomain;
        case ActivationStatusCode.ActivationError:
          LogContext.LogOutput("Unable to activate: Unable to communicate with activation server");
          return ConsoleLicenseReturnCodes.UnableToConnectToActivationServer;
        case ActivationStatusCode.ActivationDisabled:
          LogContext.LogOutput("Unable to activate: Activation for this machine is disabled");
          return ConsoleLicenseReturnCodes.ActivationDisabled;
        case ActivationStatusCode.ProductNotActivated:
          LogContext.LogOutput("Unable to activate: Product not activated on machine");
          return ConsoleLicenseReturnCodes.NonActivatedMachine;
        case ActivationStatusCode.ServerError:
          LogContext.LogOutput("Unable to activate: Error on activation server");
          return ConsoleLicenseReturnCodes.UnableToReadDatabase;
        case ActivationStatusCode.InvalidKeyForProductVersion:
          LogContext.LogOutput("Unable to activate: Invalid product for license key");
          return ConsoleLicenseReturnCodes.InvalidProduct;
        case ActivationStatusCode.EvalKeyExpired:
          LogContext.LogOutput("Unable to activate: Evaluation key expired");
          return ConsoleLicenseReturnCodes.EvaluationKeyExpired;
        case ActivationStatusCode.TrialExtensionFailure:
          LogContext.LogOutput("Unable to activate: Trial extension key failed");
          return ConsoleLicenseReturnCodes.ExtendTrialKeyFailed;
        case ActivationStatusCode.TrialExtensionKeyUsed:
          LogContext.LogOutput("Unable to activate: Trial extension key was already used");
          return ConsoleLicenseReturnCodes.ExtendTrialKeyFailedUsed;
        case ActivationStatusCode.TrialExtensionKeyExpired:
          LogContext.LogOutput("Unable to activate: Trial extension key expired");
          return ConsoleLicenseReturnCodes.ExtendTrialKeyExpired;
        case ActivationStatusCode.ActivationFailure:
          LogContext.LogOutput("Unable to activate: Invalid activation code");
          return ConsoleLicenseReturnCodes.InvalidActivationCode;
        case ActivationStatusCode.SessionNoInternetConnection:
          LogContext.LogOutput("Unable to activate: No internet access to create floating session");
          return ConsoleLicenseReturnCodes.NoActiveInternetFloatingKey;
        case ActivationStatusCode.WorldClockInfoFailure:
          LogContext.LogOutput("Unable to activate: System clock information changed");
          return ConsoleLicenseReturnCodes.SystemClockChanged;
        case ActivationStatusCode.SessionFailure:
          LogContext.LogOutput("Unable to activate: Error requesting session from server");
          return ConsoleLicenseReturnCodes.SessionRequestError;
        case ActivationStatusCode.NoMachineIdentification:
          LogContext.LogOutput("Unable to activate: No machine identification");
          return ConsoleLicenseReturnCodes.NoMachineID;
        case ActivationStatusCode.InvalidProductVersion:
          LogContext.LogOutput("Unable to activate: Invalid product version");
          return ConsoleLicenseReturnCodes.InvalidProductVersion;
        case ActivationStatusCode.ActivationCodeError:
          LogContext.LogOutput("Unable to activate: Error creating activation code");
          return ConsoleLicenseReturnCodes.UnableToCreateActivationCode;
        case ActivationStatusCode.ProductOffMaintenance:
          LogContext.LogOutput("Unable to activate: Product off maintenance");
          return ConsoleLicenseReturnCodes.ProductNotAvailableOffMaintenance;
        case ActivationStatusCode.ProductHasNoMaintenance:
          LogContext.LogOutput("Unable to activate: Product has no maintenance");
          return ConsoleLicenseReturnCodes.ProductNotAvailableNoMaintenance;
        case ActivationStatusCode.ProductOffEval:
          LogContext.LogOutput("Unable to activate: Product off evaluation");
          return ConsoleLicenseReturnCodes.ProductNotAvailableOffEvaluation;
        case ActivationStatusCode.ProductOffSubscription:
          LogContext.LogOutput("Unable to activate: Product off subscription");
          return ConsoleLicenseReturnCodes.ProductNotAvailableOffSubscription;
      }
      return -1;
    }

    #endregion
  }
}
