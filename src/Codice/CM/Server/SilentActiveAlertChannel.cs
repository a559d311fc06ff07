namespace Codice.CM.Server
{
    /**
    * To use of the active alert mechanism create an active topic 
    * using the channel and then send messages to that topic
    **/
    public sealed class SilentActiveAlertChannel : IActiveAlertChannel
    {
        /// <summary>
        /// Every topic name gets the same shared no-op topic, so messages sent to any topic are
        /// dropped.
        /// </summary>
        IActiveAlertTopic IActiveAlertChannel.CreateTopic(string topicName)
        {
            return SilentActiveAlertTopic.Instance;
        }

        /// <summary>
        /// Private, so Instance is the only channel.
        /// </summary>
        private SilentActiveAlertChannel()
        {
        }

        public static readonly IActiveAlertChannel Instance =
            new SilentActiveAlertChannel();

        /**
        * Ignores active alert messages
        **/
        public sealed class SilentActiveAlertTopic : IActiveAlertTopic
        {
            /**
            * Report an info message
            **/
            void IActiveAlertTopic.Info(string message)
            {
            }

            /**
            * Report an info message (like a format string)
            **/
            void IActiveAlertTopic.Info(string message, params object[] args)
            {
            }

            /**
            * Report a warning
            **/
            void IActiveAlertTopic.Warning(string message)
            {
            }

            /**
            * Report a warning (like a format string)
            **/
            void IActiveAlertTopic.Warning(string message, params object[] args)
            {
            }

            /**
            * Report an error
            **/
            void IActiveAlertTopic.Error(string message)
            {
            }

            /**
            * Report an error (like a format string)
            **/
            void IActiveAlertTopic.Error(string message, params object[] args)
            {
            }

            /**
            * Report a critical error
            **/
            void IActiveAlertTopic.Critical(string message)
            {
            }

            /**
            * Report a critical error (like a format string)
            **/
            void IActiveAlertTopic.Critical(string message, params object[] args)
            {
            }

            /// <summary>
            /// Private, so Instance is the only topic and every channel topic is this one object.
            /// </summary>
            private SilentActiveAlertTopic()
            {
            }

            public static readonly IActiveAlertTopic Instance =
                new SilentActiveAlertTopic();
        }
    }
}
