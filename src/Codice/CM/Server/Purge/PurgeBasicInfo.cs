/*
 * Plain data holder that pairs a purge's identifier and repository with its current status and
 * owner.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Purge;

namespace Codice.CM.Server.Purge
{
    public class PurgeBasicInfo
    {
        public Guid Id;
        public RepId RepId;
        public PurgeStatus Status;
        public SEID Owner;
    }
}
