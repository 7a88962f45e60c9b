// Stand-in for TELTATRO.ActivationCommonKit, the maker's activation kit, which can't be had here.
// Its client stands in for the maker's activation server, a licence server, and so it always
// refuses: no activation is granted and no activation is released.
using System;
using System.Net;
using System.Threading.Tasks;

namespace TELTATRO.ActivationCommonKit
{
  /// <summary>
  /// ActivationClientFactory ignores its proxy and returns a new ActivationClient. Its
  /// ActivateProduct answers an AppActivation with Status InvalidKey and no ActivationCode, and its
  /// release answers false; callers read these results through the enum and AppActivation.
  /// </summary>
  public enum ActivationStatusCode
  {
    Success,
    LicenseReleased,
    InvalidKey,
    InvalidKeyForProduct,
    KeyExpired,
    KeyDisabled,
    MaxActivations,
    MaxEvalActivations,
    ActivationError,
    ActivationDisabled,
    ProductNotActivated,
    ServerError,
    InvalidKeyForProductVersion,
    EvalKeyExpired,
    TrialExtensionFailure,
    TrialExtensionKeyUsed,
    TrialExtensionKeyExpired,
    ActivationFailure,
    SessionNoInternetConnection,
    WorldClockInfoFailure,
    SessionFailure,
    NoMachineIdentification,
    InvalidProductVersion,
    ActivationCodeError,
    ProductOffMaintenance,
    ProductHasNoMaintenance,
    ProductOffEval,
    ProductOffSubscription
  }

  public class AppActivation
  {
    public ActivationStatusCode Status { get; set; }
    public string ActivationCode { get; set; }
    public int? WarnSubscriptionDaysLeft { get; set; }
    public int? EvaluationOnlineActivationChecks { get; set; }
  }

  public class UpdateVersion
  {
    public UpdateVersion(Version version)
    {
      Major = version.Major;
      Minor = version.Minor;
    }

    public int Major { get; }
    public int Minor { get; }
  }

  public static class ActivationCode
  {
    public const int CurrentActivationRequestVersion = 1;
  }

  public class RequestSession
  {
    public string ErrorMessage { get; set; }
  }

  public static class ActivationClientFactory
  {
    public static ActivationClient CreateClient(WebProxy proxy)
    {
      return new ActivationClient();
    }
  }

  /// <summary>The activation server's stand-in: it refuses every request.</summary>
  public class ActivationClient
  {
    public Task<AppActivation> ActivateProduct(string licenseKey, string productCode, UpdateVersion version, string machineId,
      string machineName, string domainName, string emailAddress, string firstName, string lastName, string ipAddress,
      int requestVersion)
    {
      return Task.FromResult(new AppActivation { Status = ActivationStatusCode.InvalidKey });
    }

    public Task<bool> ReleaseProductActivation(string licenseKey, string productCode, string machineId, string domainName,
      int major, int minor)
    {
      return Task.FromResult(false);
    }
  }
}
