/*
 * Message prefers a default message, which comes from SetDefaultMessage or from deserialization.
 * Without one, Message builds "key: arg1 arg2" from the virtual GetExceptionArguments. To carry
 * the text with the arguments, GetExceptionArgsForSerialization appends the marked message as a
 * last element. The two static helpers split such an array back into arguments and text.
 * GetObjectData and the serialization constructor save and restore the key, the arguments and the
 * default message under fixed field names.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace Codice.CM.Common
{
    /// <summary>
    /// Exception raised by the server and its libraries. It carries a message key
    /// and the arguments of that message; both travel to the client, together with
    /// the text the server made of them (the default message).
    /// </summary>
    [Serializable]
    public class CmException : Exception
    {
        public CmException(string keyMessage)
            : this(null, keyMessage, null)
        {
        }

        public CmException(string keyMessage, params object[] args)
            : this(null, keyMessage, args)
        {
        }

        public CmException(Exception innerException, string keyMessage)
            : this(innerException, keyMessage, null)
        {
        }

        /// <summary>
        /// The key is also given to Exception as its message, but the Message override below never
        /// reads it.
        /// </summary>
        public CmException(Exception innerException, string keyMessage, params object[] args)
            : base(keyMessage, innerException)
        {
            mKeyMessage = keyMessage;
            mExceptionArgs = args;
        }

        public CmException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            mKeyMessage = info.GetString(KEY_MESSAGE_FIELD);
            mExceptionArgs = (object[])info.GetValue(ARGS_FIELD, typeof(object[]));
            mDefaultMessage = info.GetString(DEFAULT_MESSAGE_FIELD);
        }

        public string KeyMessage
        {
            get { return mKeyMessage; }
        }

        /// <summary>
        /// The arguments of the message; subclasses that keep their own state
        /// build them from it.
        /// </summary>
        public virtual object[] GetExceptionArguments()
        {
            return mExceptionArgs;
        }

        /// <summary>
        /// For example, the key "KEY" with the arguments {"a", 3} and no default message gives
        /// "KEY: a 3".
        /// </summary>
        public override string Message
        {
            get
            {
                if (!string.IsNullOrEmpty(mDefaultMessage))
                    return mDefaultMessage;

                return BuildMessage(mKeyMessage, GetExceptionArguments());
            }
        }

        public void SetDefaultMessage(string defaultMessage)
        {
            mDefaultMessage = defaultMessage;
        }

        /// <summary>
        /// The arguments followed by the text of the message, marked so that the
        /// receiver can take it apart again.
        /// </summary>
        public object[] GetExceptionArgsForSerialization()
        {
            // The virtual getter is used so that arguments a subclass builds from its own state
            // are included.
            object[] args = GetExceptionArguments();
            int argsCount = args == null ? 0 : args.Length;

            object[] result = new object[argsCount + 1];

            for (int i = 0; i < argsCount; i++)
                result[i] = args[i] == null ? string.Empty : args[i];

            // For example, the argument {"a"} with Message "X" gives {"a", DEFAULT_MESSAGE_MARK +
            // "X"}.
            result[argsCount] = DEFAULT_MESSAGE_MARK + Message;
            return result;
        }

        public static string GetDefaultMessageFromSerializationArgs(object[] serializationArgs)
        {
            if (!HasDefaultMessage(serializationArgs))
                return null;

            // Removing exactly the mark's length leaves the text that Message had on the sender.
            string last = serializationArgs[serializationArgs.Length - 1].ToString();
            return last.Substring(DEFAULT_MESSAGE_MARK.Length);
        }

        public static object[] GetExceptionArgsFromSerializationArgs(object[] serializationArgs)
        {
            // An array without the mark, including null or empty, is returned as the same
            // instance.
            if (!HasDefaultMessage(serializationArgs))
                return serializationArgs;

            // All elements except the last, which is the marked text, are copied.
            object[] result = new object[serializationArgs.Length - 1];
            Array.Copy(serializationArgs, result, result.Length);
            return result;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(KEY_MESSAGE_FIELD, mKeyMessage);
            info.AddValue(ARGS_FIELD, mExceptionArgs, typeof(object[]));
            info.AddValue(DEFAULT_MESSAGE_FIELD, mDefaultMessage);
        }

        static bool HasDefaultMessage(object[] serializationArgs)
        {
            if (serializationArgs == null || serializationArgs.Length == 0)
                return false;

            object last = serializationArgs[serializationArgs.Length - 1];

            // Only the last element is checked, using its ToString, so an ordinary argument that
            // happens to start with the mark would be taken as the text.
            return last != null && last.ToString().StartsWith(
                DEFAULT_MESSAGE_MARK, StringComparison.Ordinal);
        }

        static string BuildMessage(string keyMessage, object[] args)
        {
            // With no arguments, the message is just the key.
            if (args == null || args.Length == 0)
                return keyMessage;

            StringBuilder result = new StringBuilder(keyMessage);
            result.Append(':');

            foreach (object arg in args)
            {
                result.Append(' ');
                // A null argument appends nothing, which leaves two spaces in a row.
                result.Append(arg);
            }

            return result.ToString();
        }

        readonly string mKeyMessage;
        /// <summary>
        /// These fields are protected so that subclasses can fill the arguments or the text
        /// themselves.
        /// </summary>
        protected object[] mExceptionArgs;
        protected string mDefaultMessage;

        /// <summary>
        /// The mark begins with the control character U+0001 and ends with "default:". Its whole
        /// length is cut off when the text is read back.
        /// </summary>
        const string DEFAULT_MESSAGE_MARK = "\u0001default:";
        const string KEY_MESSAGE_FIELD = "KeyMessage";
        const string ARGS_FIELD = "ExceptionArgs";
        const string DEFAULT_MESSAGE_FIELD = "DefaultMessage";
    }
}
