/*
 * Declares the network message carrying a call's full context: transaction, machine, organization,
 * security context, credentials, client version and import author. Initialize assigns all of them
 * in one call. Organization, MachineName, Version and FullVersion have no setter, so Initialize is
 * the only member shown that assigns them. SetVersion takes a byte, separate from the string
 * Version and short FullVersion.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;

namespace PlasticPipe.PlasticProtocol.Messages
{
    public interface ICmCallContextMessage : INetworkMessage
    {
        void SetVersion(byte version);

        void Initialize(
           Guid currentTransaction,
           string machineName,
           string organization,
           CmCallContext.SecurityContext securityCtx,
           Credentials userCredentials,
           string version,
           short fullVersion,
           string importAuthor);

        /// <summary>
        /// Transaction, security context (with the import author) and credentials have setters,
        /// matching the three ChangeInCallContext kinds.
        /// </summary>
        Guid CurrentTransaction { get; set; }

        CmCallContext.SecurityContext SecurityCtx { get; set; }

        Credentials UserCredentials { get; set; }

        string ImportAuthor { get; set; }

        string Organization { get; }

        string MachineName { get; }

        string Version { get; }

        short FullVersion { get; }
    }
}
