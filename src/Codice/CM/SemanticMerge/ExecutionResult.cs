namespace Codice.CM.SemanticMerge
{
    /// <summary>
    /// The outcome of starting an external parser or asking it to parse a file.
    /// </summary>
    public class ExecutionResult
    {
        public enum ResultType
        {
            Success,
            ProcessError,
            ExecutionError
        }

        public ResultType Result { get; set; }

        public string ErrorMessage { get; set; }

        public static ExecutionResult Success()
        {
            return new ExecutionResult() { Result = ResultType.Success };
        }
    }
}
