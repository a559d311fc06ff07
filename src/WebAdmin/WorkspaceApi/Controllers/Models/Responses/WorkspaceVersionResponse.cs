/*
 * Returns a workspace's head changeset GUID, a numeric access-change time, and for each connection
 * its id, a version number and the head changeset GUID of its target.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WebAdmin.WorkspaceApi.Controllers.Models.Responses
{
    [JsonObject(
        NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class WorkspaceVersionResponse
    {
        public Guid HeadChangeset;
        public long LastGrantedAccessModifiedTime;
        public List<UvcsConnection> UvcsConnections;
        public class UvcsConnection
        {
            public Guid Id;
            public int Version;
            public Guid HeadChangeset;
        }
    }
}
