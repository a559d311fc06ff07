/*
 * Builds the protobuf file descriptor for the metered-billing usage schema once, in the static
 * constructor, from embedded serialized bytes. It then binds that descriptor to
 * MeteredBilling2Message and its parser, so protobuf reflection can map each schema field to a
 * property. Reading Descriptor triggers that constructor first.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;
using System;
using System.Linq;


#region Designer generated code

namespace Codice.CM.Server.Cloud
{
	/// <summary>Holder for reflection information generated from metered-billing-usage-schema.proto</summary>
	public static class MeteredBillingUsageSchemaReflection
	{
		#region Descriptor

		/// <summary>File descriptor for metered-billing-usage-schema.proto</summary>
		public static FileDescriptor Descriptor { get { return descriptor; } }
		/// <summary>
		/// Assigned only by the static constructor, which runs before Descriptor can return it.
		/// </summary>
		private static FileDescriptor descriptor;

		static MeteredBillingUsageSchemaReflection()
		{
			// The Base64 text decodes to the serialized descriptor bytes, kept verbatim.
			byte[] descriptorData = global::System.Convert.FromBase64String(
					string.Concat(
				   "CiJtZXRlcmVkLWJpbGxpbmctdXNhZ2Utc2NoZW1hLnByb3RvEgV0eXBlcyLJ",
				   "AgoFVXNhZ2USCgoCaWQYASABKAkSEwoLc3VibWl0X3RpbWUYAiABKAkSEgoK",
				   "ZXZlbnRfdGltZRgDIAEoCRISCgpzZXJ2aWNlX2lkGAQgASgJEgsKA3NrdRgF",
				   "IAEoCRILCgN1b20YBiABKAkSEAoIcXVhbnRpdHkYByABKAESHAoPb3JnYW5p",
				   "emF0aW9uX2lkGAggASgJSACIAQESFwoKcHJvamVjdF9pZBgJIAEoCUgBiAEB",
				   "EhsKDmVudmlyb25tZW50X2lkGAogASgJSAKIAQESGwoOZW50aXRsZW1lbnRf",
				   "aWQYCyABKAlIA4gBARIRCglzdWJtaXRfbm8YDCABKANCEgoQX29yZ2FuaXph",
				   "dGlvbl9pZEINCgtfcHJvamVjdF9pZEIRCg9fZW52aXJvbm1lbnRfaWRCEQoP",
				   "X2VudGl0bGVtZW50X2lkQglaBy4vdHlwZXNiBnByb3RvMw=="));
			// There are no file dependencies. The first name list gives all twelve message
			// properties in field order, and the second names the four oneof groups, so both lists
			// must match the descriptor's fields exactly.
			descriptor = FileDescriptor.FromGeneratedCode(descriptorData,
					new FileDescriptor[] { },
					new GeneratedClrTypeInfo(null, null, new GeneratedClrTypeInfo[] {
						new GeneratedClrTypeInfo(typeof(MeteredBilling2Message), MeteredBilling2Message.Parser, new[]{ "Id", "SubmitTime", "EventTime", "ServiceId", "Sku", "Uom", "Quantity", "OrganizationId", "ProjectId", "EnvironmentId", "EntitlementId", "SubmitNo" }, new[]{ "OrganizationId", "ProjectId", "EnvironmentId", "EntitlementId" }, null, null, null)
					}));
		}
		#endregion

	}
}

#endregion Designer generated code
