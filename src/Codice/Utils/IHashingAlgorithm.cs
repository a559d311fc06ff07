using System;

namespace Codice.Utils
{
    /// <summary>
    /// Incremental hash over the content of a file: blocks are added with TransformBlock, the
    /// last one with TransformFinalBlock, and then Hash holds the result.
    /// </summary>
    public interface IHashingAlgorithm : IDisposable
    {
        byte[] Hash { get; }

        int TransformBlock(
            byte[] inputBuffer,
            int inputOffset,
            int inputCount,
            byte[] outputBuffer,
            int outputOffset);

        byte[] TransformFinalBlock(
            byte[] inputBuffer,
            int inputOffset,
            int inputCount);
    }
}
