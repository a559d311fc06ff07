/*
 * Sends server alerts to the watchdog process over a ProcessChannel. The channel creates topic
 * objects that share its channel, version and one JsonSerializerOptions instance. Each Info,
 * Warning, Error or Critical call on a topic formats the message, wraps it in an AlertTopicMessage
 * with severity, topic, version and current UTC time, and serializes it to single-line JSON. It
 * then writes the JSON immediately as one "alerttopicmessage" line. Nothing is buffered or
 * deduplicated.
 */
using System;
using System.Text.Json;

namespace Codice.CM.Server.WatchDog
{
    internal sealed class ActiveAlertChannel : IActiveAlertChannel
    {
        private readonly ProcessChannel mWatchdogChannel;
        private readonly Version mCurrentVersion;
        private readonly JsonSerializerOptions mSerializerOptions;

        public ActiveAlertChannel(ProcessChannel watchdogChannel, Version currentVersion)
        {
            mWatchdogChannel = watchdogChannel;
            mCurrentVersion = currentVersion;

            // Compact output keeps each serialized alert on one channel line. The options instance
            // is built once and handed to every topic, so System.Text.Json reuses its cached
            // metadata.
            mSerializerOptions = new JsonSerializerOptions
            {
                WriteIndented = false,
            };
        }

        /// <summary>
        /// Returns a new topic object on each call, with no caching. Two calls with the same name
        /// give independent objects that write to the same channel.
        /// </summary>
        IActiveAlertTopic IActiveAlertChannel.CreateTopic(string topic)
        {
            return new ImmediateNotificationsTopic(
                mWatchdogChannel,
                topic,
                mCurrentVersion,
                mSerializerOptions);
        }

        private sealed class ImmediateNotificationsTopic : IActiveAlertTopic
        {
            private readonly ProcessChannel mWatchdogChannel;
            private readonly Version mCurrentVersion;
            private readonly string mTopic;
            private readonly JsonSerializerOptions mSerializerOptions;

            internal ImmediateNotificationsTopic(
                ProcessChannel watchdogChannel,
                string topic,
                Version currentVersion,
                JsonSerializerOptions serializerOptions)
            {
                mWatchdogChannel = watchdogChannel;
                mTopic = topic;
                mCurrentVersion = currentVersion;
                mSerializerOptions = serializerOptions;
            }

            void IActiveAlertTopic.Info(string message)
            {
                Send(Severity.Info, message);
            }

            /// <summary>
            /// The params overloads go through string.Format, so literal braces in message must be
            /// doubled; mismatched placeholders throw FormatException before anything is sent.
            /// </summary>
            void IActiveAlertTopic.Info(string message, params object[] args)
            {
                Send(Severity.Info, string.Format(message, args));
            }

            void IActiveAlertTopic.Warning(string message)
            {
                Send(Severity.Warning, message);
            }

            void IActiveAlertTopic.Warning(string message, params object[] args)
            {
                Send(Severity.Warning, string.Format(message, args));
            }

            void IActiveAlertTopic.Error(string message)
            {
                Send(Severity.Error, message);
            }

            void IActiveAlertTopic.Error(string message, params object[] args)
            {
                Send(Severity.Error, string.Format(message, args));
            }

            void IActiveAlertTopic.Critical(string message)
            {
                Send(Severity.Critical, message);
            }

            void IActiveAlertTopic.Critical(string message, params object[] args)
            {
                Send(Severity.Critical, string.Format(message, args));
            }

            /// <summary>
            /// Builds the message, logs it at debug level, serializes it and writes it on the
            /// channel. Each call stamps its own DateTime.UtcNow, so OriginalTimestamp is the send
            /// time, not the time the problem began.
            /// </summary>
            private void Send(string severity, string message)
            {
                var alert = new AlertTopicMessage
                {
                    Severity = severity,
                    Topic = mTopic,
                    Version = mCurrentVersion.ToString(),
                    OriginalTimestamp = DateTime.UtcNow,
                    Message = message,
                };

                Logger.Debug(
                    "Sending quick notification [topic: '{0}', severity: '{1}', message: '{2}']",
                    alert.Topic,
                    alert.Severity,
                    alert.Message);

                string serializedMessage = JsonSerializer.Serialize(
                    alert,
                    mSerializerOptions);

                mWatchdogChannel.WriteLine(new ProcessChannel.Line(
                    "alerttopicmessage",
                    serializedMessage));
            }

            /// <summary>
            /// Lowercase wire values placed in the "severity" JSON field.
            /// </summary>
            private static class Severity
            {
                internal const string Info = "info";
                internal const string Warning = "warning";
                internal const string Error = "error";
                internal const string Critical = "critical";
            }
        }
    }
}
