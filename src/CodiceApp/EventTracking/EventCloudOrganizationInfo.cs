namespace CodiceApp.EventTracking
{
    /// <summary>
    /// The cloud context of an event: organization, kind of server ("cloud" or "local") and
    /// user.
    /// </summary>
    public class EventCloudOrganizationInfo
    {
        public string Name;
        public string ServerType;
        public string User;

        public static string GetServerType(bool bIsCloudServer)
        {
            return bIsCloudServer ? "cloud" : "local";
        }
    }
}
