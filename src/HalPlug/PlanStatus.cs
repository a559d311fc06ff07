/*
 * Holds the shared state of one plan run. The launcher's worker sets Exception and IsFinished, the
 * plan records into Incidents, and pollers call Succeeded and GetExplanation. An exception
 * outweighs the incidents: it makes the run fail and replaces the incident report with its message
 * and stack trace.
 */
using System;

using HalBot.Messages;

using HalPlug.Plans;

namespace HalPlug
{
    internal class PlanStatus
    {
        /// <summary>
        /// Volatile so that a poller on another thread sees the worker's writes without taking a
        /// lock.
        /// </summary>
        internal volatile Exception Exception;
        internal readonly Incidents Incidents = new Incidents();
        internal volatile bool IsFinished;
        internal BuildProperties BuildProperties;
        internal string Comment;

        internal PlanStatus(BuildProperties properties, string comment)
        {
            BuildProperties = properties;
            Comment = comment;
        }

        internal bool Succeeded()
        {
            if (Exception != null)
                return false;

            return Incidents.IsAcceptableTask();
        }

        internal string GetExplanation()
        {
            if (Exception != null)
                return GetExceptionMessage(Exception);

            return Incidents.GetReportText();
        }

        static string GetExceptionMessage(Exception exception)
        {
            if (exception.InnerException != null)
                exception = exception.InnerException;

            string message = string.Format("Unexpected error: {0} {1}",
                exception.Message, Environment.NewLine);
            message += string.Format("Stack trace: {0} {1}",
                exception.StackTrace, Environment.NewLine);

            return message;
        }
    }
}
