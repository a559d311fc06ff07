/*
 * Builds the configuration for publishing usage to Pub/Sub, with up to two billing outputs that
 * each have their own topic. Build checks the key file, parses each topic and creates one shared
 * publisher client. Any missing piece, or a failure while creating the client, returns the
 * inactive config from the parameterless constructor rather than throwing. The private constructor
 * derives IsActive, and the two per-output properties combine it with that output's own config.
 * Batch sizes from Build are clamped to [1, 1000].
 */
using System.IO;
using Google.Cloud.PubSub.V1;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server.Cloud
{
    internal class PubSubConfig
    {
        internal readonly bool IsActive;
        internal readonly MeteredBilling1Config MeteredBilling1;
        internal readonly MeteredBilling2Config MeteredBilling2;
        /// <summary>
        /// Build always stores a value clamped to [1, 1000]. BuildForTesting stores its argument
        /// unchanged, and the inactive config leaves it at 0.
        /// </summary>
        internal readonly int BatchSize;

        /// <summary>
        /// Null on every inactive config, so check IsActive before using it.
        /// </summary>
        internal readonly IPlasticPubSubPublisher Publisher;

        internal static PubSubConfig BuildEmptyForTesting()
        {
            return new PubSubConfig();
        }

        /// <summary>
        /// Skips the key file check, topic parsing and batch size clamping. IsActive is still
        /// derived from the arguments, so a null publisher gives an inactive config.
        /// </summary>
        internal static PubSubConfig BuildForTesting(
            MeteredBilling1Config meteredBilling1Config,
            MeteredBilling2Config meteredBilling2Config,
            int batchSize,
            IPlasticPubSubPublisher publisher)
        {
            return new PubSubConfig(
                meteredBilling1Config, meteredBilling2Config, batchSize, publisher);
        }

        internal static PubSubConfig Build(
            string meteredBilling1TopicName,
            MeteredBillingSettings meteredBilling2Settings,
            string gcpKeyFilePath,
            int batchSize)
        {
            // Without a readable key file, both billing outputs are disabled and the config is
            // inactive.
            if (string.IsNullOrEmpty(gcpKeyFilePath) || !File.Exists(gcpKeyFilePath))
            {
                mLog.InfoFormat(
                    "GCP key file path is not set or the file does not exist, will not publish usage: '{0}'",
                    gcpKeyFilePath);
                return new PubSubConfig();
            }

            MeteredBilling1Config meteredBilling1Config = null;
            // A topic name that is empty or fails to parse disables only that billing output; the
            // other can still be active.
            if (!string.IsNullOrEmpty(meteredBilling1TopicName) &&
                TopicName.TryParse(meteredBilling1TopicName, out TopicName meteredBilling1Topic))
            {
                meteredBilling1Config = new MeteredBilling1Config
                {
                    TopicName = meteredBilling1Topic,
                };
            }

            MeteredBilling2Config meteredBilling2Config = null;
            // When meteredBilling2Settings is null, the ?. makes the first test true, so TryParse
            // never dereferences null settings.
            if (!string.IsNullOrEmpty(meteredBilling2Settings?.IngestionTopic) &&
                TopicName.TryParse(meteredBilling2Settings.IngestionTopic, out TopicName ingestionTopic))
            {
                // Empty settings fall back to defaults. For example, an empty Sku becomes
                // "UTY-DEVOPS", an empty ServiceId becomes "CloudBuild", and missing units become
                // a fresh UnitsOfMeasureSettings.
                meteredBilling2Config = new MeteredBilling2Config()
                {
                    TopicName = ingestionTopic,
                    UnitsOfMeasure = meteredBilling2Settings?.UnitsOfMeasure ?? new UnitsOfMeasureSettings(),
                    Sku = string.IsNullOrEmpty(meteredBilling2Settings.Sku) ? "UTY-DEVOPS" : meteredBilling2Settings.Sku,
                    ServiceId = string.IsNullOrEmpty(meteredBilling2Settings.ServiceId) ? "CloudBuild" : meteredBilling2Settings.ServiceId,
                };
            }

            // With no valid topic at all, no client is built and the config is inactive.
            if (meteredBilling1Config == null && meteredBilling2Config == null)
                return new PubSubConfig();

            try
            {
                // Reading the credentials and creating the client can throw, for example on a
                // malformed key file. The catch below turns that into an inactive config.
                PublisherServiceApiClientBuilder publisherBuilder = new PublisherServiceApiClientBuilder
                {
                    CredentialsPath = gcpKeyFilePath,
                };

                // Only this path clamps the batch size, so a config built for testing can carry
                // any value.
                PubSubConfig config = new PubSubConfig(
                    meteredBilling1Config,
                    meteredBilling2Config,
                    ClampBatchSize(batchSize),
                    new PlasticPubSubPublisher(publisherBuilder.Build()));

                // A disabled output logs an empty topic and empty fields here, because the
                // null-conditional operators yield null.
                mLog.InfoFormat(
                    "Pub/Sub configuration to send usage is active for: metered billing 1.0 topic='{0}'; metered billing 2.0 topic='{1}'; metered billing 2.0 sku='{2}'; metered billing 2.0 storage UoM='{3}'; metered billing 2.0 egress UoM='{4}'; batch size: {5}",
                    config.MeteredBilling1?.TopicName, config.MeteredBilling2?.TopicName, config.MeteredBilling2?.Sku,
                    config.MeteredBilling2?.UnitsOfMeasure?.Storage, config.MeteredBilling2?.UnitsOfMeasure?.Egress, config.BatchSize);

                return config;
            }
            catch (System.Exception ex)
            {
                // Failing to build the client, for example with an invalid key file, yields an
                // inactive config instead of an exception, so usage is simply not published.
                mLog.Error($"Unable to create Pub/Sub publisher for topics '{meteredBilling1Config?.TopicName}' and/or " +
                    $"'{meteredBilling2Config?.TopicName}': {ex.Message}", ex);

                return new PubSubConfig();
            }
        }

        /// <summary>
        /// An in-range value is returned unchanged and logs nothing. Only out-of-range values
        /// produce a warning. For example, -5 becomes 1 and 1001 becomes 1000.
        /// </summary>
        internal static int ClampBatchSize(int batchSize)
        {
            if (batchSize >= MIN_BATCH_SIZE && batchSize <= MAX_BATCH_SIZE)
                return batchSize;

            // Example: 0 becomes 1 and 5000 becomes 1000.
            int iClamped = System.Math.Clamp(batchSize, MIN_BATCH_SIZE, MAX_BATCH_SIZE);

            mLog.WarnFormat(
                "The configured Pub/Sub batch size {0} is out of the accepted range [{1}, {2}]. Using {3} instead.",
                batchSize, MIN_BATCH_SIZE, MAX_BATCH_SIZE, iClamped);

            return iClamped;
        }

        /// <summary>
        /// Inactive config: no topics, no publisher, batch size 0.
        /// </summary>
        public PubSubConfig()
        {
            // BatchSize is not assigned here, so it keeps the default value 0.
            IsActive = false;
            MeteredBilling1 = null;
            MeteredBilling2 = null;
            Publisher = null;
        }

        /// <summary>
        /// Values out of this range are clamped and reported as a warning.
        /// </summary>
        internal const int MIN_BATCH_SIZE = 1;
        internal const int MAX_BATCH_SIZE = 1000;

        static readonly ILog mLog = LogManager.GetLogger("Usage");

        private PubSubConfig(
            MeteredBilling1Config meteredBilling1Config,
            MeteredBilling2Config meteredBilling2Config,
            int batchSize,
            IPlasticPubSubPublisher publisher)
        {
            // Active only with a publisher and at least one topic; the per-output flags below also
            // require that output's own config.
            IsActive = publisher != null && (meteredBilling1Config != null || meteredBilling2Config != null);
            MeteredBilling1 = meteredBilling1Config;
            MeteredBilling2 = meteredBilling2Config;
            BatchSize = batchSize;
            Publisher = publisher;
        }

        /// <summary>
        /// Both operands are readonly and set at construction, so the result never changes for a
        /// given instance.
        /// </summary>
        internal bool IsMeteredBilling1Active
        {
            get { return IsActive && MeteredBilling1 != null; }
        }

        internal bool IsMeteredBilling2Active
        {
            get { return IsActive && MeteredBilling2 != null; }
        }
    }

    /// <summary>
    /// Holds only the parsed topic. Build creates it only when the topic name parses.
    /// </summary>
    internal class MeteredBilling1Config
    {
        internal TopicName TopicName;
    }

    /// <summary>
    /// Created only when the ingestion topic parses. Build fills Sku, ServiceId and UnitsOfMeasure
    /// with non-empty values, using the defaults when needed.
    /// </summary>
    internal class MeteredBilling2Config
    {
        internal TopicName TopicName;
        internal UnitsOfMeasureSettings UnitsOfMeasure;
        internal string Sku;
        internal string ServiceId;
    }
}
