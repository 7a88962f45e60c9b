/*
 * Names the integer result codes of the console licensing commands, visible only inside this
 * assembly. Zero means success, and each failure has its own value from 5000 upward, so a numeric
 * code maps back to exactly one named cause.
 */
namespace TELTATRO.ConsoleLicensingKit
{
    internal static class ConsoleLicenseReturnCodes
    {
        /// <summary>
        /// Zero is the only success value, so any other result marks a failure.
        /// </summary>
        public const int Ok = 0;
        /// <summary>
        /// Failure codes start at 5000 and run without gaps or repeats up to 5035.
        /// </summary>
        public const int InvalidLicenseKey = 5000;
        public const int InvalidLicenseKeyForProduct = 5001;
        public const int LicenseKeyExpired = 5002;
        public const int LicenseKeyDisabled = 5003;
        public const int OutOfActivationsForProduct = 5004;
        public const int OutOfActivationsForProductOnDomain = 5005;
        public const int UnableToConnectToActivationServer = 5006;
        public const int ActivationDisabled = 5007;
        public const int NonActivatedMachine = 5008;
        public const int UnableToReadDatabase = 5009;
        public const int InvalidProduct = 5010;
        public const int EvaluationKeyExpired = 5011;
        public const int ExtendTrialKeyFailed = 5012;
        public const int ExtendTrialKeyFailedUsed = 5013;
        public const int ExtendTrialKeyExpired = 5014;
        public const int InvalidActivationCode = 5015;
        public const int NoActiveInternetFloatingKey = 5016;
        public const int SystemClockChanged = 5017;
        public const int SessionRequestError = 5018;
        public const int NoMachineID = 5019;
        public const int InvalidProductVersion = 5020;
        public const int UnableToCreateActivationCode = 5021;
        public const int ProductNotAvailableOffMaintenance = 5022;
        public const int ProductNotAvailableNoMaintenance = 5023;
        public const int ProductNotAvailableOffEvaluation = 5024;
        public const int ProductNotAvailableOffSubscription = 5025;
        public const int ActivationOnlyForEnterpriseKey = 5026;
        public const int LicenseFileNotFound = 5027;
        public const int EmailAddressNotFound = 5028;
        public const int InvalidEmailAddress = 5029;
        public const int UnknownConnector = 5030;
        public const int ReleaseActivationFailed = 5031;
        public const int InvalidLicenseFile = 5032;
        public const int ProductNotInLicenseFile = 5033;
        public const int NoProductsInLicenseFile = 5034;
        /// <summary>
        /// This is the highest code in use, so the next free value is 5036.
        /// </summary>
        public const int UnknownProductInLicenseFile = 5035;
    }
}
