/*
 * Takes a snapshot of the server's running method calls and worker thread pool state for the
 * monitor page. Calls are sorted by their time value and converted into display rows. The pool
 * counters are read afterwards, so the two parts reflect slightly different moments.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Server;

using WebAdmin.Monitor.Models;

namespace WebAdmin.Monitor.Controllers.ActiveMethodCalls
{
    public static class ActiveMethodCallsModelBuilder
    {
        internal static ActiveMethodCallsModel Build()
        {
            ActiveMethodCallsModel result = new ActiveMethodCallsModel();
            result.ActiveMethodCalls = new System.Collections.Generic.List<MethodCall>();

            List<PlasticMethodCall> calls = CallLog.GetRunningMethodCalls();

            // One captured instant is used for every comparison, so the sort keys stay consistent
            // throughout the sort.
            DateTime utcNow = DateTime.UtcNow;

            calls.Sort((PlasticMethodCall c1, PlasticMethodCall c2) =>
            {                
                return c1.GetTime(utcNow).CompareTo(c2.GetTime(utcNow));
            });

            foreach (PlasticMethodCall call in calls)
            {
                result.ActiveMethodCalls.Add(GetMethodCall(call));
            }

            int enqueued, worker, free;
            WorkerThreadPool.Get().GetStatus(
                out enqueued, out worker, out free);

            result.RequestsEnqueued = enqueued;
            result.WorkerThreads = worker;
            result.FreeWorkerThreads = free;

            return result;
        }

        static MethodCall GetMethodCall(PlasticMethodCall call)
        {
            MethodCall result = new MethodCall();
            result.Name = CallLog.GetNameFromMethodCall(call);
            result.IP = call.ClientAddress;
            // Reads the clock again for each call, so the displayed Time can be slightly later
            // than the value used for sorting.
            result.Time = call.GetTime(DateTime.UtcNow);
            result.Request = call.RequestId;
            result.User = call.UserName;

            return result;
        }
    }
}
