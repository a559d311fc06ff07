/*
 * Times each action and moves the request's PlasticMethodCall from Run to Send, adding the elapsed
 * milliseconds as process time. The stopwatch is handed from OnActionExecuting to OnActionExecuted
 * through HttpContext.Items. It is started only when a method call was stored for the request, as
 * WebCallStatsMiddleware does.
 */
using System.Diagnostics;

using PlasticPipe.Server;
using Microsoft.AspNetCore.Mvc.Filters;

namespace WebAdmin
{
    internal class WebCallStatsAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            if (!PlasticMethodCallHttpContextStorage.TryGetPlasticMethodCallFromHttContext(context.HttpContext, out var plasticMethodCall))
                return;
            context.HttpContext.Items[EXECUTION_TIMER_KEY] = Stopwatch.StartNew();
            plasticMethodCall.SetStatus(PlasticMethodCall.Status.Run);
        }

        public override void OnActionExecuted(ActionExecutedContext context)
        {
            if (PlasticMethodCallHttpContextStorage.TryGetPlasticMethodCallFromHttContext(context.HttpContext, out var plasticMethodCall))
                plasticMethodCall.SetStatus(PlasticMethodCall.Status.Send);

            // Null when OnActionExecuting returned early, so no process time is recorded.
            var chrono = context.HttpContext.Items[EXECUTION_TIMER_KEY] as Stopwatch;
            if (chrono == null)
                return;

            chrono.Stop();
            if (plasticMethodCall == null)
                return;
            plasticMethodCall.AddMethodProcessTime((int)chrono.ElapsedMilliseconds);
        }

        private const string EXECUTION_TIMER_KEY = "action_execution_timer";
    }
}
