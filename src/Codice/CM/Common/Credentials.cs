/*
 * Serializable pair of a user SEID and its working mode, both kept as passed.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class Credentials
    {
        public SEID User;
        public SEIDWorkingMode Mode;

        public Credentials(SEID user, SEIDWorkingMode mode)
        {
            User = user;
            Mode = mode;
        }
    }
}
