using System;
using System.Runtime.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Raised when the ACL of an object denies a permission: it tells the missing
    /// permissions, the secured object and its repository.
    /// </summary>
    [Serializable]
    public class CmSecurityAclException : CmSecurityException
    {
        public CmSecurityAclException(
            string keyMessage, string permissions, string sotDescription, RepId repId)
            : base(keyMessage, permissions, sotDescription, repId)
        {
            mPermissions = permissions;
            mSOTDescription = sotDescription;
            mRepId = repId;
        }

        public CmSecurityAclException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public string Permissions { get { return mPermissions; } }

        public string SOTDescription { get { return mSOTDescription; } }

        public RepId RepId { get { return mRepId; } }

        readonly string mPermissions;
        readonly string mSOTDescription;
        readonly RepId mRepId;
    }
}
