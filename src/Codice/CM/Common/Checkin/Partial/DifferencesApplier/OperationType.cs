namespace Codice.CM.Common.Checkin.Partial.DifferencesApplier
{
    public enum OperationType
    {
        // Do not change the enumeration values, since they are stored serialized
        // in client config
        Added = 0,
        Changed = 1,
        Copied = 2,
        Deleted = 3,
        Moved = 4,
        Replaced = 5,
        /// <summary>
        /// ChangedFsProtection is the highest value, so the next free value is 7.
        /// </summary>
        ChangedFsProtection = 6
    }
}
