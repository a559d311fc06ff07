/*
 * Lets callers allocate or release the buffer of a PlasticBufferedStream layer without knowing how
 * the stream is built. Get looks inside a StreamStack for that layer. Both entry points do nothing
 * when the stream isn't a stack or has no such layer.
 */
using System.IO;

namespace PlasticPipe.Server
{
    internal static class BufferedStreamBufferAlloc
    {
        internal static void EnsureAlloc(System.IO.Stream st)
        {
            PlasticBufferedStream bufferedStream = Get(st);

            if (bufferedStream == null)
            {
                return;
            }

            bufferedStream.EnsureBufferAllocated();
        }

        internal static void EnsureFree(System.IO.Stream st)
        {
            PlasticBufferedStream bufferedStream = Get(st);

            if (bufferedStream == null)
            {
                return;
            }

            bufferedStream.EnsureBufferReleased();
        }

        static PlasticBufferedStream Get(System.IO.Stream st)
        {
            StreamStack streamStack = st as StreamStack;

            if (streamStack == null)
            {
                return null;
            }

            // The as cast turns a missing or mismatched layer into null, which both callers treat
            // as nothing to do.
            return streamStack.GetStream(typeof(PlasticBufferedStream)) as PlasticBufferedStream;
        }
    }
}
