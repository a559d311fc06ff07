/*
 * Holds one metered-billing usage reading and publishes it as JSON. Each property maps to a
 * camelCase JSON key, and ToPubsubMessage packs the whole object into a Pub/Sub message body.
 */
using System;
using System.Runtime.Serialization;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


namespace Codice.CM.Server.Cloud
{
	public class MeteredBilling1Message
	{
		public enum MetricType
		{
			/// <summary>
			/// StringEnumConverter writes these EnumMember strings instead of the member names, so
			/// StorageBytes is sent as "storage-bytes".
			/// </summary>
			[EnumMember( Value = "storage-bytes" )]
			StorageBytes,
			[EnumMember( Value = "egress-bytes" )]
			EgressBytes,
		}


		[JsonProperty("projectId")]
		public string ProjectId { get; init; } = string.Empty;

		[JsonProperty("unityOrgId")]
		public string? UnityOrgId { get; init; }

		[JsonProperty("timestamp")]
		public DateTimeOffset Timestamp { get; init; }

		[JsonProperty("eventId")]
		public string? EventId { get; init; }

		[JsonProperty("metric")]
		[JsonConverter(typeof(StringEnumConverter))]
		public MetricType Metric { get; init; }

		[JsonProperty("absoluteValue")]
		public ulong AbsoluteValue { get; init; }

		[JsonProperty("deltaValue")]
		public long DeltaValue { get; init; }


		/// <summary>
		/// The message carries only Data, which holds the UTF-8 bytes of the Newtonsoft JSON for
		/// this instance; no attributes or ordering key are set.
		/// </summary>
		public PubsubMessage ToPubsubMessage( ) =>
			new PubsubMessage
			{
				Data = ByteString.CopyFromUtf8(
						JsonConvert.SerializeObject(this) ),
			};
	}
}
