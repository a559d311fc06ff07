/*
 * Declares a logging abstraction with five severity levels. Each level offers a plain message, a
 * message with an exception, and a format string with arguments. Level checks exist only for
 * Debug, Info and Warn, so callers can skip building costly messages at those levels.
 */
using System;

namespace Codice.LogWrapper
{
    public interface ILog
    {
        void Debug(object message);
        void Debug(object message, Exception exception);
        void DebugFormat(string format, params object[] args);

        void Info(object message);
        void Info(object message, Exception exception);
        void InfoFormat(string format, params object[] args);

        void Warn(object message);
        void Warn(object message, Exception exception);
        void WarnFormat(string format, params object[] args);

        void Error(object message);
        void Error(object message, Exception exception);
        void ErrorFormat(string format, params object[] args);

        void Fatal(object message);
        void Fatal(object message, Exception exception);
        void FatalFormat(string format, params object[] args);

        bool IsDebugEnabled();
        bool IsInfoEnabled();
        bool IsWarnEnabled();
    }
}
