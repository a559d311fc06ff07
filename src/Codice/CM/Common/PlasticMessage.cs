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
				// There is no message table for these keys: the key is shown with its
				// arguments after it.
				if (mMsgArgs == null || mMsgArgs.Length == 0)
					return mKey;

				return mKey + ": " + String.Join(", ", mMsgArgs);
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
