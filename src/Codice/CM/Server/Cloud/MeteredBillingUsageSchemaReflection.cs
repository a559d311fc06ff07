/*
 * Builds the protobuf file descriptor behind MeteredBilling2Message once, in the static
 * constructor, and exposes it through Descriptor. The descriptor is parsed from an embedded
 * serialized schema and tied to that CLR type and its parser.
 */
namespace Codice.CM.Server.Cloud
{
    public static class MeteredBillingUsageSchemaReflection
    {
        #region Descriptor
        /// <summary>
        /// Set only by the static constructor, which runs before Descriptor is first read.
        /// </summary>
        private static Google.Protobuf.Reflection.FileDescriptor descriptor;

        public static Google.Protobuf.Reflection.FileDescriptor Descriptor => descriptor;

        static MeteredBillingUsageSchemaReflection()
        {
            // Base64 text of the serialized schema, which must not be altered.
            byte[] descriptorData = System.Convert.FromBase64String(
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
            // No dependency descriptors are passed. The nested type info maps
            // MeteredBilling2Message to its parser, its property names in field order and its four
            // oneof names, so these arrays must match that class's properties.
            descriptor = Google.Protobuf.Reflection.FileDescriptor.FromGeneratedCode(descriptorData,
                new Google.Protobuf.Reflection.FileDescriptor[] { },
                new Google.Protobuf.Reflection.GeneratedClrTypeInfo(null, null, new Google.Protobuf.Reflection.GeneratedClrTypeInfo[] {
                    new(typeof(MeteredBilling2Message), MeteredBilling2Message.Parser, new[]{ "Id", "SubmitTime", "EventTime", "ServiceId", "Sku", "Uom", "Quantity", "OrganizationId", "ProjectId", "EnvironmentId", "EntitlementId", "SubmitNo" }, new[]{ "OrganizationId", "ProjectId", "EnvironmentId", "EntitlementId" }, null, null, null)
                }));
        }
        #endregion
    }
}
