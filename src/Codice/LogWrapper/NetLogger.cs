/*
 * Forwards every ILog call to a wrapped log4net logger, and sets up the log4net repository of the
 * running program from an XML configuration file. The repository is resolved again on each access
 * from the same assembly, so LogManager and the Configure methods work on one repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using log4net;
using log4net.Config;
using log4net.Repository;

namespace Codice.LogWrapper
{
    /// <summary>
    /// The ILog facade over a log4net logger, and the configuration of the log4net repository
    /// from a log configuration file such as loader.log.conf.
    /// </summary>
    public class NetLogger : ILog
    {
        internal NetLogger(log4net.ILog log)
        {
            mLog = log;
        }

        internal static ILoggerRepository Repository
        {
            // When there is no entry assembly, the repository of this assembly is used instead.
            get { return log4net.LogManager.GetRepository(Assembly.GetEntryAssembly() ?? typeof(NetLogger).Assembly); }
        }

        public static void Configure(string path)
        {
            // Reads the file once; later edits to it are not picked up.
            XmlConfigurator.Configure(Repository, new FileInfo(path));
        }

        public static void ConfigureAndWatch(string path)
        {
            // log4net watches the file and reconfigures the repository whenever it changes.
            XmlConfigurator.ConfigureAndWatch(Repository, new FileInfo(path));
        }

        public static void ConfigureAndWatchWithCustomProperties(
            string path,
            Dictionary<string, string> customLogProperties)
        {
            // Global properties are set before configuring, so a configuration that refers to
            // them, such as in a file name pattern, sees their values; an existing key is
            // overwritten.
            foreach (KeyValuePair<string, string> property in customLogProperties)
                GlobalContext.Properties[property.Key] = property.Value;

            ConfigureAndWatch(path);
        }

        public void Debug(object message) { mLog.Debug(message); }
        public void Debug(object message, Exception exception) { mLog.Debug(message, exception); }
        public void DebugFormat(string format, params object[] args) { mLog.DebugFormat(format, args); }

        public void Info(object message) { mLog.Info(message); }
        public void Info(object message, Exception exception) { mLog.Info(message, exception); }
        public void InfoFormat(string format, params object[] args) { mLog.InfoFormat(format, args); }

        public void Warn(object message) { mLog.Warn(message); }
        public void Warn(object message, Exception exception) { mLog.Warn(message, exception); }
        public void WarnFormat(string format, params object[] args) { mLog.WarnFormat(format, args); }

        public void Error(object message) { mLog.Error(message); }
        public void Error(object message, Exception exception) { mLog.Error(message, exception); }
        public void ErrorFormat(string format, params object[] args) { mLog.ErrorFormat(format, args); }

        public void Fatal(object message) { mLog.Fatal(message); }
        public void Fatal(object message, Exception exception) { mLog.Fatal(message, exception); }
        public void FatalFormat(string format, params object[] args) { mLog.FatalFormat(format, args); }

        /// <summary>
        /// These report the level of the wrapped logger, so callers can skip building messages that
        /// would be dropped.
        /// </summary>
        public bool IsDebugEnabled() { return mLog.IsDebugEnabled; }
        public bool IsInfoEnabled() { return mLog.IsInfoEnabled; }
        public bool IsWarnEnabled() { return mLog.IsWarnEnabled; }

        readonly log4net.ILog mLog;
    }
}
