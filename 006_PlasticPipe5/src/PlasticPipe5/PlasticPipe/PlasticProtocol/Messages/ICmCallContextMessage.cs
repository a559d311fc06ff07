using System;

using PlasticPipe5.Codice.CM.Common;
using PlasticPipe5.Codice.CM.Common.Serialization;
using PlasticPipe5.Codice.CM.Common.CmCallContext;

namespace PlasticPipe5.PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Carries the transaction, security context, credentials and client identity with each call.
    /// </summary>
    public interface ICmCallContextMessage : INetworkMessage
    {
        /// <summary>
        /// Sets the version byte used when the message is written and read.
        /// </summary>
        void SetVersion(byte version);

        void Initialize(
           Guid currentTransaction,
           string machineName,
           string organization,
           SecurityContext securityCtx,
           Credentials userCredentials,
           string version,
           short fullVersion);

        /// <summary>
        /// Only transaction, security context and credentials have setters, matching the three
        /// ChangeInCallContext kinds.
        /// </summary>
        Guid CurrentTransaction { get; set; }

        SecurityContext SecurityCtx { get; set; }

        Credentials UserCredentials { get; set; }

        string Organization { get; }

        string MachineName { get; }

        string Version { get; }

        short FullVersion { get; }
    }
}
