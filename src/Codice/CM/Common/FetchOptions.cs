using System;


namespace Codice.CM.Common
{
    /// <summary>
    /// If a file is going to be downloaded it is better to specify
    /// <see cref="Hydrate"/> as <see cref="FetchOptions"/>
    /// </summary>
    [Flags]
    [CompatibilityGuidAttribute("2d41249d-1c68-46df-ac06-59aa79ab0495")]
    public enum FetchOptions : byte
    {
        /// <summary>
        /// Backed by a byte, so eight flags fit at most; bits 4 to 7 are free.
        /// </summary>
        None = 0,
        FetchAcls = 1 << 0,
        NoData = 1 << 1,
        Hydrate = 1 << 2,
        AutoCompleteTransaction = 1 << 3
    }
}
