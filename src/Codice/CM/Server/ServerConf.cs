/*
 * Holds the server's configuration as one process-wide instance. It loads a ServerConfigData
 * either from the server config file or from built-in defaults. From that data it derives a cached
 * SEID working mode, a frontend config and a transaction timeout config, and it hands the
 * alternative cloud server to the pipe server builder. Most accessors read mData directly, while
 * others add defaults: TimeSpan text falls back to fixed durations, yes/true flags are compared
 * without case, and newer settings fall back to older ones. One of the static initializers, or
 * Get, must run before any instance method. Reload swaps the data in place, and values parsed
 * lazily are built under mLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading;

using Codice.Utils;
using Codice.LogWrapper;
using Codice.CM.Common;

namespace Codice.CM.Server
{
  /// <summary>
  /// Every instance method reads the current mData at call time, so a caller that kept a reference
  /// still sees data swapped in by Reload.
  /// </summary>
  public class ServerConf
  {
    /// <summary>
    /// When no instance exists yet, this builds one from built-in defaults through the
    /// parameterless Initialize. A call made before any file-based initialization therefore gets
    /// default values, not values read from the config file.
    /// </summary>
    public static ServerConf Get()
    {
      if (mInstance == null)
        Initialize();

      return mInstance;
    }

    public static bool UnitTesting { get; set; }

    /// <summary>
    /// Tries the config files first. If that path throws ServerConfCmException, for example when
    /// CheckConfigFile finds no server config file, Initialize replaces whatever partly built
    /// instance is already in mInstance with a default one. Exceptions of any other type propagate
    /// to the caller.
    /// </summary>
    public static void InitializeConfiguration()
    {
      try
      {
        InitializeFromDefaultFiles();
      }
      catch (ServerConfCmException)
      {
        Initialize();
      }
    }

    public static void InitializeFromDefaultFiles()
    {
      int ticks = Environment.TickCount;

      // A second call, or a call after any Initialize overload, leaves the existing instance
      // untouched and logs nothing.
      if (mInstance != null)
        return;

      // The instance is stored in mInstance before its data loads. If loading throws, mInstance
      // points at an object whose mData is still unset until a fallback such as Initialize
      // replaces it.
      mInstance = new ServerConf();
      mInstance.InitConfigurationFromConfigFiles();

      mInstance.mSEIDWorkingMode = GetSEIDWorkingMode(mInstance.mData.WorkingMode);

      // Both helper configs read mData in their constructors, so they must be created after the
      // data has loaded.
      mInstance.mFrontendConfig = new FrontendConfig(mInstance.mData);
      mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);

      // Sends the configured alternative cloud server to the pipe server builder obtained from the
      // service locator.
      GetBuildPlasticServer().SetAlternativeCloudServer(
        mInstance.mData.AlternativeCloudServer);

      // The elapsed time is the difference between two Environment.TickCount readings, in
      // milliseconds.
      LogManager.GetLogger("ServerConf").InfoFormat(
        "InitializeFromDefaultFiles {0} ms",
        Environment.TickCount - ticks);
    }

    /// <summary>
    /// Replaces the data on the existing instance and rebuilds every value derived from it, so an
    /// instance must already exist. Resetting mForceClientBuildNumber to NotInitialized makes the
    /// next ForceBuildNumberMatch call re-parse the new setting. Ports, config file locations and
    /// an already built mTestOrganizationUsers list are left as they were.
    /// </summary>
    internal static void Reload(ServerConfigData data)
    {
      ServerConf conf = mInstance;

      conf.mData = data;
      conf.mSEIDWorkingMode = GetSEIDWorkingMode(conf.mData.WorkingMode);
      conf.mForceClientBuildNumber = ForceClientBuildNumber.NotInitialized;
      conf.mFrontendConfig = new FrontendConfig(conf.mData);
      conf.mTransactionTimeoutConfig = new TransactionTimeoutConfig(conf.mData);

      GetBuildPlasticServer().SetAlternativeCloudServer(
        conf.mData.AlternativeCloudServer);
    }

    /// <summary>
    /// Replaces any existing instance with one built on a default ServerConfigData, without reading
    /// any file. mSEIDWorkingMode and mConfigFiles keep their field defaults, and no alternative
    /// cloud server is sent to the pipe server builder.
    /// </summary>
    public static void Initialize()
    {
      mInstance = new ServerConf();
      mInstance.mData = new ServerConfigData();

      mInstance.mFrontendConfig = new FrontendConfig(mInstance.mData);
      mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);
    }

    /// <summary>
    /// Works like InitializeFromDefaultFiles but always replaces the instance and reads from the
    /// given file locations. It throws ServerConfCmException when the server config file does not
    /// exist, and by then mInstance already points at the new instance.
    /// </summary>
    public static void Initialize(ConfigFiles configFiles)
    {
      mInstance = new ServerConf();
      mInstance.mConfigFiles = configFiles;
      mInstance.InitConfigurationFromConfigFiles();

      mInstance.mFrontendConfig = new FrontendConfig(mInstance.mData);
      mInstance.mTransactionTimeoutConfig = new TransactionTimeoutConfig(mInstance.mData);

      GetBuildPlasticServer().SetAlternativeCloudServer(
        mInstance.mData.AlternativeCloudServer);
    }

    /// <summary>
    /// Replaces only mData. Derived values such as mFrontendConfig and mSEIDWorkingMode still
    /// reflect the previous data.
    /// </summary>
    public void InitForTesting()
    {
      mData = new ServerConfigData();
    }

    public PortConf Port { get { return mPort; } }
    public PortConf SslPort { get { return mSslPort; } }
    public PortConf UdtPort { get { return mUdtPort; } }
    public PortConf SudtPort { get { return mSudtPort; } }

    /// <summary>
    /// A value of -1 means that listener is not configured and leaves the matching property null.
    /// GetServerPublicAccessInfo checks SslPort for null to choose between the HTTPS and HTTP web
    /// admin ports.
    /// </summary>
    public void InitPortsWithoutRemoting(int port, int sslPort, int udtPort, int sudtPort)
    {
      mPort = port == -1 ? null : new PortConf(port);
      mSslPort = sslPort == -1 ? null : new PortConf(sslPort);
      mUdtPort = udtPort == -1 ? null : new PortConf(udtPort);
      mSudtPort = sudtPort == -1 ? null : new PortConf(sudtPort);
    }

    /// <summary>
    /// Creates default ConfigFiles lazily when none were set, which is the case for an instance
    /// created by the parameterless Initialize.
    /// </summary>
    public string GetFsConfFilePath()
    {
      if (mConfigFiles == null)
        mConfigFiles = new ConfigFiles();

      return mConfigFiles.FsConfFile;
    }

    public void SetOrganizationsConfFilePath(string organizationsConfFilePath)
    {
      mData.OrganizationsConfigFilePath = organizationsConfFilePath;
    }

    /// <summary>
    /// A relative configured path is resolved against ServerPath.Get(), so "orgs.conf" becomes that
    /// directory joined with "orgs.conf". An absolute path comes back unchanged. A null or empty
    /// setting falls back to ConfigFiles.DefaultOrganizationsConfFile.
    /// </summary>
    public string GetOrganizationsConfFilePath()
    {
      if (!String.IsNullOrEmpty(mData.OrganizationsConfigFilePath))
        return Path.GetFullPath(
          mData.OrganizationsConfigFilePath,
          ServerPath.Get());

      return ConfigFiles.DefaultOrganizationsConfFile;
    }

    public string GetGitTmpPath()
    {
      // A null or empty setting yields a "Git" subfolder of the temp path.
      if (String.IsNullOrEmpty(mData.GitTmpPath))
        return Path.Combine(TempPath.GetTempPath(), "Git");

      return mData.GitTmpPath;
    }

    public int GetGitWorkspaceLfsUploadThrottle()
    {
      return mData.GitWorkspaceLfsUploadThrottle;
    }

    public int GetGitWorkspaceLfsMaxBatchResponseSizeInBytes()
    {
      return mData.GitWorkspaceLfsMaxBatchResponseSizeInBytes;
    }

    /// <summary>
    /// ToTimeout maps zero or negative seconds to an infinite timeout, and the same rule applies to
    /// the two segment timeouts below.
    /// </summary>
    public TimeSpan GetGitWorkspaceLfsRequestTimeout()
    {
      return ToTimeout(mData.GitWorkspaceLfsRequestTimeoutSeconds);
    }

    public TimeSpan GetGitWorkspaceLfsUploadSegmentTimeout()
    {
      return ToTimeout(mData.GitWorkspaceLfsUploadSegmentTimeoutSeconds);
    }

    public TimeSpan GetGitWorkspaceLfsDownloadSegmentTimeout()
    {
      return ToTimeout(mData.GitWorkspaceLfsDownloadSegmentTimeoutSeconds);
    }

    /// <summary>
    /// Reads mConfigFiles, which is set only by file-based initialization or by GetFsConfFilePath;
    /// NetworkConfigFile depends on it the same way.
    /// </summary>
    public string ServerConfigFile
    {
      get
      {
        return mConfigFiles.ServerConfigFile;
      }
    }

    public string NetworkConfigFile
    {
      get
      {
        return mConfigFiles.NetworkConfigFile;
      }
    }

    public bool IsServerNameSet()
    {
      return !string.IsNullOrEmpty(mData.ServerName);
    }

    public bool IsMultiInstanceServer()
    {
      return mData.IsMultiInstanceServer;
    }

    /// <summary>
    /// Falls back to the machine name when ServerName is null or empty.
    /// </summary>
    public string GetServerName()
    {
      if (!IsServerNameSet())
        return Environment.MachineName;
      return mData.ServerName;
    }

    public string GetNodeName()
    {
      return mData.NodeName;
    }

    public string GetApmApiKey()
    {
      return mData.ApmApiKey;
    }

    public string GetApmServerName()
    {
      return mData.ApmServerName;
    }

    public string GetLanguage()
    {
      return mData.Language;
    }

    public int GetAuditLogLevel()
    {
      return mData.AuditLogLevel;
    }

    /// <summary>
    /// A rooted path is returned as is, and a relative one is joined with the server directory from
    /// ServerPath.Get().
    /// </summary>
    public string GetAuditLogFile()
    {
      if (Path.IsPathRooted(mData.AuditLogFile))
        return mData.AuditLogFile;

      return Path.Combine(
        ServerPath.Get(),
        mData.AuditLogFile);
    }

    /// <summary>
    /// Converts megabytes to bytes, so a setting of 10 gives 10 * 1048576 = 10485760.
    /// </summary>
    public long GetAuditLogMaxSize()
    {
      return (mData.AuditLogMaxSizeInMB * MB);
    }

    public int GetAuditLogMaxFiles()
    {
      return mData.AuditLogMaxFiles;
    }

    public bool CreateDefaultRep()
    {
      return mData.CreateDefaultRep;
    }

    public bool StartWebAdminTool()
    {
      return mData.StartWebAdminTool;
    }

    /// <summary>
    /// Only null counts as "not configured". Cloud2 servers then get the built-in trusted site list
    /// joined with commas, and other servers get an empty string. An explicitly configured empty
    /// string is returned as is and skips that fallback.
    /// </summary>
    public string GetAllowedCrossOriginDomain()
    {
      string crossOriginAllowed = mData.AllowedCrossOriginDomain;
      if (crossOriginAllowed != null)
        return crossOriginAllowed;

      if (IsCloud2())
        return String.Join(",", DEFAULT_TRUSTED_CLOUD_SITES);

      return String.Empty;
    }

    public int GetWebAdminToolPort()
    {
      return mData.WebAdminToolPort;
    }

    public int GetWebAdminToolSslPort()
    {
      return mData.WebAdminToolSslPort;
    }

    /// <summary>
    /// On Cloud2 servers DevOps needs both EnableCloudDevOps and EnableDevOps. Elsewhere only
    /// EnableDevOps counts.
    /// </summary>
    public bool EnableDevOps()
    {
      if (IsCloud2() &&
          !mData.EnableCloudDevOps)
        return false;

      return mData.EnableDevOps;
    }

    public bool EnableCloudDevOps()
    {
      return mData.EnableCloudDevOps;
    }

    public int GetCloudDevOpsRepositoryOperationsThrottle()
    {
      return mData.CloudDevOpsRepositoryOperationsThrottle;
    }

    public int GetCloudDevOpsPlugOperationsThrottle()
    {
      return mData.CloudDevOpsPlugOperationsThrottle;
    }

    public string GetCloudDevOpsAllowedInternalNetworks()
    {
      return mData.CloudDevOpsAllowedInternalNetworks;
    }

    public int GetCloudDevOpsPlugMaxResponseSizeInBytes()
    {
      return mData.CloudDevOpsPlugMaxResponseSizeInBytes;
    }

    public string GetHalbotAllowedOrganizations()
    {
      // Never returns null, so callers can split the result without a null check.
      return mData.HalbotAllowedOrganizations ?? string.Empty;
    }

    public int GetWebSocketServerPort()
    {
      return mData.WebSocketServerPort;
    }

    public int GetWebAdminToolMaxRequestBufferSizeInBytes()
    {
      return mData.WebAdminToolMaxRequestBufferSizeInBytes;
    }

    public int GetWebAdminToolMaxResponseBufferSizeInBytes()
    {
      return mData.WebAdminToolMaxResponseBufferSizeInBytes;
    }

    public bool EnableMultiFileMerge()
    {
      return mData.EnableMultiFileMerge;
    }

    /// <summary>
    /// Returns the value just assigned.
    /// </summary>
    public bool SetEnableMultiFileMergeForTesting(bool value)
    {
      return mData.EnableMultiFileMerge = value;
    }

    public bool IsEnterpriseSetup()
    {
      return mData.IsEnterpriseSetup;
    }

    public SEIDWorkingMode GetSEIDWorkingMode()
    {
      return mSEIDWorkingMode;
    }

    public string GetCloudConfigPath()
    {
      return mData.CloudConfigPath;
    }

    public bool EnableLeaveConnectionsOpen()
    {
      return mData.LeaveConnectionsOpen;
    }

    public bool EnableRegularTriggersInCloudServer()
    {
      return mData.EnableRegularTriggersInCloudServer;
    }

    public int MaxDaysToKeepMlBindingsFiles()
    {
      return mData.MaxDaysToKeepMlBindingsFiles;
    }

    public int MlBindingsFilesMaxSizeInMb()
    {
      return mData.MlBindingsFilesMaxSizeInMb;
    }

    public int TriggerProcessTimeoutSeconds()
    {
      return mData.TriggerProcessTimeoutSeconds;
    }

    public string GetWebTriggerAllowedInternalNetworksInCloudServer()
    {
      return mData.WebTriggerAllowedInternalNetworksInCloudServer;
    }

    public string WebUiConfigDir()
    {
      if (string.IsNullOrEmpty(mData.WebUiConfigDir))
        return ServerPath.Get();

      return mData.WebUiConfigDir;
    }

    /// <summary>
    /// Parses the working mode name without regard to case. Null, empty or unrecognised text maps
    /// to NameWorkingMode. Enum.TryParse also accepts numeric strings, which map to the member with
    /// that underlying value.
    /// </summary>
    static SEIDWorkingMode GetSEIDWorkingMode(
      string workingMode)
    {
      SEIDWorkingMode seidWorkingMode;
      if (Enum.TryParse(
        workingMode,
        true,
        out seidWorkingMode))
        return seidWorkingMode;

      return SEIDWorkingMode.NameWorkingMode;
    }

    public bool IsUsingMixedUPGroupsAuthentication()
    {
      return WorkingModeSettings.IsUsingMixedUPGroupsAuthentication(mData);
    }

    public bool HasToExcludeGroupsFromMainWorkingMode()
    {
      return WorkingModeSettings.HasToExcludeGroupsFromMainWorkingMode(mData);
    }

    public string GetSecurityConfig()
    {
      return mData.SecurityConfig;
    }

    public string GetCloudSecondarySecurityConfig()
    {
      return mData.CloudSecondarySecurityConfig;
    }

    /// <summary>
    /// Only "yes" or "true", in any case, disable reloading. Null or any other text keeps reloading
    /// enabled.
    /// </summary>
    public bool IsUserReloadDisabled()
    {
      if (mData.DisableReloadUsers == null)
        return false;

      string valueAsLowerCase = mData.DisableReloadUsers.ToLower();
      if ((valueAsLowerCase == "yes") || (valueAsLowerCase == "true"))
        return true;

      return false;
    }

    /// <summary>
    /// The setting uses TimeSpan text such as "00:10:00" for ten minutes. Null, empty or unparsable
    /// text falls back to five minutes.
    /// </summary>
    public TimeSpan GetUserReloadFrequencyTimeSpan()
    {
      TimeSpan valueAsTimeSpan;
      if (TryGetTimeSpanFromSetting(
        mData.ReloadUsersRefreshTimeSpan,
        out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Uses the same rule as IsUserReloadDisabled: only "yes" or "true" disable the caches.
    /// </summary>
    public bool AreCachesDisabled()
    {
      if (mData.DisableCaches == null)
        return false;

      string valueAsLowerCase = mData.DisableCaches.ToLower();
      if ((valueAsLowerCase == "yes") || (valueAsLowerCase == "true"))
        return true;

      return false;
    }

    /// <summary>
    /// This flag has the opposite default to the two above. Discovery stays enabled unless the
    /// setting is "no" or "false", and null or any other text keeps it on.
    /// </summary>
    public bool EnableDiscoveryService()
    {
      if (mData.EnableDiscoveryService == null)
        return true;

      string valueAsLowerCase = mData.EnableDiscoveryService.ToLower();

      if ((valueAsLowerCase == "no") || (valueAsLowerCase == "false"))
        return false;

      return true;
    }

    public int GetFrontendCheckInterval()
    {
      return (int)mFrontendConfig.GetFrontendCheckInterval();
    }

    public int GetFrontendMaxBackends()
    {
      return (int)mFrontendConfig.GetFrontendMaxBackends();
    }

    public int GetFrontendSpawnAttempts()
    {
      return (int)mFrontendConfig.GetFrontendSpawnAttempts();
    }

    public int GetFrontendSpawnTimeout()
    {
      return (int)mFrontendConfig.GetFrontendSpawnTimeout();
    }

    public long GetBackendMaxMemory()
    {
      return mFrontendConfig.GetBackendMaxMemory();
    }

    public int GetTransactionTimeout()
    {
      return mTransactionTimeoutConfig.GetTransactionTimeout();
    }

    public ServerConfigData GetServerConfigData()
    {
      return mData;
    }

    /// <summary>
    /// True only when a language is set and CheckUsersConfiguration accepts the working mode
    /// settings.
    /// </summary>
    public bool AreLanguageAndUsersConfigured()
    {
      return CheckLanguageConfiguration() &&
             CheckUsersConfiguration();
    }

    public TriggerVariable[] GetTriggerVariables()
    {
      return mData.TriggerVariables;
    }

    public static bool IsIntializedForTesting()
    {
      return mInstance != null;
    }

    /// <summary>
    /// Dropping the instance makes the next Get build a default one.
    /// </summary>
    public static void ReleaseForTesting()
    {
      mInstance = null;
    }

    public bool IsDatabaseUpgradeDisabled()
    {
      return mData.DatabaseUpgradeDisabled;
    }

    /// <summary>
    /// Parses the setting once under mLock and caches the outcome until Reload resets it. "yes" or
    /// "true", in any case, return true. A number that fits in a short, such as "1200", stores 1200
    /// as the minimum client build and also returns true. Null, empty or other text returns false,
    /// including numbers beyond the short range such as "40000".
    /// </summary>
    public bool ForceBuildNumberMatch()
    {
      lock (mLock)
      {
        if (mForceClientBuildNumber == ForceClientBuildNumber.NotInitialized)
        {
          string forceBuildNumberMatch = mData.ForceBuildNumberMatch != null
            ? mData.ForceBuildNumberMatch.ToLower() : string.Empty;

          if (forceBuildNumberMatch == string.Empty)
            mForceClientBuildNumber = ForceClientBuildNumber.No;

          if (forceBuildNumberMatch == "yes" || forceBuildNumberMatch == "true")
            mForceClientBuildNumber = ForceClientBuildNumber.Yes;
          else if (short.TryParse(forceBuildNumberMatch, out mMinimumAllowedClientBuildNumber))
            mForceClientBuildNumber = ForceClientBuildNumber.MinimumBuildNumber;
          else
            mForceClientBuildNumber = ForceClientBuildNumber.No;
        }

        if (mForceClientBuildNumber == ForceClientBuildNumber.No)
          return false;

        return true;
      }
    }

    /// <summary>
    /// Returns -1 until ForceBuildNumberMatch has parsed, or when the setting was "yes" or "true".
    /// A failed short.TryParse writes 0 through its out argument, so after parsing non-numeric text
    /// this reads 0.
    /// </summary>
    public short GetMinimumAllowedClientBuildNumber()
    {
      return mMinimumAllowedClientBuildNumber;
    }

    public int GetReplicaDataTransferThreads()
    {
      return mData.ReplicaDataTransferThreads;
    }

    public string GetAlternativeCloudServer()
    {
      return mData.AlternativeCloudServer;
    }

    public string GetUnityServicesBaseUrl()
    {
      return mData.UnityServicesBaseUrl;
    }

    public string GetCustomClientMessage()
    {
      return mData.CustomClientMessage;
    }

    public bool IsCloud2()
    {
      return mData.ServerType == ServerType.Cloud2;
    }

    public string GetCloudServerDefaultAlias()
    {
      // An unset alias defaults to "cloud".
      if (String.IsNullOrEmpty(mData.CloudServerDefaultAlias))
        return "cloud";
      return mData.CloudServerDefaultAlias;
    }

    internal bool IsDailyBackupEnabled()
    {
      return mData.EnableDailyBackups;
    }

    internal int GetBackupFinishTimeoutForWriteOperationsMillis()
    {
      return mData.BackupFinishTimeoutForWriteOperationsMillis;
    }

    public bool IsFIPSCompliant()
    {
      return mData.FIPSCompliant;
    }

    public void SetIsFIPSCompliantForTesting(bool fipsCompliant)
    {
      mData.FIPSCompliant = fipsCompliant;
    }

    public bool AreSecuredPathsEnabled()
    {
      return mData.SecuredPaths;
    }

    public bool AreWorkspacesEnabled()
    {
      // Enabling cloud drives also makes workspaces count as enabled.
      return mData.WorkspacesEnabled || mData.CloudDrivesEnabled;
    }

    public bool AreWorkbenchesEnabled()
    {
      return mData.WorkbenchesEnabled;
    }

    public string GetWorkbenchAllowedInternalGitNetworks()
    {
      return mData.WorkbenchAllowedInternalGitNetworks;
    }

    /// <summary>
    /// FIPS mode forces Sha1 whatever the setting says. Otherwise an unset value of 0 means Md5.
    /// GitSha1Oid is rejected with ServerConfCmException.
    /// </summary>
    public HashAlgorithmType GetDefaultHashingAlgorithm()
    {
      var defaultHashingType = mData.FIPSCompliant ? HashAlgorithmType.Sha1 :
        (mData.DefaultHashingAlgorithm == 0) ? HashAlgorithmType.Md5 :
        mData.DefaultHashingAlgorithm;

      if (defaultHashingType == HashAlgorithmType.GitSha1Oid)
        throw new ServerConfCmException(
          "INVALID_HASH_ALGORITHM_TYPE", defaultHashingType.ToString());

      return defaultHashingType;
    }

    public bool IsMergeRequestEnabled()
    {
      return mData.MergeRequestEnabled;
    }

    public bool IsStorageApiEnabled()
    {
      return mData.StorageApiEnabled;
    }

    /// <summary>
    /// Falls back to one hour when the setting is unset or unparsable, and the upload expiration
    /// below uses the same fallback.
    /// </summary>
    public TimeSpan GetStorageApiDownloadSignedUrlExpiration()
    {
      TimeSpan valueAsTimeSpan;
      if (TryGetTimeSpanFromSetting(
        mData.StorageApiDownloadSignedUrlExpirationTimeSpan,
        out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromHours(1);
    }

    public string GetStorageApiContentUrlHost()
    {
      return mData.StorageApiContentUrlHost;
    }

    public string GetStorageApiContentUrlScheme()
    {
      return mData.StorageApiContentUrlScheme;
    }

    public TimeSpan GetStorageApiUploadSignedUrlExpiration()
    {
      TimeSpan valueAsTimeSpan;
      if (TryGetTimeSpanFromSetting(
        mData.StorageApiUploadSignedUrlExpirationTimeSpan,
        out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromHours(1);
    }

    public TimeSpan GetFileToUploadDataCleanupFrequencyTimeSpan()
    {
      TimeSpan valueAsTimeSpan;
      if (TryGetTimeSpanFromSetting(
        mData.FileToUploadDataCleanupFrequencyTimeSpan,
        out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromMinutes(15);
    }

    public TimeSpan GetFileToUploadDataCleanupRetentionTimeSpan()
    {
      TimeSpan valueAsTimeSpan;
      if (TryGetTimeSpanFromSetting(
        mData.FileToUploadDataCleanupRetentionTimeSpan,
        out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromDays(1);
    }

    public bool EnableHoundDogThread()
    {
      return mData.EnableHoundDogThread;
    }

    public LdapSettings GetLdapSettings()
    {
      // When there is no LdapSettings block, one is built from the older LdapTimeoutSeconds and
      // stored back into mData, so later calls return that same object.
      if (mData.LdapSettings == null)
        mData.LdapSettings = BuildLdapSettingFromOldSettings();

      return mData.LdapSettings;
    }

    public int GetMaxAuthenticationAttemptsPerTimeWindow()
    {
      // Returns -1 when the AuthenticationProtectionSettings block is missing.
      return mData.AuthenticationProtectionSettings?.MaxFailedAttemptsPerTimeWindow ?? -1;
    }

    public TimeSpan GetAuthenticationProtectionTimeWindowLength()
    {
      TimeSpan valueAsTimeSpan;
      // A missing block makes the ?. expression null, which yields the one-minute default.
      if (TryGetTimeSpanFromSetting(
        mData.AuthenticationProtectionSettings?.TimeWindowLengthTimeSpan,
        out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromMinutes(1);
    }

    public TimeSpan GetConnectionCollectorConnectionAbandonedTimeout()
    {
      TimeSpan valueAsTimeSpan;
      // Falls back to ConnectionCollectorSettings.Default when no collector settings are
      // configured, and to four hours when its timeout text does not parse.
      if (TryGetTimeSpanFromSetting(
        GetConnectionCollectorSettings().ConnectionAbandonedTimeoutTimeSpan,
        out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromHours(4);
    }

    /// <summary>
    /// Parses semicolon-separated milliseconds, so "100;500;2000" gives 100 ms, 500 ms and 2 s in
    /// that order. A missing block or an empty string yields an empty array. int.Parse throws
    /// FormatException on any non-numeric entry, including the empty entry left by a trailing ";".
    /// </summary>
    public TimeSpan[] GetBackoffTimesForAuthenticationAttempt()
    {
      if (mData?.AuthenticationProtectionSettings == null)
        return Array.Empty<TimeSpan>();

      if (String.IsNullOrEmpty(mData.AuthenticationProtectionSettings.BackoffMilliseconds))
        return Array.Empty<TimeSpan>();

      ReadOnlySpan<char> anySpan = mData.AuthenticationProtectionSettings.BackoffMilliseconds ?? String.Empty;

      List<TimeSpan> result = new List<TimeSpan>();

      foreach (Range anyRange in anySpan.Split(';'))
        result.Add(TimeSpan.FromMilliseconds(
          int.Parse(anySpan[anyRange])));

      return result.ToArray();
    }

    /// <summary>
    /// TokenPrivateKey wins when it is non-empty. Otherwise the older LDAP key is returned, and
    /// that key may itself be null.
    /// </summary>
    public string GetTokenPrivateKey()
    {
      if (!String.IsNullOrEmpty(mData.TokenPrivateKey))
        return mData.TokenPrivateKey;

      return mData.LdapTokenPrivateKey;
    }

    public string GetSecondaryTokenPrivateKey()
    {
      return mData.SecondaryTokenPrivateKey;
    }

    public string[] GetRevokedTokenPrivateKeys()
    {
      return ParseCommaSeparatedSetting.Parse(
        mData.RevokedTokenPrivateKeys);
    }

    public TimeSpan GetTokenExpiration()
    {
      // Prefers TokenExpirationTimeSpan and falls back to LdapTokenExpirationTimeSpan only when
      // the first is null or empty. If the chosen text does not parse, the result is one hour.
      string setting = String.IsNullOrEmpty(mData.TokenExpirationTimeSpan)
        ? mData.LdapTokenExpirationTimeSpan : mData.TokenExpirationTimeSpan;

      TimeSpan valueAsTimeSpan;
      if (TryGetTimeSpanFromSetting(setting, out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromHours(1);
    }

    public UnityTokenSettings GetUnityTokenSettings()
    {
      return mData.UnityTokenSettings;
    }

    public VcsAccessSettings GetVcsAccessSettings()
    {
      return mData.VcsAccessSettings;
    }

    public TimeSpan GetCloudUsageUpdateFrequencyTimeSpan()
    {
      TimeSpan valueAsTimeSpan;
      if (TryGetTimeSpanFromSetting(mData.CloudUsageUpdateFrequencyTimeSpan, out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromMinutes(5);
    }

    public int GetCloudActivityRetentionDays()
    {
      return mData.CloudActivityRetentionDays;
    }

    public bool GetPlasticProtoEnableLz4()
    {
      return mData.PlasticProtoEnableLz4;
    }

    public bool GetEnableDatadogApm()
    {
      return mData.EnableDatadogApm;
    }

    public int GetSocketConnectTimeoutMillisec()
    {
      return mData.SocketConnectTimeoutMillisec;
    }

    public bool GetCheckSslCertificateRevocationList()
    {
      return mData.CheckSslCertificateRevocationList;
    }

    public ConnectionCollectorSettings GetConnectionCollectorSettings()
    {
      if (mData.ConnectionCollectorSettings == null)
        return ConnectionCollectorSettings.Default;

      return mData.ConnectionCollectorSettings;
    }

    public void SetWorkingModeForTesting(Codice.CM.Common.SEIDWorkingMode mode)
    {
      // Keeps the string setting and the cached enum in step. GetAccessTokenSettings reads the
      // enum, while CheckUsersConfiguration reads the string.
      mData.WorkingMode = mode.ToString();
      mSEIDWorkingMode = GetSEIDWorkingMode(mData.WorkingMode);
    }

    public void SetSecurityConfigForTesting(string settings)
    {
      mData.SecurityConfig = settings;
    }

    public void SetCloudSecondarySecurityConfigForTesting(string settings)
    {
      mData.CloudSecondarySecurityConfig = settings;
    }

    public void SetMultiInstanceModeForTesting()
    {
      mData.IsMultiInstanceServer = true;
    }

    public int GetBufferPoolMinBufferSize()
    {
      // A value of 0 means unset and gives 32 KB (32768 bytes). Otherwise the KB setting is
      // scaled, so 64 gives 65536.
      if (mData.BufferPool_MinBufferSizeInKB != 0)
        return mData.BufferPool_MinBufferSizeInKB * 1024;

      return 32 * 1024;
    }

    public int GetBufferPoolMaxBufferSize()
    {
      // if defined, BufferPool_MaxBufferSizeInMB overrides TreeBufferSizeInMB
      if (mData.BufferPool_MaxBufferSizeInMB != 0)
        return mData.BufferPool_MaxBufferSizeInMB * MB;

      // 16777216 is 16 * MB. TreeBufferSizeInMB raises the maximum only above 16: a setting of 32
      // gives 33554432, while 8 still gives 16777216.
      if (mData.TreeBufferSizeInMB == 0)
        return 16777216;

      return Math.Max(16777216, mData.TreeBufferSizeInMB * MB);
    }

    public ServerPublicAccessInfo GetServerPublicAccessInfo()
    {
      // An explicit setting wins. Otherwise the info is built from ServerName: with no name set,
      // it uses the machine name and the loopback address; with a name set, that name serves as
      // both server and domain name. The web admin port and the HTTPS flag follow whether
      // InitPortsWithoutRemoting configured an SSL port.
      if (mData.ServerPublicAccessInfo != null)
        return mData.ServerPublicAccessInfo;

      bool bSslPortIsSet = SslPort != null;

      return new ServerPublicAccessInfo
      {
        ServerName = String.IsNullOrEmpty(mData.ServerName)
          ? Environment.MachineName
          : mData.ServerName,
        DomainName = String.IsNullOrEmpty(mData.ServerName)
          ? IPAddress.Loopback.ToString()
          : mData.ServerName,
        WebAdminPort = bSslPortIsSet ? GetWebAdminToolSslPort() : GetWebAdminToolPort(),
        IsWebAdminHttps = bSslPortIsSet
      };
    }

    /// <summary>
    /// Builds "size=count;" override pairs and puts them before the configured
    /// BufferPool_NumBuffersBeforeWait. For example, MaxWorkerThreads 0 on 8 processors gives 32
    /// threads and 64 blob buffers. The largest of that count, BlobBufferPoolCount and
    /// BufferPoolSize then sets the 8 MB pool size.
    /// </summary>
    public string GetBufferPoolNumBuffersBeforeWait()
    {
      int maxWorkerThreads = mData.MaxWorkerThreads == 0 ?
        Environment.ProcessorCount * 4 : mData.MaxWorkerThreads;

      int numBlobBuffers = 2 * maxWorkerThreads;

      int maxNumBlobBuffers = Math.Max(
        Math.Max(
          numBlobBuffers,
          mData.BlobBufferPoolCount),
        mData.BufferPoolSize);

      string overrideDefault8MbPool = "";
      // Only a count above 20 produces an 8 MB entry, so 64 yields "8MB=64;".
      if (maxNumBlobBuffers > 20)
        overrideDefault8MbPool = "8MB=" + maxNumBlobBuffers + ";";

      string overrideTreeSizeBuffers = "";
      // Tree buffers above 16 MB get a pool of at least 10 buffers, so 32 MB with a count of 4
      // yields "32MB=10;".
      if (mData.TreeBufferSizeInMB > 16)
        overrideTreeSizeBuffers =
          mData.TreeBufferSizeInMB.ToString() 
          + "MB=" 
          + Math.Max(
              10,
              mData.TreeBufferPoolCount)
          + ";";

      // At exactly 16 MB an entry appears only when the count exceeds 10, so a count of 12 gives
      // "16MB=12;".
      if ((mData.TreeBufferSizeInMB == 16) && (mData.TreeBufferPoolCount > 10))
        overrideTreeSizeBuffers = "16MB=" + mData.TreeBufferPoolCount + ";";

      // The generated overrides come first, and the configured string is appended unchanged after
      // them.
      return overrideDefault8MbPool + overrideTreeSizeBuffers + mData.BufferPool_NumBuffersBeforeWait;
    }

    public string GetBufferPoolWaitTime()
    {
      return mData.BufferPool_WaitTime;
    }

    public bool SetSmartLocksForTesting(bool value)
    {
      return mData.EnableSmartLocks = value;
    }

    public void SetPersonalAccessTokensSettingsForTesting(AccessTokensSettings settings)
    {
      mData.AccessTokensSettings = settings;
    }

    LdapSettings BuildLdapSettingFromOldSettings()
    {
      LdapSettings ldapSettings = new LdapSettings();
      ldapSettings.TimeoutSeconds = mData.LdapTimeoutSeconds;
      return ldapSettings;
    }

    internal int GetMinWorkerThreads()
    {
      return mData.MinWorkerThreads;
    }

    internal int GetMaxWorkerThreads()
    {
      return mData.MaxWorkerThreads;
    }

    internal int GetMaxConcurrentJobs()
    {
      // JobsSettings.MaxConcurrentJobs wins only when it is positive. Otherwise the top-level
      // MaxConcurrentJobs applies.
      if (mData.JobsSettings == null)
        return mData.MaxConcurrentJobs;

      if (mData.JobsSettings.MaxConcurrentJobs <= 0)
        return mData.MaxConcurrentJobs;

      return mData.JobsSettings.MaxConcurrentJobs;
    }

    internal TimeSpan GetMinJobsTimeToLive()
    {
      TimeSpan valueAsTimeSpan;
      // The JobsSettings value is used whenever it is non-null, even if empty, in which case the
      // top-level setting is not consulted and the result falls to 24 hours.
      var minJobsTimeToLiveSetting = mData.JobsSettings?.MinTimeToLiveTimeSpan ??
        mData.MinJobsTimeToLiveTimeSpan;
      if (TryGetTimeSpanFromSetting(
            minJobsTimeToLiveSetting, out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromHours(24);
    }

    internal int GetBusyQueuedJobsThreshold()
    {
      // A missing or non-positive threshold falls back to GetMaxConcurrentJobs.
      if (mData.JobsSettings == null ||
          mData.JobsSettings.BusyQueuedJobsThreshold <= 0)
        return GetMaxConcurrentJobs();

      return mData.JobsSettings.BusyQueuedJobsThreshold;
    }

    internal int GetHeavyQueuedJobsThreshold()
    {
      // Defaults to twice the busy threshold. With MaxConcurrentJobs 8 and no thresholds set, busy
      // is 8 and heavy is 16.
      if (mData.JobsSettings == null ||
          mData.JobsSettings.HeavyQueuedJobsThreshold <= 0)
        return 2 * GetBusyQueuedJobsThreshold();

      return mData.JobsSettings.HeavyQueuedJobsThreshold;
    }

    internal TimeSpan GetEventTrackingSendingInterval()
    {
      TimeSpan valueAsTimeSpan;
      if (TryGetTimeSpanFromSetting(
        mData.EventTrackingSendingIntervalTimeSpan,
        out valueAsTimeSpan))
        return valueAsTimeSpan;

      return TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Uses double-checked locking. The unlocked read returns an already built list, and the
    /// recheck under mLock ensures only one thread builds it. The list is built from mData on the
    /// first call and kept afterwards.
    /// </summary>
    internal List<TestOrganizationUsers> GetTestOrganizationUsers()
    {
      if (mTestOrganizationUsers != null)
        return mTestOrganizationUsers;

      lock (mLock)
      {
        if (mTestOrganizationUsers != null)
          return mTestOrganizationUsers;
        mTestOrganizationUsers = BuildTestOrganizationUsers(mData.TestOrganizationUsers);
        return mTestOrganizationUsers;
      }
    }

    /// <summary>
    /// Parses "org:count" pairs separated by ";", so "orgA:5;orgB:3" gives orgA with 5 and orgB
    /// with 3. Empty segments are skipped. Segments without exactly one ":" or with a non-integer
    /// count are dropped without error.
    /// </summary>
    static List<TestOrganizationUsers> BuildTestOrganizationUsers(
      string testOrganizationUsersSetting)
    {
      if (String.IsNullOrEmpty(testOrganizationUsersSetting))
        return new List<TestOrganizationUsers>(0);

      string[] strUsersPerOrg = testOrganizationUsersSetting.Split(';');

      List<TestOrganizationUsers> result = new List<TestOrganizationUsers>();

      foreach (string strUsersForOrg in strUsersPerOrg)
      {
        if (String.IsNullOrEmpty(strUsersForOrg))
          continue;

        string[] strOrgUsers = strUsersForOrg.Split(':');

        int numUsers;
        if (strOrgUsers.Length == 2 &&
            int.TryParse(strOrgUsers[1], out numUsers))
        {
          result.Add(new TestOrganizationUsers(strOrgUsers[0], numUsers));
        }
      }

      return result;
    }

    /// <summary>
    /// Creates default file locations if none were given, then checks that the server config file
    /// exists. It loads that file and derives the working mode, throwing ServerConfCmException when
    /// the file is missing.
    /// </summary>
    private void InitConfigurationFromConfigFiles()
    {
      if (mConfigFiles == null)
        mConfigFiles = new ConfigFiles();

      CheckConfigFile(mConfigFiles.ServerConfigFile);
      mData = ServerConfigDataFile.Load(mConfigFiles.ServerConfigFile);
      mSEIDWorkingMode = GetSEIDWorkingMode(mData.WorkingMode);
    }

    public int GetSecondsToConsiderThreadStuck()
    {
      return mData.SecondsToConsiderThreadStuck;
    }

    public int GetSecondsToConsiderThreadBusy()
    {
      return mData.SecondsToConsiderThreadBusy;
    }

    public int GetDotNetThreadPoolMinThreads()
    {
      return mData.DotNetThreadPoolMinThreads;
    }

    public int GetDotNetThreadPoolMaxThreads()
    {
      return mData.DotNetThreadPoolMaxThreads;
    }

    public int BackupDegreeOfParallelism()
    {
      return mData.BackupDegreeOfParallelism;
    }

    public MoveOrganizationsSettings GetMoveOrganizationsSettings()
    {
      return mData.MoveOrganizationsSettings ?? new MoveOrganizationsSettings();
    }

    public bool IsMoveOrganizationsEnabled()
    {
      return GetMoveOrganizationsSettings().Enabled;
    }

    public string GetPubSubTopic()
    {
      return mData.PubSubTopic;
    }

    public int GetPubSubBatchSize()
    {
      return mData.PubSubBatchSize;
    }

    public string GetGcpKeyFilePath()
    {
      return mData.GcpKeyFilePath;
    }

    public PubSubPublisherSettings GetPubSubPublisherBatchSettings()
    {
      return mData.PubSubPublisherSettings;
    }

    public MeteredBillingSettings GetMeteredBillingSettings()
    {
      return mData.MeteredBillingSettings;
    }

    public EventTopicNamesSettings GetEventTopicNames()
    {
      return mData.EventTopicNames;
    }

    static void CheckConfigFile(string fileName)
    {
      if (!File.Exists(fileName))
        throw new ServerConfCmException("ERROR_SERVERCONFIGNOTFOUND", fileName);
    }

    public string GetTmpPath()
    {
      return mData.TmpPath;
    }

    bool CheckLanguageConfiguration()
    {
      // Null or empty language text counts as unconfigured.
      if (mData.Language == null) return false;
      if (mData.Language == string.Empty) return false;

      return true;
    }

    /// <summary>
    /// Any non-empty working mode other than LDAP passes, while LDAP also needs a non-empty
    /// SecurityConfig. The comparison is against the exact enum name and is case-sensitive, unlike
    /// GetSEIDWorkingMode.
    /// </summary>
    bool CheckUsersConfiguration()
    {
      if (mData.WorkingMode == null) return false;
      if (mData.WorkingMode == string.Empty) return false;

      if (mData.WorkingMode != SEIDWorkingMode.LDAPWorkingMode.ToString()) return true;

      if (mData.SecurityConfig == null) return false;
      if (mData.SecurityConfig == string.Empty) return false;

      return true;
    }

    static bool TryGetTimeSpanFromSetting(
      string setting,
      out TimeSpan result)
    {
      // Zeroing result first keeps the out value defined on every path. Null or empty text
      // short-circuits before TimeSpan.TryParse, which accepts text such as "1.02:00:00" for one
      // day and two hours.
      result = TimeSpan.Zero;

      return !String.IsNullOrEmpty(setting) &&
        TimeSpan.TryParse(setting, out result);
    }

    /// <summary>
    /// A setting of 30 gives 30 seconds, while 0 or -5 give Timeout.InfiniteTimeSpan.
    /// </summary>
    static TimeSpan ToTimeout(int seconds)
    {
      if (seconds > 0)
        return TimeSpan.FromSeconds(seconds);

      return Timeout.InfiniteTimeSpan;
    }

    static PlasticPipe.BuildPlasticServer GetBuildPlasticServer()
    {
      return Codice.CM.Server.ServiceLocator.GetBuildPlasticServer();
    }

    public bool IsPurgeEnabled()
    {
      return mData.PurgeEnabled;
    }

    public bool IsSmartLocksEnabled()
    {
      return mData.EnableSmartLocks;
    }

    public string GetWebApiImpersonationSecretKey()
    {
      return mData.WebApiImpersonationSecretKey;
    }

    internal string GetUgoLimitInfoUrl()
    {
      return mData.UgoLimitInfoUrl;
    }

    internal int GetPlasticScmComRequestTimeoutSeconds()
    {
      return mData.PlasticScmComRequestTimeoutSeconds;
    }

    public string GetWorkbenchAllowedGitProtocols()
    {
      return mData.WorkbenchAllowedGitProtocols;
    }

    /// <summary>
    /// Unlike Get, this never creates an instance and returns null when none has been initialized.
    /// </summary>
    internal static ServerConfigData GetIfConfigured()
    {
      if (mInstance == null)
        return null;

      return mInstance.mData;
    }

    internal SamlSettings GetSamlSettings()
    {
      return mData.SamlSettings;
    }

    internal AccessTokensSettings GetAccessTokenSettings()
    {
      // Access tokens are only available in Manual, OIDC, LDAP and UP working modes. Any other
      // mode, or a missing configured block, gets AccessTokensSettings.Disabled().
      if (mSEIDWorkingMode != SEIDWorkingMode.ManualWorkingMode &&
          mSEIDWorkingMode != SEIDWorkingMode.OIDCWorkingMode &&
          mSEIDWorkingMode != SEIDWorkingMode.LDAPWorkingMode &&
          mSEIDWorkingMode != SEIDWorkingMode.UPWorkingMode)
        return AccessTokensSettings.Disabled();

      return mData.AccessTokensSettings ?? AccessTokensSettings.Disabled();
    }

    public List<SEID> GetAccessTokenAllowedGroups()
    {
      AccessTokensSettings settings = GetAccessTokenSettings();

      // Disabled settings yield an empty list. AllowedGroups entries are parsed as group SEIDs.
      if (settings == null || !settings.Enabled)
        return new List<SEID>(0);

      return ParseSemicolonSeparatedSeidList(
        settings.AllowedGroups, true);
    }

    public void SetAccessTokenAllowedGroups(List<SEID> allowedGroups)
    {
      // Writes into the object returned by GetAccessTokenSettings. When that object is
      // mData.AccessTokensSettings, the change is visible to later getters. Disabled settings make
      // this do nothing.
      AccessTokensSettings settings = GetAccessTokenSettings();

      if (settings == null || !settings.Enabled)
        return;

      settings.AllowedGroups = BuildSemicolonSeparatedSeidList(allowedGroups);
    }

    public List<SEID> GetAccessTokenAllowedUsers()
    {
      AccessTokensSettings settings = GetAccessTokenSettings();

      if (settings == null || !settings.Enabled)
        return new List<SEID>(0);

      return ParseSemicolonSeparatedSeidList(
        settings.AllowedUsers, false);
    }

    public void SetAccessTokenAllowedUsers(List<SEID> allowedUsers)
    {
      AccessTokensSettings settings = GetAccessTokenSettings();

      if (settings == null || !settings.Enabled)
        return;

      settings.AllowedUsers = BuildSemicolonSeparatedSeidList(allowedUsers);
    }

    /// <summary>
    /// Entries equal to the everybody SEID's data or its short name map to the shared
    /// EVERYBODY_SEID constant. Other entries become new SEIDs flagged as group or user by
    /// bIsGroup. An empty segment, as in "a;;b", still yields a SEID with empty data.
    /// </summary>
    static List<SEID> ParseSemicolonSeparatedSeidList(
      string seidList,
      bool bIsGroup)
    {
      if (String.IsNullOrEmpty(seidList))
        return new List<SEID>(0);

      ReadOnlySpan<char> aSpan = seidList;

      List<SEID> result = new List<SEID>();

      foreach (Range aRange in aSpan.Split(';'))
      {
        string currentValue = aSpan[aRange].ToString();
        if (currentValue.Equals(SEIDConsts.EVERYBODY_SEID.Data) ||
            currentValue.Equals(SEIDConsts.EVERYBODY_SEID_SHORT_NAME))
        {
          result.Add(SEIDConsts.EVERYBODY_SEID);
          continue;
        }

        result.Add(new SEID(
          aSpan[aRange].ToString(), bIsGroup));
      }

      return result;
    }

    /// <summary>
    /// Joins each SEID's Data with ";", matching the format ParseSemicolonSeparatedSeidList reads.
    /// A null or empty list gives an empty string.
    /// </summary>
    static string BuildSemicolonSeparatedSeidList(List<SEID> seidList)
    {
      if (seidList == null || seidList.Count == 0)
        return string.Empty;

      return string.Join(";",
        seidList.Select(s => s.Data)
      );
    }

    /// <summary>
    /// Returns TimeSpan.MinValue when tokens are disabled, and "infinite" in any case maps to
    /// Timeout.InfiniteTimeSpan. Any other text goes through TimeSpan.Parse, which throws on null
    /// or malformed text; "7.00:00:00" gives seven days.
    /// </summary>
    public TimeSpan GetAccessTokenLifespan()
    {
      AccessTokensSettings settings = GetAccessTokenSettings();
      if (!settings.Enabled)
        return TimeSpan.MinValue;

      if (string.Equals(settings.AccessTokenLifespan, "infinite", StringComparison.OrdinalIgnoreCase))
        return Timeout.InfiniteTimeSpan;

      return TimeSpan.Parse(settings.AccessTokenLifespan);
    }

    /// <summary>
    /// NotInitialized means the setting has not been parsed since construction or since the last
    /// Reload.
    /// </summary>
    private enum ForceClientBuildNumber : int
    {
      NotInitialized = 0,
      Yes = 1,
      No = 2,
      MinimumBuildNumber = 3
    }

    short mMinimumAllowedClientBuildNumber = -1;
    /// <summary>
    /// Guards the lazy parse in ForceBuildNumberMatch and the one-time build of
    /// mTestOrganizationUsers.
    /// </summary>
    readonly object mLock = new object();

    /// <summary>
    /// The shared instance. Get, the Initialize overloads and ReleaseForTesting replace or clear
    /// it, and Reload mutates it.
    /// </summary>
    static ServerConf mInstance = null;

    /// <summary>
    /// The allowed origins that GetAllowedCrossOriginDomain returns on Cloud2 servers when no
    /// explicit setting exists.
    /// </summary>
    static readonly string[] DEFAULT_TRUSTED_CLOUD_SITES = new string[]
    {
      "https://vcs-portal.example",
      "https://*.vcs-portal.example",
      "https://*.engine-portal.example",
      "https://*.engine3d.example",
      "https://*.engine3dusercontent.example"
    };
    /// <summary>
    /// One mebibyte, 1024 * 1024, used to turn MB settings into bytes.
    /// </summary>
    const int MB = 1048576;

    ConfigFiles mConfigFiles;

    PortConf mPort;
    PortConf mSslPort;
    PortConf mUdtPort;
    PortConf mSudtPort;

    SEIDWorkingMode mSEIDWorkingMode;

    /// <summary>
    /// The loaded settings. Reload and the initializers replace it, and GetLdapSettings and the
    /// test setters change it in place.
    /// </summary>
    ServerConfigData mData;

    ForceClientBuildNumber mForceClientBuildNumber = ForceClientBuildNumber.NotInitialized;

    FrontendConfig mFrontendConfig;
    TransactionTimeoutConfig mTransactionTimeoutConfig;

    /// <summary>
    /// Built lazily by GetTestOrganizationUsers and kept once built.
    /// </summary>
    List<TestOrganizationUsers> mTestOrganizationUsers;
  }
}
