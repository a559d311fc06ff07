/*
 * Same wire format and fields as the tube configuration response message.
 */
namespace PlasticPipe.PlasticProtocol.Messages
{
    public class SetTubeConfigurationMessage : PlasticTubeConfigurationResponseMessage
    {
    }
}
