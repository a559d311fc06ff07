// Stands in for Datadog.Trace's Span, whose package is not served. A finished span is written as
// one debug line (operation, service, resource, type, duration, error and tags) to the "Datadog"
// log, since there is no agent to send it to.
using System;
using System.Collections.Generic;
using System.Text;

namespace Datadog.Trace
{
    public class Span
    {
        public string ResourceName { get; set; }
        public string Type { get; set; }
        public bool Error { get; set; }

        internal Span(string operationName, string serviceName, DateTimeOffset startTime)
        {
            mOperationName = operationName;
            mServiceName = serviceName;
            mStartTime = startTime;
        }

        public Span SetTag(string key, string value)
        {
            // A null value is kept as a tag and logged empty in this stub, whereas Datadog's
            // SetTag removes the tag.
            lock (mTags)
                mTags[key] = value;

            return this;
        }

        public void SetException(Exception exception)
        {
            Error = true;
            SetTag("error.msg", exception.Message);
            SetTag("error.type", exception.GetType().FullName);
            SetTag("error.stack", exception.StackTrace);
        }

        public void Finish()
        {
            if (mbFinished)
                return;

            mbFinished = true;

            if (!mLog.IsDebugEnabled)
                return;

            StringBuilder line = new StringBuilder();
            line.AppendFormat(
                "span {0} service:{1} resource:{2} type:{3} duration:{4}ms error:{5}",
                mOperationName, mServiceName, ResourceName, Type,
                (long)(DateTimeOffset.UtcNow - mStartTime).TotalMilliseconds, Error);

            lock (mTags)
            {
                foreach (KeyValuePair<string, string> tag in mTags)
                    line.AppendFormat(" {0}={1}", tag.Key, tag.Value);
            }

            mLog.Debug(line.ToString());
        }

        readonly string mOperationName;
        readonly string mServiceName;
        readonly DateTimeOffset mStartTime;
        readonly Dictionary<string, string> mTags = new Dictionary<string, string>();
        bool mbFinished;

        static readonly log4net.ILog mLog = log4net.LogManager.GetLogger(
            typeof(Span).Assembly, "Datadog");
    }
}
