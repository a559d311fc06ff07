namespace PlasticPipe.PlasticProtocol.Server.Stubs
{
    /// <summary>
    /// Maps the organization name sent in the call context to its id for the handlers.
    /// </summary>
    public interface IGetOrganizationId
    {
        uint Get(string organization);
    }
}
