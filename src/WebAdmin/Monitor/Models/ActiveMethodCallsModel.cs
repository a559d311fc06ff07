using System.Collections.Generic;

namespace WebAdmin.Monitor.Models
{
    /// <summary>
    /// The calls the server is running now, and the state of its worker thread pool.
    /// </summary>
    public class ActiveMethodCallsModel
    {
        public List<MethodCall> ActiveMethodCalls { get; set; }
        public int RequestsEnqueued { get; set; }
        public int WorkerThreads { get; set; }
        public int FreeWorkerThreads { get; set; }
    }
}
