// Stand-in for TELTATRO.LicensingKit, the maker's licensing kit, which can't be had here. It keeps
// data files, the trial's start and the proxy settings for real, but the maker's key and
// activation-code formats are unknown here: every key and activation-code check fails, and no
// floating session is ever granted.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using TELTATRO.ActivationCommonKit;
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.LicensingKit
{
  /// <summary>
  /// LicenseController keeps a trial's first day as a yyyy-MM-dd string under HKEY_CURRENT_USER,
  /// named TrialStart followed by TrialVersion (TrialStart1 for version 1). TrialDaysLeft subtracts
  /// the whole days since that day from TrialLength, so a 30-day trial started 12 days ago has 18
  /// left. Setting SourceUrl loads a LicenseDataFile whose properties read and write named XML
  /// values, with an empty value meaning unset. ReleaseActivation sends the release only when a key
  /// is stored, then deletes the file whatever the answer. PluginLicenseController places each
  /// connector's file at CommonApplicationData\Company\Product\ProgramTitle.mcdat and stores an
  /// activation only after VerifyActivationCode, which here always returns false.
  /// </summary>
  public class LicenseController
  {
    const string TrialStartName = "TrialStart";
    const string TrialStartFormat = "yyyy-MM-dd";
    Url mSourceUrl;

    public LicenseController(string registryRoot, bool useXml, object owner)
    {
      UserLicenseRegistry = new LicenseRegistry(registryRoot);
      ServiceClient = ActivationClientFactory.CreateClient(null);
    }

    public event EventHandler SessionTimeoutWithoutUIHandler;

    public static string MachineFingerprint
    {
      get
      {
        using (var sha = SHA256.Create())
        {
          return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)).Select(b => b.ToString("X2")));
        }
      }
    }

    public string KeyVersion { get; set; }
    public int TrialVersion { get; set; }
    public int TrialLength { get; set; }
    public Url PublicKey { get; set; }
    public bool ShowDialogs { get; set; }
    public bool IsActivated { get; set; }
    public bool InTrial { get; set; }
    public ActivationClient ServiceClient { get; }
    public LicenseRegistry UserLicenseRegistry { get; }
    public LicenseDataFile DataFile { get; private set; }

    public string InTrialString
    {
      get { return "InTrial"; }
    }

    /// <summary>Where the data file is kept; setting it loads the file there.</summary>
    public Url SourceUrl
    {
      get { return mSourceUrl; }
      set
      {
        mSourceUrl = value;
        DataFile = new LicenseDataFile(value);
      }
    }

    /// <summary>Whole days left of TrialLength since the trial's first day.</summary>
    public int TrialDaysLeft
    {
      get
      {
        var start = DateTime.ParseExact((string)UserLicenseRegistry.GetValue(TrialStartValueName), TrialStartFormat, CultureInfo.InvariantCulture);
        return TrialLength - (DateTime.Today - start).Days;
      }
    }

    /// <summary>Keeps today as the first day of this trial version, unless one is kept already.</summary>
    public void InitTrialKeyValues()
    {
      if (UserLicenseRegistry.GetValue(TrialStartValueName) == null)
      {
        UserLicenseRegistry.SetValue(TrialStartValueName, DateTime.Today.ToString(TrialStartFormat, CultureInfo.InvariantCulture));
      }
    }

    /// <summary>The registry value that keeps this trial version's first day.</summary>
    string TrialStartValueName
    {
      get { return TrialStartName + TrialVersion; }
    }

    /// <summary>Asks the server to release the data file's key, then removes the data file.</summary>
    public void ReleaseActivation()
    {
      var licenseKey = DataFile.LicenseKey;
      if (!string.IsNullOrEmpty(licenseKey))
      {
        var version = Application.Shared.Version;
        ServiceClient.ReleaseProductActivation(licenseKey, Branding.GetProductCodeForBrand(Branding.Name), MachineFingerprint,
          NetworkHelpers.GetNetworkDomainName(), version.Major, version.Minor).GetAwaiter().GetResult();
      }
      DataFile.Delete();
      IsActivated = false;
    }

    /// <summary>No floating session is ever granted here, so only the timeout's handlers are let go.</summary>
    public void Shutdown()
    {
      SessionTimeoutWithoutUIHandler = null;
    }

    public bool RequestSessionWithoutUI(ref RequestSession requestSession)
    {
      requestSession = new RequestSession { ErrorMessage = "The license server granted no floating session" };
      return false;
    }

    public bool ValidateActiveSession(int sessionId)
    {
      return false;
    }

    public AppActivation GetFloatingKeyActivation(string licenseKey)
    {
      return new AppActivation { Status = ActivationStatusCode.ProductNotActivated };
    }

    public string GetActivationErrorMessage(ActivationStatusCode status)
    {
      return "Activation failed: " + status;
    }

    public bool VerifyActivationCode(string activationCodeXml, string licenseKey, string machineId, string emailAddress,
      string productCode, int major, int minor)
    {
      return false;
    }

    public bool ValidateKeyActivation(string licenseKey)
    {
      return false;
    }

    public bool IsKeyExpired(string licenseKey)
    {
      return true;
    }

    public bool IsFloatingKey(string licenseKey)
    {
      return false;
    }

    public bool IsSubscriptionKey(string licenseKey)
    {
      return false;
    }

    public bool IsEvaluationKey(string licenseKey)
    {
      return false;
    }
  }

  /// <summary>Values under HKEY_CURRENT_USER\registryRoot.</summary>
  public class LicenseRegistry
  {
    readonly string mKeyPath;

    public LicenseRegistry(string keyPath)
    {
      mKeyPath = keyPath;
    }

    public bool GetBool(string name, bool defaultValue)
    {
      var value = GetValue(name);
      return value == null ? defaultValue : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
    }

    internal object GetValue(string name)
    {
      using (var key = Registry.CurrentUser.OpenSubKey(mKeyPath))
      {
        return key?.GetValue(name);
      }
    }

    internal void SetValue(string name, object value)
    {
      using (var key = Registry.CurrentUser.CreateSubKey(mKeyPath))
      {
        key.SetValue(name, value);
      }
    }
  }

  public static class LicenseKey
  {
    public static bool VerifyLicenseKey(string licenseKey)
    {
      return false;
    }

    public static bool IsEnterpriseFloating(string licenseKey)
    {
      return false;
    }
  }

  public class LicenseDataFile : XmlDataFile
  {
    public LicenseDataFile(Url url) : base(url, "LicenseData")
    {
    }

    public string EmailAddress { get => GetValue("EmailAddress"); set => SetValue("EmailAddress", value); }
    public string LicenseKey { get => GetValue("LicenseKey"); set => SetValue("LicenseKey", value); }
    public string ActivationCodeXml { get => GetValue("ActivationCodeXml"); set => SetValue("ActivationCodeXml", value); }
    public string ActivationCode { get => GetValue("ActivationCode"); set => SetValue("ActivationCode", value); }
    public string FirstName { get => GetValue("FirstName"); set => SetValue("FirstName", value); }
    public string LastName { get => GetValue("LastName"); set => SetValue("LastName", value); }
    public int? WarnSubscriptionDaysLeft { get => GetNumber("WarnSubscriptionDaysLeft"); set => SetNumber("WarnSubscriptionDaysLeft", value); }
    public int? EvaluationOnlineActivationChecks { get => GetNumber("EvaluationOnlineActivationChecks"); set => SetNumber("EvaluationOnlineActivationChecks", value); }
    public int EvaluationOnlineActivationCount { get => GetNumber("EvaluationOnlineActivationCount") ?? 0; set => SetNumber("EvaluationOnlineActivationCount", value); }

    public DateTime ActivationDate
    {
      get => GetValue("ActivationDate").Length == 0 ? DateTime.MinValue : DateTime.Parse(GetValue("ActivationDate"), CultureInfo.InvariantCulture);
      set => SetValue("ActivationDate", value.ToString("o", CultureInfo.InvariantCulture));
    }

    int? GetNumber(string name)
    {
      var value = GetValue(name);
      return value.Length == 0 ? (int?)null : int.Parse(value, CultureInfo.InvariantCulture);
    }

    void SetNumber(string name, int? value)
    {
      SetValue(name, value?.ToString(CultureInfo.InvariantCulture));
    }
  }

  /// <summary>The proxy settings, in one file for the whole machine.</summary>
  public class ProxyDataFile : XmlDataFile
  {
    public ProxyDataFile() : base(GetProxyFileUrl(), "ProxyData")
    {
    }

    public bool UseProxyConnection { get => GetValue("UseProxyConnection") == bool.TrueString; set => SetValue("UseProxyConnection", value.ToString()); }
    public string Address { get => GetValue("Address"); set => SetValue("Address", value); }
    public string Port { get => GetValue("Port"); set => SetValue("Port", value); }
    public bool EnableAuthentication { get => GetValue("EnableAuthentication") == bool.TrueString; set => SetValue("EnableAuthentication", value.ToString()); }
    public string Username { get => GetValue("Username"); set => SetValue("Username", value); }
    public string Password { get => GetValue("Password"); set => SetValue("Password", value); }

    public WebProxy GetWebProxy()
    {
      var proxy = new WebProxy(Address + ":" + Port);
      if (EnableAuthentication)
      {
        proxy.Credentials = new NetworkCredential(Username, Password);
      }
      return proxy;
    }

    static Url GetProxyFileUrl()
    {
      var url = new Url(Environment.SpecialFolder.CommonApplicationData);
      url.AppendFolder("TorbeTra");
      url.AppendFile("Proxy.xml");
      return url;
    }
  }

  /// <summary>A licence controller for one connector, its data file laid out like the host's.</summary>
  public class PluginLicenseController : LicenseController
  {
    readonly TorbeTraPluginConfiguration mConfiguration;

    public PluginLicenseController(TorbeTraPluginConfiguration configuration)
      : base(@"Software\" + configuration.Company + @"\" + configuration.Product, true, null)
    {
      mConfiguration = configuration;
      var dataFilePath = new Url(Environment.SpecialFolder.CommonApplicationData);
      dataFilePath.AppendFolder(configuration.Company);
      dataFilePath.AppendFolder(configuration.Product);
      dataFilePath.AppendFile(string.Format("{0}.mcdat", configuration.ProgramTitle));
      SourceUrl = dataFilePath;
    }

    /// <summary>The title less the characters that a console can't show.</summary>
    public string ConsoleSafeProgramTitle
    {
      get { return new string(mConfiguration.ProgramTitle.Where(c => c >= ' ' && c <= '~').ToArray()).Trim(); }
    }

    public Version Version
    {
      get { return mConfiguration.Version; }
    }

    public string ProductCode
    {
      get { return mConfiguration.ProductCode; }
    }

    /// <summary>Stores the activation once its activation code is verified for this machine.</summary>
    public bool ApplyActivation(string licenseKey, string emailAddress, string firstName, string lastName, AppActivation activation)
    {
      if (!VerifyActivationCode(activation.ActivationCode, licenseKey, MachineFingerprint, emailAddress, ProductCode, Version.Major, Version.Minor))
      {
        return false;
      }

      DataFile.LicenseKey = licenseKey;
      DataFile.EmailAddress = emailAddress;
      DataFile.FirstName = firstName;
      DataFile.LastName = lastName;
      DataFile.ActivationCodeXml = activation.ActivationCode;
      DataFile.ActivationDate = DateTime.Now;
      DataFile.Save();
      IsActivated = true;
      return true;
    }
  }

  public abstract class TorbeTraPluginConfiguration
  {
    protected TorbeTraPluginConfiguration(string product, string productCode, string programTitle)
    {
      Product = product;
      ProductCode = productCode;
      ProgramTitle = programTitle;
    }

    public string Company
    {
      get { return "TorbeTra"; }
    }

    public string Product { get; }
    public string ProductCode { get; }
    public string ProgramTitle { get; }

    public Version Version
    {
      get { return GetType().Assembly.GetName().Version; }
    }
  }

  public class ServiceNowLicenseConfiguration : TorbeTraPluginConfiguration
  {
    public ServiceNowLicenseConfiguration() : base("ServiceNowConnect", "SNCON", "TorbeTra ServiceNow Connect")
    {
    }
  }

  public class SalesforceLicenseConfiguration : TorbeTraPluginConfiguration
  {
    public SalesforceLicenseConfiguration() : base("SalesforceConnect", "SFCON", "TorbeTra Salesforce Connect")
    {
    }
  }

  public class ZendeskLicenseConfiguration : TorbeTraPluginConfiguration
  {
    public ZendeskLicenseConfiguration() : base("ZendeskConnect", "ZDCON", "TorbeTra Zendesk Connect")
    {
    }
  }
}

namespace TELTATRO.LicensingKit.Models
{
  public class ActivateProductModel
  {
    public string LicenseKey { get; set; }
    public string EmailAddress { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public bool UseIpAddress { get; set; }
    public bool UseProxy { get; set; }
    public ActivateProductProxyModel Proxy { get; set; }
  }

  public class ActivateProductProxyModel
  {
    public string Address { get; set; }
    public int Port { get; set; }
    public bool UseAuthentication { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
  }
}
