/*
 * A licensing wrapper whose license check does not call the base check: it copies its own InTrial
 * flag into the global trial state and marks the held license as activated and not in trial.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.ConsoleLicensingKit
{
    public class CloudConsoleLicensingWrapper : ConsoleLicensingWrapper
    {
        /// <summary>
        /// Set by the caller before CheckLicense runs, and only forwarded to GlobalVariables there,
        /// so the license object itself never reports a trial.
        /// </summary>
        public bool InTrial { get; set; }

        public CloudConsoleLicensingWrapper(ExecContext logContext, Brand productBrand, string regRoot, string product,
            string company, string productTitle, System.DateTime applicationReleaseDate, string keyVersion,
            int trialVersion, int trialLength, System.EventHandler sessionTimeoutHandler,
            RaiseCodedExceptionHandler handler, Url publicKey = null, Url dataFilePath = null)
            : base(logContext, productBrand, regRoot, product, company, productTitle, applicationReleaseDate, keyVersion,
            trialVersion, trialLength, sessionTimeoutHandler, handler, publicKey, dataFilePath)
        {
        }

       public override void CheckLicense()
       {
           GlobalVariables.InTrial = InTrial;
           mLicense.InTrial = false;
           mLicense.IsActivated = true;
       }
    }
}
