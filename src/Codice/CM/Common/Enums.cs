using System.ComponentModel;

namespace Codice.CM.Common
{
    /// <summary>
    /// enRootDirectory is 0, so an unset value reads as root directory.
    /// </summary>
    public enum EnumItemType
    {
        /// <summary>
        /// Items below root directory have this ItemType.
        /// </summary>
        enRootDirectory = 0,

        enDirectory,
        enFile,
        enSymLink
    };

    /// <summary>
    /// Revision type.
    /// </summary>
    public enum EnumRevisionType
    {
        /// <summary>
        /// Values are explicit; they differ from EnumItemType, where directory is 1.
        /// </summary>
        enDirectory = 0,
        enTextFile = 1,
        enBinaryFile = 2,
        enSymLink = 3,
        enXLink = 4,
        /// <summary>
        /// A node that stands for no revision of its own (absent on one side).
        /// </summary>
        enNone = 255
    };

    /// <summary>
    /// License type.
    /// </summary>
    public enum EnumLicenseType
    {
        /// <summary>
        /// No restrictions.
        /// </summary>
        [Description("Unlimited")]
        eltUnlimited = 0,
        /// <summary>
        /// License expires after N days.
        /// </summary>
        [Description("Limited by days")]
        eltLimitedDays,
        /// <summary>
        /// License expires on a specific date..
        /// </summary>
        [Description("Limited by date")]
        eltLimitedDate
    };
}
