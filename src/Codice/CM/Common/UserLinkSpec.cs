/*
 * A serializable RepObjectSpec subtype that adds no members of its own.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class UserLinkSpec : RepObjectSpec
    {
        public UserLinkSpec()
        {
        }
    }
}
