namespace Codice.CM.Server
{
    /// <summary>
    /// One lock per organization, taken and released by organization id.
    /// </summary>
    public interface ILockPerOrganization
    {
        void Acquire(uint orgId);
        void Release(uint orgId);
    }
}
