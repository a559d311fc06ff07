/*
 * Reports finished server method calls to Datadog APM as trace spans. Enable registers
 * EndMethodCallDelegate with CallLog, which then invokes it with the call and its connection,
 * transfer and timing figures. Calls whose error is not in the ignored list go to TrackException;
 * error-free calls and ignored errors go to TrackRequest, which adds the byte and timing tags.
 * Both paths build a root span through CreateScope, tag it with the shared client and server
 * context from FillTelemetryContext, set the status tag, and finish the span themselves before the
 * scope is disposed.
 */
using System;
using System.Reflection;
using log4net;
using Codice.LogWrapper;
using Codice.CM.Server;
using Datadog.Trace;
using PlasticPipe.Server;
using Codice.CM.Common;

namespace Codice.CM.Server.Datadog
{
    static class DatadogApm
    {
        /// <summary>
        /// Nothing in this class reports spans until this registration is made.
        /// </summary>
        internal static void Enable()
        {
            CallLog.RegisterMethodCallTelemetryClient(EndMethodCallDelegate);
        }

        static void EndMethodCallDelegate(
            PlasticMethodCall methodCall,
            long conn,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            // Errors not in the ignored list take the exception path and return, so their span
            // carries exception details but none of the byte and timing tags; ignored errors such
            // as MERGE_NEEDED, and error-free calls, go to TrackRequest instead.
            if (methodCall.Error != null && !IsIgnoredError(methodCall.Error))
            {
                TrackException(methodCall, conn);
                return;
            }

            TrackRequest(
                methodCall, conn,
                recvBytes, recvTime,
                sentBytes, sendTime,
                processMessageTime, queuedTime);
        }

        static void TrackRequest(
            PlasticMethodCall methodCall,
            long conn,
            long recvBytes,
            long recvTime,
            long sentBytes,
            long sendTime,
            long processMessageTime,
            long queuedTime)
        {
            using (Scope scope = CreateScope(methodCall))
            {
                Span span = scope.Span;
                FillTelemetryContext(span, methodCall, conn);

                // Ignored errors count as success here, so a call that failed with MERGE_NEEDED is
                // tagged with Error false and status 200.
                bool error = !IsSuccessfulCall(methodCall);
                span.Error = error;
                // The status code mirrors the error flag: 500 when true, 200 when false.
                span.SetTag("http.status_code", error ? "500" : "200");

                span.SetTag("isRetry", methodCall.IsMethodRetry.ToString());
                // Figures are stored as string tags in the units the caller passed; nothing here
                // converts them.
                span.SetTag("performance.receive.bytes", recvBytes.ToString());
                span.SetTag("performance.receive.time", recvTime.ToString());
                span.SetTag("performance.send.bytes", sentBytes.ToString());
                span.SetTag("performance.send.time", sendTime.ToString());

                span.SetTag("performance.queuedTime", queuedTime.ToString());
                span.SetTag("performance.processMessageTime", processMessageTime.ToString());

                span.SetTag("performance.deserializationTime", methodCall.DeserializationTime.ToString());
                span.SetTag("performance.methodProcessTime", methodCall.MethodProcessTime.ToString());
                span.SetTag("performance.serializationTime", methodCall.SerializationTime.ToString());
                span.SetTag("performance.compressTime", methodCall.CompressTime.ToString());

                // CreateScope sets finishOnClose to false, so the span is finished explicitly
                // here; disposing the scope alone would not end it.
                span.Finish();
            }
        }

        static void TrackException(
            PlasticMethodCall methodCall,
            long conn)
        {
            using (Scope scope = CreateScope(methodCall))
            {
                Span span = scope.Span;
                FillTelemetryContext(span, methodCall, conn);

                span.Error = true;
                span.SetTag("http.status_code", "500");
                // Records the exception on the span; for a CmException its KeyMessage is also
                // added as a separate tag below.
                span.SetException(methodCall.Error);

                if (methodCall.Error is CmException)
                {
                    span.SetTag("keyMessage", ((CmException)methodCall.Error).KeyMessage);
                }

                span.Finish();
            }
        }

        static void FillTelemetryContext(
            Span span,
            PlasticMethodCall methodCall,
            long conn)
        {
            // A null or empty organization becomes the literal {MISSING}; any other value is
            // upper-cased invariantly, e.g. myorg becomes MYORG, so spellings that differ only in
            // case share one tag value.
            string organization = string.IsNullOrEmpty(methodCall.Organization) ?
                    "{MISSING}" : methodCall.Organization.ToUpperInvariant();

            span.Type = "custom";
            // The resource name comes from CallLog, so spans are grouped by the method that was
            // called.
            span.ResourceName = CallLog.GetNameFromMethodCall(methodCall);

            span.SetTag("requestId", methodCall.RequestId.ToString());
            span.SetTag("connectionId", conn.ToString());

            span.SetTag("client.organizationName", organization);
            span.SetTag("client.userName", methodCall.UserName);
            span.SetTag("client.buildNumber", methodCall.ClientBuildNumber.ToString());
            // The client address is written under both client.ip and client.address.
            span.SetTag("client.ip", methodCall.ClientAddress);
            span.SetTag("client.address", methodCall.ClientAddress);
            span.SetTag("client.protocol", methodCall.Protocol);

            // The server build is the executing assembly version, read once into mAssemblyVersion.
            span.SetTag("server.buildNumber", mAssemblyVersion.ToString());
            span.SetTag("server.clrVersion", Environment.Version.ToString());
        }

        static bool IsIgnoredError(Exception ex)
        {
            // Only a CmException can be ignored; any other exception type counts as a real error.
            if (!(ex is CmException))
                return false;

            string key_message = ((CmException)ex).KeyMessage;

            // Exact, case-sensitive match against a fixed set of keys; a null KeyMessage matches
            // none of them.
            return
                key_message == "ATT_ALREADY_EXISTS"
                || key_message == "BRANCH_ALREADY_EXISTS"
                || key_message == "INCOMPATIBLE_AUTH_MODES"
                || key_message == "ITEM_LOCK_OUT_OF_DATE"
                || key_message == "ITEMS_ALREADY_LOCKED"
                || key_message == "ITEM_SMART_LOCK_RETAINED_OUT_OF_DATE"
                || key_message == "ITEM_SMART_LOCK_DIFFERENT_BRANCH_OUT_OF_DATE"
                || key_message == "MERGE_NEEDED"
                || key_message == "MERGE_TO_FOUND_CONFLICTS"
                || key_message == "MERGE_TO_FOUND_ENCRYPTED_CONFLICTS"
                || key_message == "MK_ALREADY_EXISTS"
                || key_message == "REP_ALREADY_EXISTS"
                || key_message == "SECURITY_NO_PERM_FOR_OPERATION";
        }

        static bool IsSuccessfulCall(PlasticMethodCall methodCall)
        {
            return methodCall.Error == null
                || IsIgnoredError(methodCall.Error);
        }

        static Scope CreateScope(PlasticMethodCall methodCall)
        {
            // Starts a new root span: parent null together with ignoreActiveScope true keeps it
            // from nesting under any scope already active on the thread, the service name is
            // plasticd, and the start time is the call's own StartUtcTime, so the duration covers
            // the whole call instead of starting when telemetry runs.
            return Tracer.Instance.StartActive(
                    "method.call",
                    parent: null,
                    "plasticd",
                    methodCall.StartUtcTime,
                    finishOnClose: false,
                    ignoreActiveScope: true);
        }

        /// <summary>
        /// Read once when the class is initialized and reused for the server.buildNumber tag of
        /// every span.
        /// </summary>
        static Version mAssemblyVersion =
            Assembly.GetExecutingAssembly().GetName().Version;
    }
}
