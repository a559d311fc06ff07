/*
 * Sends alerts to standard output as one tab-separated line each, colored by severity. CreateTopic
 * makes a new topic object on each call, and that object carries the topic name. Every Info,
 * Warning, Error and Critical overload passes its text to WriteWithForegroundColor, which formats
 * the line, sets the console color and then restores it.
 */
using System;

namespace Codice.CM.Server.Alerts
{
    public sealed class ConsoleAlertChannel : IActiveAlertChannel
    {
        /// <summary>
        /// Topics are reachable only through the interface, because both this method and the topic
        /// members are explicit implementations.
        /// </summary>
        IActiveAlertTopic IActiveAlertChannel.CreateTopic(string topicName)
        {
            return new ConsoleActiveAlertTopic(topicName);
        }

        sealed class ConsoleActiveAlertTopic : IActiveAlertTopic
        {
            internal ConsoleActiveAlertTopic(string topicName)
            {
                mTopicName = topicName;
            }

            void IActiveAlertTopic.Info(string message)
            {
                WriteWithForegroundColor("INFO", message, ConsoleColor.Green);
            }

            void IActiveAlertTopic.Info(string message, params object[] args)
            {
                // string.Format throws a FormatException when message refers to more placeholders
                // than args holds; this happens before any color is set.
                WriteWithForegroundColor("INFO", string.Format(message, args), ConsoleColor.Green);
            }

            void IActiveAlertTopic.Warning(string message)
            {
                WriteWithForegroundColor("WARN", message, ConsoleColor.Yellow);
            }

            void IActiveAlertTopic.Warning(string message, params object[] args)
            {
                WriteWithForegroundColor("WARN", string.Format(message, args), ConsoleColor.Yellow);
            }

            void IActiveAlertTopic.Error(string message)
            {
                WriteWithForegroundColor("ERROR", message, ConsoleColor.Red);
            }

            void IActiveAlertTopic.Error(string message, params object[] args)
            {
                WriteWithForegroundColor("ERROR", string.Format(message, args), ConsoleColor.Red);
            }

            void IActiveAlertTopic.Critical(string message)
            {
                WriteWithForegroundColor("CRITICAL", message, ConsoleColor.Magenta);
            }

            void IActiveAlertTopic.Critical(string message, params object[] args)
            {
                WriteWithForegroundColor("CRITICAL", string.Format(message, args), ConsoleColor.Magenta);
            }

            void WriteWithForegroundColor(string level, string message, ConsoleColor color)
            {
                // The fields are level, topic name, the current UTC time as yyyy-MM-dd
                // HH:mm:ss.fff, and the message, separated by tabs.
                var text = string.Format("{0}\t{1}\t{2:yyyy-MM-dd HH:mm:ss.fff}\t{3}", level, mTopicName, DateTime.UtcNow, message);

                // Console color is process-wide state, so the finally block resets it even if
                // WriteLine throws; otherwise later console output would keep the alert color.
                Console.ForegroundColor = color;
                try
                {
                    Console.WriteLine(text);
                }
                finally
                {
                    Console.ResetColor();
                }
            }

            readonly string mTopicName;
        }
    }
}
