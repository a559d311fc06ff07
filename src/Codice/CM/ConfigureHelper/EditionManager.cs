namespace Codice.CM.ConfigureHelper
{
    /// <summary>
    /// Answers which edition capabilities this build offers. No edition of the product leaves a
    /// capability out, so every capability is offered; what a licence allows (users, features,
    /// expiry) is checked by the licence code, not here.
    /// </summary>
    public class EditionManager
    {
        public static EditionManager Get()
        {
            return mInstance;
        }

        /// <summary>
        /// True when every flag of the capability is offered.
        /// </summary>
        public bool CheckCapability(EnumEditionCapabilities capability)
        {
            return (mCapabilities & capability) == capability;
        }

        EditionManager(EnumEditionCapabilities capabilities)
        {
            mCapabilities = capabilities;
        }

        const EnumEditionCapabilities ALL_CAPABILITIES =
            EnumEditionCapabilities.OtherOS |
            EnumEditionCapabilities.Selector |
            EnumEditionCapabilities.UnlimitedUsers |
            EnumEditionCapabilities.Extensions |
            EnumEditionCapabilities.Permissions |
            EnumEditionCapabilities.MainBranches |
            EnumEditionCapabilities.FirebirdEmbedded |
            EnumEditionCapabilities.FirebirdNotEmbedded |
            EnumEditionCapabilities.Postgresql |
            EnumEditionCapabilities.SqlLite |
            EnumEditionCapabilities.SqlServer |
            EnumEditionCapabilities.Replication |
            EnumEditionCapabilities.MySql;

        static readonly EditionManager mInstance = new EditionManager(ALL_CAPABILITIES);

        readonly EnumEditionCapabilities mCapabilities;
    }
}
