/*
 * Publishes arbitrary object payloads, with Start and Stop as the publisher's lifecycle calls.
 */
namespace Codice.CM.Server.PubSub
{
    public interface IPubSubEventPublisher
    {
        void Start();

        void Stop();

        void Publish(object payload);
    }
}
