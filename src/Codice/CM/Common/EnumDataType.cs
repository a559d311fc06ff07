using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Type of data to manipulate for RevisionData objects.
    /// </summary>
    [Serializable]
    public enum EnumDataType : short
    {
        /// <summary>
        /// Regular data container.
        /// </summary>
        enData = 0,
        /// <summary>
        /// External data container. Some repository storage plugins can store
        /// artifacts externally because of performance purposes.
        /// </summary>
        enExternal = 1,
        /// <summary>
        /// Thumbnail of an artifact that can be previewed automatically.
        /// </summary>
        enThumbnail = 2,
        /// <summary>
        /// External reference of an artifact that will be accessed externally.
        /// </summary>
        enReference = 4,
        /// <summary>
        /// Data for a directory.
        /// </summary>
        enDirectory = 5
    }
}
