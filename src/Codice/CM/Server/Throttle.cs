/*
 * Caps concurrent work at a fixed count with a semaphore: callers await WaitAsync to take a slot,
 * which waits while none are free, and must call Release once done.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Codice.CM.Server;

public sealed class Throttle : IDisposable
{
    public int Limit { get; init; }

    /// <summary>
    /// Starts at Limit and drops by one for each slot taken.
    /// </summary>
    public int CurrentCount
    {
        get { return mSemaphoreSlim.CurrentCount; }
    }

    public Throttle(int limit)
    {
        Limit = limit;
        mSemaphoreSlim = new SemaphoreSlim(Limit);
    }

    public async ValueTask WaitAsync(CancellationToken cancellationToken)
    {
        await mSemaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Release()
    {
        mSemaphoreSlim.Release();
    }

    public void Dispose()
    {
        mSemaphoreSlim.Dispose();
    }

    readonly SemaphoreSlim mSemaphoreSlim;
}
