/*
 * Runs after an action's result has been executed, and when that result streams from a file on
 * disk, deletes that file. Any other result type, or a stream that is not a FileStream, is left
 * alone. A failed delete is logged as an error, with the stack trace at debug level, and is not
 * rethrown, so the response that was already sent is unaffected.
 */
using System;
using System.IO;
using Codice.LogWrapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace WebAdmin.WebApi.Controllers
{
    public class DeleteResponseFileAttribute : ActionFilterAttribute
    {
        public override void OnResultExecuted(ResultExecutedContext filterContext)
        {
            if (!(filterContext.Result is FileStreamResult))
            {
                return;
            }

            if (!(((FileStreamResult)filterContext.Result).FileStream is FileStream))
            {
                return;
            }

            var fs = (FileStream)((FileStreamResult)filterContext.Result).FileStream;
            try
            {
                // The path comes from the stream's Name. The existence check skips files that are
                // already gone.
                if (File.Exists(fs.Name))
                {
                    File.Delete(fs.Name);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to delete result file '{0}': {1}", fs.Name, ex.Message);
                mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("DeleteResponseFileAttribute");
    }
}
