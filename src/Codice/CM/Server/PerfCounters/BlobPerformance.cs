using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Codice.CM.Server.PerfCounters
{
    /// <summary>
    /// Accumulates elapsed milliseconds per storage operation since the last Clean. All updates go
    /// through Interlocked, so callers on any thread can log concurrently.
    /// </summary>
    public class BlobPerformance : IPerformanceCounter
    {
        /// <summary>
        /// Gets singleton instance of this class.
        /// </summary>
        public static readonly BlobPerformance Counter = new BlobPerformance();

        /// <summary>
        /// Instantiates an object of this class and register to <see cref="PerformanceCounters"/>.
        /// </summary>
        public BlobPerformance()
        {
            // Each instance registers under the same fixed name. The shared Counter field does
            // this when the type is initialized.
            PerformanceCounters.Get().Register("BlobPerformance", this);
        }

        /// <summary>
        /// Logs data write time.
        /// </summary>
        /// <param name="startTime">Operation start time as the number of milliseconds that have
        /// elapsed since the system was started.
        /// </param>
        public void LogWriteTime(int startTime)
        {
            // In unchecked arithmetic the int subtraction stays correct when Environment.TickCount
            // wraps. For example, a start of int.MaxValue - 10 and a current value of int.MinValue
            // + 9 give 20 ms.
            Increment(Environment.TickCount - startTime, ref mDataObjectWriteTime);
        }

        /// <summary>
        /// Logs data read time.
        /// </summary>
        /// <param name="startTime">Operation start time as the number of milliseconds that have
        /// elapsed since the system was started.
        /// </param>
        public void LogReadTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mDataObjectReadTime);
        }

        /// <summary>
        /// Logs index building time (store/load).
        /// </summary>
        /// <param name="startTime">Operation start time as the number of milliseconds that have
        /// elapsed since the system was started.
        /// </param>
        public void LogIndexBuildingTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mIndexBuildingTime);
        }

        /// <summary>
        /// Logs the time required to serialize an object and set it as data file (store).
        /// </summary>
        /// <param name="startTime">Operation start time as the number of milliseconds that have
        /// elapsed since the system was started.
        /// </param>
        public void LogSetObjectDataTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mSetObjectDataTime);
        }

        /// <summary>
        /// Logs time required to read a data file and deserialize an object from it.
        /// </summary>
        /// <param name="startTime">Operation start time as the number of milliseconds that have
        /// elapsed since the system was started.
        /// </param>
        public void LogGetObjectDataTime(int startTime)
        {
            Increment(Environment.TickCount - startTime, ref mGetObjectDataTime);
        }

        void IPerformanceCounter.Clean()
        {
            // Fields are reset one at a time, not as a set. A concurrent increment is kept if its
            // field was already reset and lost if it was not.
            Interlocked.Exchange(ref mIndexBuildingTime, 0);
            Interlocked.Exchange(ref mGetObjectDataTime, 0);
            Interlocked.Exchange(ref mDataObjectReadTime, 0);
            Interlocked.Exchange(ref mSetObjectDataTime, 0);
            Interlocked.Exchange(ref mDataObjectWriteTime, 0);
        }

        string IPerformanceCounter.Print()
        {
            StringBuilder result = new StringBuilder();
            // Converts milliseconds to seconds with one decimal. The name is left-aligned in 24
            // columns and the value right-aligned in 8, so 12340 ms prints as 12.3 s.
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "IndexBuildingTime", Interlocked.Read(ref mIndexBuildingTime) / 1000f));
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "GetObjectDataTime", Interlocked.Read(ref mGetObjectDataTime) / 1000f));
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "DataObjectReadTime", Interlocked.Read(ref mDataObjectReadTime) / 1000f));
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "SetObjectDataTime", Interlocked.Read(ref mSetObjectDataTime) / 1000f));
            result.Append(string.Format("{0,-24}\t{1,8:0.0} s\n", "DataObjectWriteTime", Interlocked.Read(ref mDataObjectWriteTime) / 1000f));
            return result.ToString();
        }

        Dictionary<string, object> IPerformanceCounter.GetValues()
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            // These values are the same formatted strings that Print shows, not numbers.
            result.Add("IndexBuildingTime", GetTimeString(Interlocked.Read(ref mIndexBuildingTime)));
            result.Add("GetObjectDataTime", GetTimeString(Interlocked.Read(ref mGetObjectDataTime)));
            result.Add("DataObjectReadTime", GetTimeString(Interlocked.Read(ref mDataObjectReadTime)));
            result.Add("SetObjectDataTime", GetTimeString(Interlocked.Read(ref mSetObjectDataTime)));
            result.Add("DataObjectWriteTime", GetTimeString(Interlocked.Read(ref mDataObjectWriteTime)));

            return result;
        }

        static string GetTimeString(long time)
        {
            return string.Format("{0,8:0.0} s", time / 1000f);
        }

        /// <summary>
        /// Totals are long so they do not overflow where an int total would, past about 24.8 days
        /// of summed time.
        /// </summary>
        static void Increment(int incr, ref long value)
        {
            Interlocked.Add(ref value, incr);
        }

        long mIndexBuildingTime;
        long mGetObjectDataTime;
        long mDataObjectReadTime;
        long mSetObjectDataTime;
        long mDataObjectWriteTime;
    }
}
