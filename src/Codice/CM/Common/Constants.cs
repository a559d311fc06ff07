using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// Transaction ids with a fixed meaning: the implicit transaction each call runs
    /// in when it opened none, and the mark of a call that runs outside any.
    /// </summary>
    public static class Constants
    {
        public static readonly Guid IMPLICIT_TRANSACTION = Guid.Empty;
        public static readonly Guid NO_TRANSACTION =
            new Guid("00000000-0000-0000-0000-000000000001");
    }
}
