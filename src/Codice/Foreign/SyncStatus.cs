namespace Codice.Foreign
{
    /// <summary>
    /// Overall state of a sync as kept by its StatusContainer.
    /// </summary>
    public enum SyncStatus
    {
        Nothing
    }
}
