/*
 * Wraps each request in a PlasticMethodCall log entry with byte counters. The request and response
 * bodies are replaced with TrafficControlStream wrappers before the rest of the pipeline runs. The
 * method call is registered with CallLog, described by verb and path, and stored in HttpContext
 * for later stages such as WebCallStatsAttribute. The finally block ends the call with the counted
 * bytes, the stream times and the total elapsed time, and adds the bytes to TransferStats even
 * when a later stage throws.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;

using PlasticPipe;
using Microsoft.AspNetCore.Http;

using Codice.CM.Common.Serialization;
using PlasticPipe.Server;
using PlasticPipe.PlasticProtocol.Messages;

namespace WebAdmin
{
    internal class WebCallStatsMiddleware
    {
        public WebCallStatsMiddleware(RequestDelegate next)
        {
            mNext = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var callTimer = Stopwatch.StartNew();
            TrafficControlStream requestTrafficControlStream = null;
            TrafficControlStream responseTrafficControlStream = null;
            PlasticMethodCall methodCall = null;

            try
            {
                requestTrafficControlStream = new TrafficControlStream(context.Request.Body);
                // This swap must happen before mNext runs, so that reads and writes by later
                // stages go through the counters.
                context.Request.Body = requestTrafficControlStream;
                responseTrafficControlStream = new TrafficControlStream(context.Response.Body);
                context.Response.Body = responseTrafficControlStream;

                IPAddress clientIp = GetClientIp(context);

                methodCall = CallLog.StartMethodNoNameYet(
                    "web",
                    clientIp == null ? string.Empty : clientIp.ToString(),
                    clientIp,
                    false,
                    true,
                    PlasticMethodCall.Status.Read);

                methodCall.SetDescriptionForInternalMethod($"{context.Request.Method}-{context.Request.Path}");

                // GET requests are logged as read-only internal methods; every other verb,
                // including HEAD, is logged as plain internal.
                methodCall.Complete(context.Request.Method.Equals(HttpMethods.Get, StringComparison.OrdinalIgnoreCase)
                    ? PlasticMethods.InternalReadOnly
                    : PlasticMethods.Internal, 0, false);

                PlasticMethodCallHttpContextStorage.SetPlasticMethodCallIntoHttContext(methodCall, context);

                await mNext(context);
            }
            finally
            {
                callTimer.Stop();

                long readBytes = requestTrafficControlStream == null ? 0 : requestTrafficControlStream.GetReadBytes();
                long writtenBytes = responseTrafficControlStream == null ? 0 : responseTrafficControlStream.GetWrittenBytes();

                CallLog.EndMethod(
                    methodCall, 0, readBytes, requestTrafficControlStream.GetReadTime(),
                    writtenBytes, responseTrafficControlStream.GetWriteTime(),
                    callTimer.ElapsedMilliseconds, 0);

                TransferStats.AddReceived(readBytes);
                TransferStats.AddSent(writtenBytes);
            }
        }

        static IPAddress GetClientIp(HttpContext context)
        {
            if (context.Connection.RemoteIpAddress == null)
                return null;

            IPAddress clientIp = context.Connection.RemoteIpAddress;

            // A dual-stack socket reports IPv4 clients as IPv4-mapped IPv6 addresses; mapping them
            // back makes logs show the plain IPv4 form.
            if (clientIp.IsIPv4MappedToIPv6)
                return clientIp.MapToIPv4();

            return clientIp;
        }

        private readonly RequestDelegate mNext;
    }
}
