/*
 * Defines a small spec hierarchy: an empty base, a repository spec named by repository and server,
 * and specs that refer back to a repository. RepositorySpec equality compares names exactly and
 * passes the server comparison to the shared ServerLocator. When no comparer is registered there,
 * the locator matches server names ignoring case.
 */
using System;

namespace Codice.CM.Common
{
    [Serializable]
    public class ObjectSpec
    {
        public ObjectSpec()
        {
        }
    }

    [Serializable]
    public class RepositorySpec : ObjectSpec
    {
        public string Server;
        public string Name;

        /// <summary>
        /// Builds the spec of a repository whose server name is already resolved.
        /// </summary>
        public static RepositorySpec BuildFromNameAndResolvedServer(string name, string server)
        {
            RepositorySpec result = new RepositorySpec();
            result.Name = name;
            result.Server = server;
            return result;
        }

        public override bool Equals(object obj)
        {
            // Same reference is equal without consulting the server locator.
            if (this == obj)
                return true;
            RepositorySpec repSpec = obj as RepositorySpec;
            if (repSpec == null)
                return false;
            return
                repSpec.Name == Name &&
                IsSameServer(repSpec.Server);
        }

        public override string ToString()
        {
            // Gives "name@server", e.g. "code@srv:8087".
            return Name + "@" + Server;
        }

        /// <summary>
        /// Compares with a RepositoryInfo by the same name and server rules as Equals.
        /// </summary>
        public bool EqualsToRepInfo(RepositoryInfo repInfo)
        {
            return
                Name == repInfo.Name &&
                IsSameServer(repInfo.Server);
        }

        public override int GetHashCode()
        {
            // Hashes Name and Server concatenated; e.g. "code" and "srv" hash the string
            // "codesrv".
            return (Name + Server).GetHashCode();
        }

        bool IsSameServer(string server)
        {
            return ServerLocator.Get().AreSameServer(Server, server);
        }
    }

    [Serializable]
    public class RepObjectSpec : ObjectSpec
    {
        public RepositorySpec repSpec;
    }

    [Serializable]
    public class BaseRevSpec : RepObjectSpec
    {
        public BaseRevSpec()
        {
        }
    }
}
