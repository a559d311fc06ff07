using System;

namespace Codice.CM.Common
{
	[Serializable]
	public class PlasticMessage
	{
		public PlasticMessage(string key, params string[] args)
		{
			mKey = key;
			mMsgArgs = args;
		}

		public string Message
		{
			get
			{
				string sBase = Localization.GetString(mKey);

				// With null arguments the localized text is returned as is, so braces in it are
				// not read as format placeholders.
				if (mMsgArgs == null)
					return sBase;
				else
					return String.Format(sBase, mMsgArgs);
			}
		}

		public string GetKey()
		{
			return mKey;
		}

		public string[] GetMsgArgs()
		{
			return mMsgArgs;
		}

		string mKey = string.Empty;
		string[] mMsgArgs = null;
	}
}
