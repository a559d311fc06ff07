/*
 * Flags describing what an edition is able to do, combinable bitwise, with each value set to its
 * own single bit.
 */
using System;

namespace Codice.CM.ConfigureHelper
{
    [Flags]
    public enum EnumEditionCapabilities
    {
        /// <summary>
        /// Windows is zero, so it is the empty combination: a bitwise AND test can never show it as
        /// set.
        /// </summary>
        Windows = 0,
        OtherOS = 1,
        Selector = 2,
        UnlimitedUsers = 4,
        Extensions = 8,
        Permissions = 0x10,
        MainBranches = 0x20,
        FirebirdEmbedded = 0x40,
        FirebirdNotEmbedded = 0x80,
        Postgresql = 0x100,
        SqlLite = 0x200,
        SqlServer = 0x400,
        Replication = 0x800,
        MySql = 0x1000,
    }
}
