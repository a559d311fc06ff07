/*
 * Identifies a user or a security group by a data string and a group flag, with an optional
 * password. Equals and GetHashCode use only data and flag, so SEIDs differing only in password
 * match as keys; EqualsWithPassword adds the password check.
 */
using System;
using System.Security.Cryptography;

namespace PlasticPipe5.Codice.CM.Common
{
	/// <summary>
	/// Security ID (SEID), it can identificate an user in a repository (groupE=false)
	/// or identificate a security group (groupE= true)
	/// </summary>
	[Serializable]
	public class SEID: ICloneable
	{
        public SEID()
        {
        }

        public SEID(string data, bool bIsGroup)
        {
            mData = data;
            mbIsGroup = bIsGroup;
        }

        public SEID(
            string data,
            bool bIsGroup,
            string password)
        {
            mData = data;
            mbIsGroup = bIsGroup;
            mPassword = password;
        }

        public override bool Equals(object obj)
        {
            // A null obj also fails this test and yields false.
            if (!(obj is SEID))
                return false;

            SEID seid = (SEID)obj;
            return seid.mData == this.mData &&
                   seid.mbIsGroup == this.mbIsGroup;
        }

        public bool EqualsWithPassword(object obj)
        {
            // Runs the shared check first, so the cast below happens only for a SEID.
            if (!Equals(obj))
                return false;

            SEID seid = (SEID)obj;
            return seid.mPassword == this.mPassword;
        }

        public override int GetHashCode()
        {
            if (!mbCalculatedHashCode)
            {
                // Joins data and flag as text, e.g. data "dev" with false gives "dev?False". The
                // cached value holds because data and flag are set only in constructors.
                mHashCode = (mData + "?" + mbIsGroup).
                    GetHashCode();
                mbCalculatedHashCode = true;
            }

            return mHashCode;
        }

        public bool IsGroup
        {
            get { return mbIsGroup; }
        }

        public string Data
        {
            get { return mData; }
        }

        public string Password
        {
            get { return mPassword; }
        }

        public object Clone()
        {
            return new SEID(mData, mbIsGroup, mPassword);
        }

        string mData;
        bool mbIsGroup;

        /// <summary>
        /// Not serialized, so a deserialized copy starts with false and recomputes the hash on
        /// first call.
        /// </summary>
        [NonSerialized]
        bool mbCalculatedHashCode;
        [NonSerialized]
        int mHashCode;
        /// <summary>
        /// Empty by default, so the two-argument constructors differ under EqualsWithPassword from
        /// the three-argument one given a null password.
        /// </summary>
        string mPassword = string.Empty;
    }
}
