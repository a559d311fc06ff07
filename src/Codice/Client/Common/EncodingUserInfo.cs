/*
 * Wraps the platform's EncodingInfo entries so they can be listed, named and turned into Encoding
 * objects. Also supplies a comparer that orders them by display name. EncodingManager sorts this
 * list and builds its encoding values from it.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.LogWrapper;

namespace Codice.Client.Common
{
    public class EncodingUserInfo
    {
        /// <summary>
        /// Skips an entry whose Name equals the EncodingName of UTF-32. An entry that throws while
        /// being checked or wrapped is dropped instead of failing the whole list.
        /// </summary>
        public static List<EncodingUserInfo> GetEncodings()
        {
            List<EncodingUserInfo> list = new List<EncodingUserInfo>();

            EncodingInfo[] encodingInfos = Encoding.GetEncodings();
            foreach (EncodingInfo info in encodingInfos)
            {
                try
                {
                    if (info.Name.Equals(Encoding.UTF32.EncodingName))
                        continue;

                    list.Add(new EncodingUserInfo(info));
                }
                catch
                {
                    //NOTE: The 'hidden' EncodingInfo unavailable on this computer shall be ignored
                }
            }

            return list;
        }

        public EncodingUserInfo(EncodingInfo info)
        {
            mInfo = info;
        }

        public Encoding GetEncoding()
        {
            return mInfo.GetEncoding();
        }

        public string Name
        {
            get { return mInfo.Name; }
        }

        public string DisplayName
        {
            get { return mInfo.DisplayName; }
        }

        public int CodePage
        {
            get { return mInfo.CodePage; }
        }

        /// <summary>
        /// Shows the display name and the code page, as in "Name - 1252".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - {1}", mInfo.DisplayName, mInfo.CodePage);
        }

        EncodingInfo mInfo;
    }

    internal class EncodingNameComparer : IComparer<EncodingUserInfo>
    {
        public int Compare(EncodingUserInfo x, EncodingUserInfo y)
        {
            return StringComparer.CurrentCulture.Compare(x.DisplayName, y.DisplayName);
        }
    }
}
