/*
 * Describes the server configuration as public fields that XmlSerializer maps to XML, and
 * ServerConfigDataFile reads and writes it. Load returns a default-constructed ServerConfigData
 * when the file is missing or empty; otherwise it deserializes the file and turns any failure into
 * a logged ServerConfCmException. Save writes an indented document. A field's initializer supplies
 * the value when its element is absent, while [DefaultValue] only makes XmlSerializer omit the
 * element on save when the value equals it, so the two must agree for a value to round-trip.
 * Nested settings objects without an initializer stay null when their element is missing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

using Codice.CM.Server;
using Codice.Utils;

namespace Codice.CM.Server
{
	[Serializable]
	public class ServerConfigData
	{
		/// <summary>
		/// XmlSerializer needs this public parameterless constructor; the field initializers run
		/// first, then the values read from the file overwrite them.
		/// </summary>
		public ServerConfigData()
		{
		}

		/// <summary>
		/// With no [DefaultValue], both audit fields are always written on save, even when
		/// unchanged.
		/// </summary>
		public int AuditLogLevel = 1;
		public string AuditLogFile = "audit.log";

		/// <summary>
		/// DefaultValue(0) matches the implicit int default, so a zero value is omitted on save and
		/// an absent element reloads as zero.
		/// </summary>
		[DefaultValue(0)]
		public int AuditLogMaxSizeInMB;

		[DefaultValue(0)]
		public int AuditLogMaxFiles;

		public bool CreateDefaultRep = true;

		public string Language;

		public string WorkingMode;
		public string WorkingModeSettings;
		public string SecurityConfig;
		[DefaultValue(null)]
		public string CloudSecondarySecurityConfig;

		public string ServerName;

		public bool StartWebAdminTool = true;
		public int WebAdminToolPort = 7178;
		public int WebAdminToolSslPort = 7179;
		/// <summary>
		/// The initializer and the attribute must stay equal: if the initializer became 0 while the
		/// attribute stayed -1, a configured -1 would be omitted on save and reload as 0.
		/// </summary>
		[DefaultValue(-1)]
		public int WebAdminToolMaxRequestBufferSizeInBytes = -1;
		[DefaultValue(-1)]
		public int WebAdminToolMaxResponseBufferSizeInBytes = -1;

		[DefaultValue(null)]
		public string AllowedCrossOriginDomain;
		[DefaultValue(false)]
		public bool EnableCloudDevOps;
		[DefaultValue(null)]
		public string CloudDevOpsAllowedInternalNetworks;
		[DefaultValue(null)]
		public string HalbotAllowedOrganizations;

		/// <summary>
		/// Stays null when the element is absent, so callers must check it before calling
		/// BuildWebAdminBaseUri.
		/// </summary>
		[DefaultValue(null)]
		public ServerPublicAccessInfo ServerPublicAccessInfo;

		[DefaultValue(0)]
		public int LimitToLoadPusherGuidTableInFull;

		public bool DatabaseUpgradeDisabled;

		public bool IsEnterpriseSetup;

		public string DisableCaches;

		public string ForceBuildNumberMatch;

		/// <summary>
		/// Each TriggerVariable entry serializes its name and value as XML attributes; the array is
		/// null when no element is present.
		/// </summary>
		public TriggerVariable[] TriggerVariables;

		public string TransactionTimeout;

		/// <summary>
		/// Any code that reads or writes this field gets an Obsolete compiler warning pointing to
		/// the BufferPool settings.
		/// </summary>
		[DefaultValue(0)]
		[Obsolete("Deprecated. Configure the buffers using the BufferPool settings")]
		public int BufferPoolSize;

		[DefaultValue(null)]
		[Obsolete("Deprecated. Configure the buffers using the BufferPool settings")]
		public string BufferPoolSizes;

		[DefaultValue(true)]
		public bool EnableDevOps = true;
		/// <summary>
		/// Same default number as WebAdminToolPort, but with no [DefaultValue] it is always
		/// written.
		/// </summary>
		public int WebSocketServerPort = 7178;

		/// <summary>
		/// Both defaults are semicolon-separated size=value pairs over the same ten sizes in the
		/// same order, from 32KB to 16MB, which matches DEFAULT_BUFFERPOOL_MIN/MAX_BUFFER_SIZE.
		/// </summary>
		public const string DEFAULT_BUFFERPOOL_NUM_BUFFERS_BEFORE_WAIT =
			"32KB=40;64KB=40;128KB=20;256KB=20;512KB=10;1MB=10;2MB=10;4MB=20;8MB=20;16MB=10";
		public const string DEFAULT_BUFFERPOOL_WAIT_TIME =
			"32KB=10;64KB=10;128KB=25;256KB=25;512KB=25;1MB=50;2MB=50;4MB=100;8MB=150;16MB=200";

		/// <summary>
		/// 32 * KB is 32768 bytes and 16 * MB is 16777216 bytes; as public consts these values are
		/// compiled into callers, while KB and MB stay private.
		/// </summary>
		public const int DEFAULT_BUFFERPOOL_MIN_BUFFER_SIZE = 32 * KB;
		public const int DEFAULT_BUFFERPOOL_MAX_BUFFER_SIZE = 16 * MB;

		public string DisableReloadUsers;

		[DefaultValue(null)]
		public string ReloadUsersRefreshTimeSpan;

		[DefaultValue(true)]
		public bool EnableMultiFileMerge = true;

		/// <summary>
		/// Units differ: the minimum is in KB and the maximum in MB, whereas the
		/// DEFAULT_BUFFERPOOL_* constants are in bytes.
		/// </summary>
		[DefaultValue(0)]
		public int BufferPool_MinBufferSizeInKB;
		[DefaultValue(0)]
		public int BufferPool_MaxBufferSizeInMB;

		[DefaultValue(20)]
		public int CloudDevOpsRepositoryOperationsThrottle = 20;
		[DefaultValue(20)]
		public int CloudDevOpsPlugOperationsThrottle = 20;
		/// <summary>
		/// 10 * MB is 10485760 bytes; the attribute uses the same expression, so the element is
		/// omitted at that value.
		/// </summary>
		[DefaultValue(10 * MB)]
		public int CloudDevOpsPlugMaxResponseSizeInBytes = 10 * MB;

		[DefaultValue(null)]
		public string BufferPool_NumBuffersBeforeWait;
		[DefaultValue(null)]
		public string BufferPool_WaitTime;

		/// <summary>
		/// The URL default appears as the same literal in the initializer and the attribute; change
		/// both together.
		/// </summary>
		[DefaultValue("https://services.unity.com")]
		public string UnityServicesBaseUrl = "https://services.unity.com";

		[DefaultValue(10)]
		public int MaxConcurrentJobs = 10;

		[DefaultValue(60)]
		public int SecondsToConsiderThreadStuck = 60;

		[DefaultValue(30)]
		public int SecondsToConsiderThreadBusy = 30;

		public string EnableDiscoveryService;

		public string BackendMaxMemory;

		public string FrontendSpawnTimeout;
		public string FrontendSpawnAttempts;
		public string FrontendCheckInterval;
		public string FrontendMaxBackends;

		/// <summary>
		/// This is a string, not a bool, so only the exact text "false" counts as the default;
		/// "False" differs and is written back on save.
		/// </summary>
		[DefaultValue("false")]
		public string AbortRequestIfSocketCloses = "false";

		public int ReplicaDataTransferThreads = 1;

		/// <summary>
		/// The attribute's 60000 equals the initializer's 60 * 1000; both must change together.
		/// </summary>
		[DefaultValue(60000)]
		public int BackupFinishTimeoutForWriteOperationsMillis = 60 * 1000;

		[DefaultValue(null)]
		public string AlternativeCloudServer;

		/// <summary>
		/// The initializer uses CLOUD_CONFIG_DEFAULT_DIR while the attribute repeats its literal,
		/// so changing the constant alone would make them disagree.
		/// </summary>
		[DefaultValue("cloudconfig")]
		public string CloudConfigPath = CLOUD_CONFIG_DEFAULT_DIR;

		[DefaultValue(7)]
		public int MaxDaysToKeepMlBindingsFiles = 7;

		[DefaultValue(50)]
		public int MlBindingsFilesMaxSizeInMb = 50;

		[DefaultValue(120)]
		public int TriggerProcessTimeoutSeconds = 120;

		[DefaultValue(-1)]
		public int DotNetThreadPoolMinThreads = -1;

		[DefaultValue(-1)]
		public int DotNetThreadPoolMaxThreads = -1;

		[DefaultValue(-1)]
		public int BackupDegreeOfParallelism = -1;

		[DefaultValue(30)]
		public int CloudActivityRetentionDays = 30;

		[DefaultValue(500)]
		public int PubSubBatchSize = 500;

		[DefaultValue(3000)]
		public int SocketConnectTimeoutMillisec = 3000;

		[DefaultValue(true)]
		public bool CheckSslCertificateRevocationList = true;

		[DefaultValue(true)]
		public bool PurgeEnabled = true;

		[DefaultValue(null)]
		public string WebApiImpersonationSecretKey;

		[DefaultValue(true)]
		public bool EnableSmartLocks = true;

		[DefaultValue(null)]
		public string CustomClientMessage;

		public bool FIPSCompliant;

		/// <summary>
		/// There is no initializer, so an absent element leaves the enum's zero value; this matches
		/// the attribute only if None is zero. The same holds for ServerType below.
		/// </summary>
		[DefaultValue(HashAlgorithmType.None)]
		public HashAlgorithmType DefaultHashingAlgorithm;

		public bool SecuredPaths;

		[DefaultValue(null)]
		public string EventTrackingSendingIntervalTimeSpan;

		[DefaultValue("https://dashboard.unity3d.com/devops/organizations/default/about")]
		public string UgoLimitInfoUrl = "https://dashboard.unity3d.com/devops/organizations/default/about";

		[DefaultValue(30)]
		public int PlasticScmComRequestTimeoutSeconds = 30;

		[DefaultValue(null)]
		public string GitTmpPath;

		[DefaultValue("git:http:https")]
		public string WorkbenchAllowedGitProtocols = "git:http:https";

		[DefaultValue(null)]
		public string WorkbenchAllowedInternalGitNetworks;

		[DefaultValue(8)]
		public int GitWorkspaceLfsUploadThrottle = 8;

		/// <summary>
		/// 33554432 bytes equals 32 * MB, written as a literal instead of through MB.
		/// </summary>
		[DefaultValue(33554432)]
		public int GitWorkspaceLfsMaxBatchResponseSizeInBytes = 33554432;

		[DefaultValue(100)]
		public int GitWorkspaceLfsRequestTimeoutSeconds = 100;

		[DefaultValue(120)]
		public int GitWorkspaceLfsUploadSegmentTimeoutSeconds = 120;

		[DefaultValue(300)]
		public int GitWorkspaceLfsDownloadSegmentTimeoutSeconds = 300;

		[DefaultValue(null)]
		public string LdapTokenPrivateKey;

		[DefaultValue(null)]
		public string TokenPrivateKey;

		[DefaultValue(null)]
		public string SecondaryTokenPrivateKey;

		[DefaultValue(null)]
		public string RevokedTokenPrivateKeys;

		[DefaultValue(null)]
		public string LdapTokenExpirationTimeSpan;

		[DefaultValue(null)]
		public string TokenExpirationTimeSpan;

		[DefaultValue(null)]
		public UnityTokenSettings UnityTokenSettings;

		[DefaultValue(null)]
		public OidcSettings OidcSettings;

		[DefaultValue(null)]
		public AccessTokensSettings AccessTokensSettings;

		[DefaultValue(null)]
		public string TmpPath;

		[DefaultValue(false)]
		public bool IsMultiInstanceServer;

		[DefaultValue(false)]
		public bool IsCollabMigrationServer;

		/// <summary>
		/// Empty string in both the initializer and the attribute: an empty value is omitted on
		/// save and reloads as "", not null.
		/// </summary>
		[DefaultValue("")]
		public string CollabImportMappingsDir = "";

		[DefaultValue(null)]
		public string NodeName;

		[DefaultValue(null)]
		public string ApmApiKey;

		[DefaultValue(null)]
		public string ApmServerName;

		/// <summary>
		/// With no attribute or initializer, zero is always written for both worker thread fields.
		/// </summary>
		public int MinWorkerThreads;

		public int MaxWorkerThreads;

		[DefaultValue(null)]
		public string MinJobsTimeToLiveTimeSpan;

		/// <summary>
		/// Obsolete like BufferPoolSize, but the neighbouring TreeBufferSizeInMB and
		/// BlobBufferPoolCount are not marked obsolete.
		/// </summary>
		[Obsolete("Deprecated. Configure the buffers using the BufferPool settings")]
		[DefaultValue(0)]
		public int TreeBufferPoolCount;

		[DefaultValue(0)]
		public int TreeBufferSizeInMB;

		[DefaultValue(0)]
		public int BlobBufferPoolCount;

		[DefaultValue(false)]
		public bool PlasticProtoEnableLz4;

		[DefaultValue(ServerType.Local)]
		public ServerType ServerType;

		[DefaultValue(null)]
		public string CloudServerDefaultAlias;

		[DefaultValue(0)]
		public int LdapTimeoutSeconds;

		[DefaultValue(null)]
		public LdapSettings LdapSettings;

		[DefaultValue(null)]
		public AuthenticationProtectionSettings AuthenticationProtectionSettings;

		[DefaultValue(null)]
		public SamlSettings SamlSettings;

		[DefaultValue(false)]
		public bool EnableDatadogApm;

		[DefaultValue(null)]
		public string TestOrganizationUsers;

		[DefaultValue(false)]
		public bool EnableDailyBackups;

		[DefaultValue(null)]
		public string OrganizationsConfigFilePath;

		[DefaultValue(false)]
		public bool LeaveConnectionsOpen;

		[DefaultValue(false)]
		public bool EnableRegularTriggersInCloudServer;

		[DefaultValue(null)]
		public string WebTriggerAllowedInternalNetworksInCloudServer;

		[DefaultValue(null)]
		public string WebUiConfigDir;

		[DefaultValue(false)]
		public bool WebUiEncryptionEnabled;

		[DefaultValue(false)]
		public bool EnableHoundDogThread;

		[DefaultValue(false)]
		public bool CloudDrivesEnabled;

		[DefaultValue(false)]
		public bool WorkspacesEnabled;

		[DefaultValue(false)]
		public bool WorkbenchesEnabled;

		[DefaultValue(null)]
		public MoveOrganizationsSettings MoveOrganizationsSettings;

		[DefaultValue(null)]
		public string CloudUsageUpdateFrequencyTimeSpan;

		[DefaultValue(false)]
		public bool StorageApiEnabled;

		[DefaultValue(null)]
		public string StorageApiUploadSignedUrlExpirationTimeSpan;

		[DefaultValue(null)]
		public string FileToUploadDataCleanupFrequencyTimeSpan;

		[DefaultValue(null)]
		public string FileToUploadDataCleanupRetentionTimeSpan;

		[DefaultValue(null)]
		public string StorageApiDownloadSignedUrlExpirationTimeSpan;

		[DefaultValue(null)]
		public string StorageApiContentUrlHost;

		[DefaultValue(null)]
		public string StorageApiContentUrlScheme;

		[DefaultValue(null)]
		public string PubSubTopic;

		[DefaultValue(null)]
		public string GcpKeyFilePath;

		[DefaultValue(false)]
		public bool MergeRequestEnabled;

		[DefaultValue(null)]
		public PubSubPublisherSettings PubSubPublisherSettings;

		[DefaultValue(null)]
		public MeteredBillingSettings MeteredBillingSettings;

		[DefaultValue(null)]
		public EventTopicNamesSettings EventTopicNames;

		/// <summary>
		/// Unlike its neighbours, this has no [DefaultValue(null)], but XmlSerializer skips null
		/// references by default, so it is still omitted while null and stays null when absent.
		/// </summary>
		public ConnectionCollectorSettings ConnectionCollectorSettings;

		[DefaultValue(null)]
		public VcsAccessSettings VcsAccessSettings;

		[DefaultValue(null)]
		public JobsSettings JobsSettings;

		/// <summary>
		/// These must be const because attribute arguments such as DefaultValue(10 * MB) accept
		/// only compile-time constants.
		/// </summary>
		const int KB = 1024;
		const int MB = 1048576;
		const string CLOUD_CONFIG_DEFAULT_DIR = "cloudconfig";
	}

	[Serializable]
	public class ServerPublicAccessInfo
	{
		[DefaultValue("")]
		public string ServerName = string.Empty;
		[DefaultValue("")]
		public string DomainName = string.Empty;
		[DefaultValue(-1)]
		public int WebAdminPort = -1;
		[DefaultValue(false)]
		public bool IsWebAdminHttps = false;

		/// <summary>
		/// Scheme comes from IsWebAdminHttps, host from DomainName and port from WebAdminPort;
		/// ServerName is not used. With the default port of -1, UriBuilder uses the scheme's
		/// default port, so the URI shows no explicit port.
		/// </summary>
		public Uri BuildWebAdminBaseUri()
		{
			UriBuilder result = new UriBuilder();

			result.Scheme = IsWebAdminHttps ? "https" : "http";
			result.Host = DomainName;
			result.Port = WebAdminPort;

			return result.Uri;
		}
	}

	[Serializable]
	public class MoveOrganizationsSettings
	{
		[DefaultValue(false)]
		public bool Enabled;
		[DefaultValue(-1)]
		public int MoveInMetadataDegreeOfParallelism = -1;
		[DefaultValue(-1)]
		public int MoveInDataDegreeOfParallelism = -1;
		[DefaultValue(-1)]
		public int MoveOutMetadataDegreeOfParalellism = -1;
	}

	[Serializable]
	public class TriggerVariable
	{
		/// <summary>
		/// The lowercase field names become the XML attribute names exactly as written.
		/// </summary>
		[XmlAttribute]
		public string name;
		[XmlAttribute]
		public string value;
	}

	[Serializable]
	public class LdapSettings
	{
        public int TimeoutSeconds;
        public string MemberNameFilterOverride;
        public string GroupFilterOverride;
        /// <summary>
        /// None of these fields has [DefaultValue], so all of them, including "samAccountName",
        /// zero and false, are always written.
        /// </summary>
        public string UserDisplayNameAttribute = "samAccountName";
        public bool UseStartTLS;
    }

	[Serializable]
	public class AuthenticationProtectionSettings
	{
		[DefaultValue(-1)]
		public int MaxFailedAttemptsPerTimeWindow = -1;
		/// <summary>
		/// "00:01:00" is one minute in hh:mm:ss TimeSpan form; BackoffMilliseconds holds six
		/// semicolon-separated values.
		/// </summary>
		[DefaultValue("00:01:00")]
		public string TimeWindowLengthTimeSpan = "00:01:00";
		[DefaultValue("100;300;900;1800;3600;7200")]
		public string BackoffMilliseconds = "100;300;900;1800;3600;7200";
    }
	
	[Serializable]
	public class ConnectionCollectorSettings
	{
        /// <summary>
        /// The attribute and the initializer order the factors differently but are equal: 60000,
        /// 20000, 15000 and 5000 ms.
        /// </summary>
        [DefaultValue(60 * 1000)]
        public int ConnectionWaitingInBeginReceiveTimeoutMsec = 1000 * 60;
        [DefaultValue(20 * 1000)]
        public int ConnectionProcessingSslAuthTimeoutMsec = 1000 * 20;
        [DefaultValue(15 * 1000)]
        public int ConnectionUnusedTimeoutMsec = 1000 * 15;
        [DefaultValue(5 * 1000)]
		public int ConnectionCollectorFrequencyMsec = 1000 * 5;
		/// <summary>
		/// "04:00:00" is four hours in hh:mm:ss form.
		/// </summary>
		[DefaultValue("04:00:00")]
		public string ConnectionAbandonedTimeoutTimeSpan = "04:00:00";

		/// <summary>
		/// A single instance shared by every reader of Default; its fields are public and writable,
		/// so a change made through it is seen by all of them.
		/// </summary>
		public static readonly ConnectionCollectorSettings Default = new ConnectionCollectorSettings();
	}

	[Serializable]
	public class OidcSettings
	{
		/// <summary>
		/// Every string here defaults to "" rather than null, so an absent element reloads as empty
		/// and an empty value is omitted on save.
		/// </summary>
		[DefaultValue("")]
		public string ServerPublicUrl = "";
		[DefaultValue("")]
        public string ProviderName = "";
        [DefaultValue("")]
        public string ClientId = "";
        [DefaultValue("")]
        public string ClientSecret = "";
        [DefaultValue("")]
        public string AuthorizeUrl = "";
        [DefaultValue("")]
        public string AccessTokenUrl = "";
        [DefaultValue("")]
        public string KeysUrl = "";
        [DefaultValue("")]
        public string Issuer = "";
        [DefaultValue("")]
        public string AdditionalScopes = "";
        [DefaultValue("")]
        public string UserInfoUrl = "";
        [DefaultValue("")]
        public string GroupsField = "";
        [DefaultValue("")]
        public string AcrValues = "";
        [DefaultValue("")]
        public string UserDisplayNameClaim = "";
        [DefaultValue(false)]
        public bool IsSubClaimCaseSensitive;
        /// <summary>
        /// Stays null unless its element is present; its own strings follow the same "" default
        /// rule.
        /// </summary>
        [DefaultValue(null)]
        public LdapSeidFallbackSettings LdapFallbackSettings;

		[Serializable]
		public class LdapSeidFallbackSettings
		{
			[DefaultValue("")]
			public string UserIdAttribute = "";
			[DefaultValue("")]
            public string UserDisplayNameAttribute = "";
            [DefaultValue("")]
            public string GroupIdAttribute = "";
            [DefaultValue("")]
            public string GroupDisplayNameAttribute = "";
            [DefaultValue("")]
            public string EntryByIdFilter = "";
            [DefaultValue("")]
            public string UserByIdFilter = "";
            [DefaultValue("")]
            public string GroupByIdFilter = "";
            [DefaultValue("")]
            public string AllUsersFilter = "";
            [DefaultValue("")]
            public string UsersByPatternFilter = "";
            [DefaultValue("")]
            public string UserByDisplayNameFilter = "";
            [DefaultValue("")]
            public string AllGroupsFilter = "";
            [DefaultValue("")]
            public string GroupsByPatternFilter = "";
            [DefaultValue("")]
            public string GroupByDisplayNameFilter = "";
            [DefaultValue("")]
            public string GroupsByMemberDnFilter = "";
        }
	}

    [Serializable]
    public class SamlSettings
    {
		[DefaultValue(null)]
		public string SignOnUrl;
		[DefaultValue(null)]
		public string IdPMetadata;
		[DefaultValue(null)]
		public string Issuer;
		/// <summary>
		/// With no attribute, 14 is always written on save.
		/// </summary>
		public int AbsoluteSessionValidityInDays = 14;
        [DefaultValue(null)]
        public string GraphApiTenantId;
		[DefaultValue(null)]
		public string GraphApiClientId;
		[DefaultValue(null)]
		public string GraphApiClientSecret;
		[DefaultValue("https://graph.microsoft.com")]
		public string GraphApiBaseUrl = "https://graph.microsoft.com";
		[DefaultValue("https://login.microsoftonline.com")]
		public string GraphApiLoginUrl = "https://login.microsoftonline.com";
    }

	[Serializable]
	public class AccessTokensSettings
	{
		[DefaultValue(false)]
		public bool Enabled;
		/// <summary>
		/// "180.00:00:00" is 180 days in d.hh:mm:ss form.
		/// </summary>
		[DefaultValue("180.00:00:00")]
		public string AccessTokenLifespan = "180.00:00:00";
		[DefaultValue("")]
		public string AllowedUsers = "";
		[DefaultValue("")]
		public string AllowedGroups = "";

		/// <summary>
		/// Enabled is already false by default, so each call returns a new instance equal to a
		/// freshly constructed one.
		/// </summary>
		public static AccessTokensSettings Disabled()
		{
			return new AccessTokensSettings
			{
				Enabled = false
			};
		}
	}

	[Serializable]
	public class PubSubPublisherSettings
	{
		/// <summary>
		/// 10240 is 10 * KB; all five defaults match their attributes.
		/// </summary>
		[DefaultValue(10240)]
		public int BatchMaxLengthBytes = 10240;
		[DefaultValue(10)]
		public int BatchMaxLengthMessages = 10;
		[DefaultValue(100)]
		public int BatchTimeoutMilliseconds = 100;
		[DefaultValue(1)]
		public int ClientCount = 1;
		[DefaultValue(5)]
		public int ShutdownTimeoutSeconds = 5;
	}

	[Serializable]
	public class EventTopicNamesSettings
	{
        [DefaultValue("")]
        public string Repository = "";
	}

	public class ServerConfigDataFile
	{
		/// <summary>
		/// A missing file yields defaults without entering the try. The existence check and the
		/// open are separate steps, so a file removed in between throws inside the try and becomes
		/// a ServerConfCmException.
		/// </summary>
		public static ServerConfigData Load(string filename)
		{
			if (!File.Exists(filename))
				return new ServerConfigData();

			try
			{
				using (FileStream stream = new FileStream(filename,
					FileMode.Open, FileAccess.Read))
				{
					// A zero-length file counts as missing, but a whitespace-only file is not
					// zero-length; it reaches the deserializer, which throws.
					if (stream.Length == 0)
						return new ServerConfigData();

					// XmlSerializer ignores elements that match no field by default, so a
					// misspelled setting keeps its initializer value.
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(ServerConfigData));
					return (ServerConfigData)xmlSerializer.Deserialize(stream);
				}
			}
			catch (Exception ex)
			{
				// Only ex.Message is logged and passed on, together with the file name and the
				// ERROR_SERVERCONFIGHASERRORS key.
				log.FatalFormat(
					"There was a problem in the server's configuration file {0}. Error: {1}",
					filename,
					ex.Message);

				throw new ServerConfCmException(
				    "ERROR_SERVERCONFIGHASERRORS", filename, ex.Message);
			}
		}

		/// <summary>
		/// XmlWriter.Create with a path creates or overwrites the file, and IO errors reach the
		/// caller. Fields equal to their [DefaultValue] and null references are omitted, so the
		/// saved file can list fewer settings than the object holds.
		/// </summary>
		public static void Save(string filename, ServerConfigData data)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;

			using (XmlWriter writer = XmlWriter.Create(filename, settings))
			{
				XmlSerializer xmlSerializer = new XmlSerializer(typeof(ServerConfigData));
				xmlSerializer.Serialize(writer, data);
			}
		}

		/// <summary>
		/// The logger is obtained for ServerConfigData, not ServerConfigDataFile, so Load's
		/// messages appear under that type's logger.
		/// </summary>
		static readonly Codice.LogWrapper.ILog log =
			Codice.LogWrapper.LogManager.GetLogger(typeof(ServerConfigData));
	}
}
