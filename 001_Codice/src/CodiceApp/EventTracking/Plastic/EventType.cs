namespace CodiceApp.EventTracking.Plastic
{
    public enum EventType : short
    {
        Exception = 1
    }
}
