/*
 * Reports exceptions as asynchronous tracking events of the Exception type. ForException and
 * ForString both hand TrackEvent.Async a lambda, so the event is built when that callback is
 * invoked rather than at the call site. The builder flattens the name, message, termination flag,
 * stack trace and, when present, the first inner exception's message and stack trace into one
 * colon-separated property string. Colons inside values are replaced so the separator stays
 * unambiguous. Types holds name constants that callers can pass as exceptionName.
 */
namespace Codice.Client.Common.EventTracking
{
    public static class TrackExceptionEvent
    {
        public static void ForException(
            CodiceApp.EventTracking.Plastic.TrackEvent.Func<
                CodiceApp.EventTracking.EventCloudOrganizationInfo> getCloudOrganization,
            string exceptionName,
            System.Exception ex,
            bool isTerminating)
        {
            // The lambda captures ex, so its Message and StackTrace are read only when the builder
            // runs.
            CodiceApp.EventTracking.Plastic.TrackEvent.Async(
                CodiceApp.EventTracking.Plastic.EventType.Exception,
                getCloudOrganization,
                () => BuildExceptionEvent.FromException(exceptionName, ex, isTerminating));
        }

        public static void ForString(
            CodiceApp.EventTracking.Plastic.TrackEvent.Func<
                CodiceApp.EventTracking.EventCloudOrganizationInfo> getCloudOrganization,
            string exceptionName,
            string exceptionMessage,
            string exceptionStackTrace,
            bool isTerminating)
        {
            CodiceApp.EventTracking.Plastic.TrackEvent.Async(
                CodiceApp.EventTracking.Plastic.EventType.Exception,
                getCloudOrganization,
                () => BuildExceptionEvent.FromString(
                    exceptionName, exceptionMessage, exceptionStackTrace, isTerminating));
        }

        internal static class BuildExceptionEvent
        {
            internal static CodiceApp.EventTracking.Plastic.EventWithExtraInfo FromException(
                string exceptionName,
                System.Exception ex,
                bool isTerminating)
            {
                // Only the first level of inner exception is reported; deeper ones are dropped. A
                // null InnerException yields null inner values, so From omits the inner fields.
                return From(
                    exceptionName,
                    ex.Message,
                    ex.StackTrace,
                    ex.InnerException?.Message,
                    ex.InnerException?.StackTrace,
                    isTerminating);
            }

            internal static CodiceApp.EventTracking.Plastic.EventWithExtraInfo FromString(
                string exceptionName,
                string message,
                string stackTrace,
                bool isTerminating)
            {
                // Passing null inner values means string-based events never carry innermessage or
                // innerstacktrace.
                return From(
                    exceptionName,
                    message,
                    stackTrace,
                    null,
                    null,
                    isTerminating);
            }

            static CodiceApp.EventTracking.Plastic.EventWithExtraInfo From(
                string exceptionName,
                string message,
                string stackTrace,
                string innerMessage,
                string innerStackTrace,
                bool isTerminating)
            {
                // exceptionName is inserted unchanged, while message and stack trace are
                // normalized. For example, message "a:b" with isTerminating false gives
                // "type=X:message=a_b:isterminating=False:stacktrace=..." because bool formats as
                // "False".
                string eventProperties = string.Format(
                    "type={0}" + EVENT_PROPERTY_SEPARATOR +
                    "message={1}" + EVENT_PROPERTY_SEPARATOR +
                    "isterminating={2}" + EVENT_PROPERTY_SEPARATOR + 
                    "stacktrace={3}",
                    exceptionName,                    
                    NormalizePropertyValue(message),
                    isTerminating,
                    NormalizePropertyValue(stackTrace));

                // Only innerMessage is tested, so a null innerStackTrace still produces an empty
                // innerstacktrace field.
                if (innerMessage != null)
                {
                    eventProperties += string.Format(
                        EVENT_PROPERTY_SEPARATOR + "innermessage={0}" + EVENT_PROPERTY_SEPARATOR +
                        "innerstacktrace={1}",
                            NormalizePropertyValue(innerMessage),
                            NormalizePropertyValue(innerStackTrace));
                }

                return new CodiceApp.EventTracking.Plastic.EventWithExtraInfo(
                    CodiceApp.EventTracking.Plastic.EventName.PlasticException,
                    eventProperties);
            }

            /// <summary>
            /// Null becomes an empty string and every ":" becomes "_", so "C:\dir" turns into
            /// "C_\dir".
            /// </summary>
            static string NormalizePropertyValue(string eventValue)
            {
                if (eventValue == null)
                    return string.Empty;

                return eventValue.Replace(EVENT_PROPERTY_SEPARATOR, EVENT_PROPERTY_SEPARATOR_REPLACEMENT);
            }

            /// <summary>
            /// The same separator joins the fields and is stripped from values.
            /// </summary>
            const string EVENT_PROPERTY_SEPARATOR = ":";
            const string EVENT_PROPERTY_SEPARATOR_REPLACEMENT = "_";
        }

        public static class Types
        {
            public const string UnhandledException = "UnhandledException";

            public static class UnityPackage
            {
                public const string LogExceptionMessage = "LogExceptionMessage";
            }
        }
    }
}
