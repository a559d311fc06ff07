/*
 * Holds an executor's outcome: a status code, the result text on success or the error text on
 * failure, and a flag. It is built only through the two factories, which set the flag.
 */
namespace Codice.CM.Server.Jobs
{
    public class JobResult
    {
        public readonly short ResultStatusCode;
        public readonly string ResultOrError;
        public readonly bool Succeeded;

        internal static JobResult BuildSucceeded(short statusCode, string result)
        {
            return new JobResult(statusCode, result, true);
        }

        internal static JobResult BuildFailed(short statusCode, string error)
        {
            return new JobResult(statusCode, error, false);
        }

        private JobResult(
            short statusCode,
            string resultOrError,
            bool succeeded)
        {
            ResultStatusCode = statusCode;
            ResultOrError = resultOrError;
            Succeeded = succeeded;
        }
    }
}
