/*
 * Hands out loggers from the log4net repository that NetLogger resolves, and lists the files its
 * file appenders write to.
 */
using System;
using System.Collections.Generic;

using log4net.Appender;

namespace Codice.LogWrapper
{
    /// <summary>
    /// Hands out the loggers of the log4net repository that NetLogger configures.
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(string name)
        {
            // Each call wraps the log4net logger in a new NetLogger; a Type is looked up by its
            // full name.
            return new NetLogger(log4net.LogManager.GetLogger(
                NetLogger.Repository.Name, name));
        }

        public static ILog GetLogger(Type type)
        {
            return GetLogger(type.FullName);
        }

        public static void SetThreadContextProperty(string name, object value)
        {
            log4net.ThreadContext.Properties[name] = value;
        }

        public static List<string> GetLogFileAppenders()
        {
            List<string> result = new List<string>();

            foreach (IAppender appender in NetLogger.Repository.GetAppenders())
            {
                FileAppender fileAppender = appender as FileAppender;

                // Appenders that are not FileAppenders, or that have no file set, are left out.
                if (fileAppender != null && !string.IsNullOrEmpty(fileAppender.File))
                    result.Add(fileAppender.File);
            }

            return result;
        }
    }
}
