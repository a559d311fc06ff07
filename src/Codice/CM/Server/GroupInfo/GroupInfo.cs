using System;

using Codice.CM.Common;

namespace Codice.CM.Server.GroupInfo
{
    static class ConvertIntPtr
    {
        internal static long ToInt(nint ptr)
        {
            return Environment.Is64BitProcess ? ptr.ToInt64() : ptr.ToInt32();
        }
    }

    class DomainUser
    {
        public string UserName { get { return mUserName; } }
        public string DomainController { get { return mDomainController; } }

        public DomainUser(string userName)
        {
            // Only the first backslash splits: "A\B\c" gives domain "A" and user "B\c". With no
            // backslash the whole string is the user and DomainController stays null.
            int iIndexOf = userName.IndexOf('\\');
            if (iIndexOf >= 0)
            {
                string domain = userName.Substring(0, iIndexOf);
                mDomainController = Codice.CM.SEIDInfo.NetWorkAPI.GetDomainController(domain);
                mUserName = userName.Substring(iIndexOf + 1);
            }
            else
            {
                mUserName = userName;
                mDomainController = null;
            }
        }

        string mUserName;
        string mDomainController;
    }
}
