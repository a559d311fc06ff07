/*
 * Declares the WCF contract for the Polarion log-in call, with a request that sends a user name
 * and a password. The reply type has no members, so the call returns nothing the caller reads.
 */
using System.ServiceModel;

namespace PolarionPlug.Api
{
    /// <summary>
    /// The log-in operation of the Polarion SessionWebService: it opens the session whose id the
    /// reply's header carries (see SessionInspector).
    /// </summary>
    [ServiceContract(Namespace = "http://ws.polarion.com/SessionWebService", ConfigurationName = "PolarionPlug.Api.SessionWebService")]
    internal interface SessionWebService
    {
        [OperationContract(Action = "", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        logInResponse logIn(logInRequest request);
    }

    [MessageContract(WrapperName = "logIn", WrapperNamespace = "http://ws.polarion.com/SessionWebService-impl", IsWrapped = true)]
    internal class logInRequest
    {
        /// <summary>
        /// Order fixes the body layout: userName first, then password.
        /// </summary>
        [MessageBodyMember(Namespace = "http://ws.polarion.com/SessionWebService-impl", Order = 0)]
        public string userName;

        [MessageBodyMember(Namespace = "http://ws.polarion.com/SessionWebService-impl", Order = 1)]
        public string password;
    }

    /// <summary>
    /// It has no members, so the reply body is discarded; only the reply's headers matter to the
    /// caller.
    /// </summary>
    [MessageContract(WrapperName = "logInResponse", WrapperNamespace = "http://ws.polarion.com/SessionWebService-impl", IsWrapped = true)]
    internal class logInResponse
    {
    }
}
