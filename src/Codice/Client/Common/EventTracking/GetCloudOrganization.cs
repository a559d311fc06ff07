/*
 * Builds EventCloudOrganizationInfo records (organization name, server type and user) for event
 * tracking, starting from a repository spec, the configured default server, explicit names or a
 * server profile. FromRepSpec parses the repository's server. A cloud server supplies its own
 * organization. A local-only server under a cloud-edition license falls back to the nested finder,
 * which reads the repository's replication sources and hands their servers to
 * GetCloudServer.IfUnique. The user name comes from the server's profile or else the default
 * profile, resolved through UserNameResolver. When no organization or profile is found, the
 * methods return null rather than throwing.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using PlasticPipe;
using Codice.LogWrapper;
using CodiceApp.EventTracking;
using Codice.CM.Common.Replication;
using Codice.CM.Interfaces;


namespace Codice.Client.Common.EventTracking
{
    public static class GetCloudOrganization
    {
        /// <summary>
        /// Returns null in every case where no organization name is found: a cloud server without
        /// one, a server that fails the license and local-only check, no replication source server,
        /// or a source server without an organization.
        /// </summary>
        public static EventCloudOrganizationInfo FromRepSpec(RepositorySpec repSpec)
        {
            mLog.DebugFormat("Resolving cloud organization for rep '{0}'", repSpec);

            PlasticServer plasticServer = CmConnection.Get()
                .GetBuildPlasticServer()
                .FromString(repSpec.Server);

            // A cloud server carries the organization directly, so no query to the server is
            // needed on this path.
            if (plasticServer.IsCloud)
            {
                if (String.IsNullOrEmpty(plasticServer.Organization))
                {
                    mLog.DebugFormat("No cloud organization retrieved for rep '{0}'", repSpec);
                    return null;
                }

                mLog.DebugFormat("Found organization '{0}'", plasticServer.Organization);

                return new EventCloudOrganizationInfo
                {
                    Name = plasticServer.Organization,
                    ServerType = EventCloudOrganizationInfo.GetServerType(
                        plasticServer.IsCloud),
                    User = GetUserFromProfiles(
                        repSpec.Server,
                        CmConnection.Get().GetProfileManager())
                };
            }

            // Only a local-only server under a cloud-edition license goes on to the replication
            // lookup. Failing either condition ends the search here.
            if (!SecurityManager.License.LicenseFeaturesChecker.IsCloudEdition() || !plasticServer.IsLocalOnly)
            {
                mLog.DebugFormat("Rep '{0}' is not a local server. Organization can't be retrieved.", repSpec);
                return null;
            }

            mLog.Debug("Trying to get organization from replication sources");

            PlasticServer cloudServerReplicationSource =
                CloudServerReplicationSourceFinder.FromReplicationSources(
                    repSpec, CmConnection.Get().GetBuildPlasticServer());

            if (cloudServerReplicationSource == null)
            {
                mLog.Debug("No server guessed from replication sources. Organization can't be retrieved.");
                return null;
            }

            mLog.DebugFormat("Guessed server '{0}' from replication sources", repSpec);

            if (string.IsNullOrEmpty(cloudServerReplicationSource.Organization))
            {
                mLog.DebugFormat("No cloud organization retrieved for rep '{0}'", cloudServerReplicationSource);
                return null;
            }

            mLog.DebugFormat("Found organization '{0}'", cloudServerReplicationSource.Organization);

            // plasticServer.IsCloud is false at this point, because the cloud case returned
            // earlier. The user is looked up for the repository's own server, not for the
            // replication source server.
            return new EventCloudOrganizationInfo
            {
                Name = cloudServerReplicationSource.Organization,
                ServerType = EventCloudOrganizationInfo.GetServerType(
                    plasticServer.IsCloud),
                User = GetUserFromProfiles(
                    repSpec.Server,
                    CmConnection.Get().GetProfileManager())
            };
        }

        public static EventCloudOrganizationInfo FromDefaultServer()
        {
            string defaultServer = ClientConfig.Get().GetDefaultServer();
            if (string.IsNullOrEmpty(defaultServer))
            {
                // No default server is configured
                return null;
            }

            PlasticServer plasticServer = CmConnection.Get()
                .GetBuildPlasticServer()
                .FromString(defaultServer);

            // An invalid or non-cloud parse uses the raw default server string itself as the
            // organization name.
            string organization = plasticServer != PlasticServer.Invalid
                && plasticServer.IsCloud ?
                plasticServer.Organization : defaultServer;

            // A profile for the default server takes precedence. Otherwise the client's default
            // profile is used, and if neither exists no info is produced.
            ServerProfile profile = CmConnection.Get().GetProfileManager()
                .GetProfileForServer(defaultServer)
                ?? ClientConfig.Get().GetDefaultProfile();

            if (profile == null)
            {
                return null;
            }

            // ServerType is fixed to "cloud" here, even when the name came from a non-cloud server
            // string.
            return new EventCloudOrganizationInfo
            {
                Name = organization,
                ServerType = "cloud",
                User = GetUserFromServerProfile(profile)
            };
        }

        /// <summary>
        /// The user is resolved from the profile matching the server, or the default profile; it is
        /// null if neither exists.
        /// </summary>
        public static EventCloudOrganizationInfo FromOrganizationInfo(string organizationName, string server, bool isCloudServer)
        {
            return new EventCloudOrganizationInfo
            {
                Name = organizationName,
                ServerType = EventCloudOrganizationInfo.GetServerType(
                    isCloudServer),
                User = GetUserFromProfiles(
                    server,
                    CmConnection.Get().GetProfileManager())
            };
        }

        /// <summary>
        /// The caller supplies the profile, so it must not be null; GetUserFromServerProfile reads
        /// its members directly.
        /// </summary>
        public static EventCloudOrganizationInfo FromOrganizationInfo(string organizationName, ServerProfile profile, bool isCloudServer)
        {
            return new EventCloudOrganizationInfo
            {
                Name = organizationName,
                ServerType = EventCloudOrganizationInfo.GetServerType(
                    isCloudServer),
                User = GetUserFromServerProfile(profile),
            };
        }

        /// <summary>
        /// The user is taken as given, and the organization string is normalized through
        /// CloudServer.GetOrganizationName. The result is always marked as a cloud server type.
        /// </summary>
        public static EventCloudOrganizationInfo FromUserAndOrganization(
            string user,
            string organization)
        {
            return new EventCloudOrganizationInfo
            {
                Name = CloudServer.GetOrganizationName(organization),
                ServerType = EventCloudOrganizationInfo.GetServerType(true),
                User = user
            };
        }

        /// <summary>
        /// A null profile yields null rather than a record with no user.
        /// </summary>
        public static EventCloudOrganizationInfo FromServerProfile(
            ServerProfile profile,
            string defaultCloudServer)
        {
            if (profile == null)
            {
                return null;
            }

            return new EventCloudOrganizationInfo
            {
                Name = GetOrganizationName(defaultCloudServer, profile.Server),
                ServerType = EventCloudOrganizationInfo.GetServerType(true),
                User = GetUserFromServerProfile(profile)
            };
        }

        /// <summary>
        /// Precedence: a non-empty defaultCloudServer is returned unchanged without normalization.
        /// Otherwise the name is derived from the profile's server, and if both are empty the
        /// result is an empty string.
        /// </summary>
        static string GetOrganizationName(string defaultCloudServer, string profileServer)
        {
            if (!string.IsNullOrEmpty(defaultCloudServer))
            {
                return defaultCloudServer;
            }

            if (!string.IsNullOrEmpty(profileServer))
            {
                return CloudServer.GetOrganizationName(profileServer);
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null only when neither a server-specific profile nor a default profile exists.
        /// </summary>
        static string GetUserFromProfiles(string server, ProfileManager profileManager)
        {
            ServerProfile profile = GetProfile(server, profileManager);

            if (profile == null)
            {
                return null;
            }

            return GetUserFromServerProfile(profile);
        }

        /// <summary>
        /// The user name depends on the profile's working mode, security config and server
        /// together, so all three are passed to the resolver.
        /// </summary>
        static string GetUserFromServerProfile(ServerProfile profile)
        {
            UserNameResolver userNameResolver = 
                new UserNameResolver();

            return userNameResolver.GetUserName(
                profile.WorkingMode,
                profile.SecurityConfig,
                profile.Server);
        }

        /// <summary>
        /// Falls back to the client's default profile, which may itself be null.
        /// </summary>
        static ServerProfile GetProfile(string server, ProfileManager profileManager)
        {
            ServerProfile profile = profileManager.GetProfileForServer(server);

            if (profile != null)
            {
                return profile;
            }

            return ClientConfig.Get().GetDefaultProfile();
        }

        /// <summary>
        /// Shared by the outer methods and by the nested finder, which logs its failures here.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("GetCloudOrganization");
        
        /// <summary>
        /// Finds the single server among a repository's replication sources that
        /// GetCloudServer.IfUnique accepts.
        /// </summary>
        public class CloudServerReplicationSourceFinder
        {
            internal static PlasticServer FromReplicationSources(
                RepositorySpec repSpec,
                BuildPlasticServer buildPlasticServer)
            {
                try
                {
                    RepositoryInfo repInfo = RepositorySpecResolverProvider.Get().GetRepInfo(repSpec);
                    Query query = new Query();
                    query.ObjectType = EnumQueryObjectType.ReplicationSource;

                    IItemHandler itemHandler = CmConnection.Get().GetItemHandler(repSpec.Server);

                    // A result that is not an IList becomes null through the "as" cast and is
                    // treated the same as having no sources.
                    System.Collections.IList replicationSources = itemHandler.ExecuteSimpleQuery(
                        repInfo.Id, query) as System.Collections.IList;

                    if (replicationSources == null || replicationSources.Count == 0)
                    {
                        return null;
                    }

                    List<string> serversReplicationSources = new List<string>();

                    // Each element is cast to ReplicationSourceInfo. Sources with an empty server
                    // are skipped, so duplicate server names can still reach the list.
                    foreach (ReplicationSourceInfo replicationSource in replicationSources)
                    {
                        if (string.IsNullOrEmpty(replicationSource.Server))
                        {
                            continue;
                        }

                        serversReplicationSources.Add(replicationSource.Server);
                    }

                    // Whether several candidate servers give a result is decided by
                    // GetCloudServer.IfUnique, not by this loop.
                    return GetCloudServer.IfUnique(serversReplicationSources, buildPlasticServer);
                }
                catch (Exception ex)
                {
                    // Any failure in resolving, querying or casting is logged and turned into
                    // null, so callers see the same result as "no source found".
                    mLog.ErrorFormat("Cannot get replication source for event trackin. Error:{0}", ex.Message);
                    mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, ex.StackTrace);
                    return null;
                }
            }
        }
    }
}
