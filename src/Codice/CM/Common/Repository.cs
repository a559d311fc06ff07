/*
 * Serializable repository records. RepositoryServerInfo compares servers through ServerLocator.
 * RepositoryInfo keeps an explicit server only when one is set, falls back to the locator's
 * default when reading Server, compares by GUID, and recognizes deleted repositories by a name
 * prefix. ChangesetInfo and ChangesetTreeNode hold changeset data and wrap it for a parent and
 * children tree.
 */
using System;
using System.Collections;

using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
	[System.Serializable]
	public class RepositoryServerInfo : ObjectInfo
	{
		public string ServerName;
		
		/// <summary>
		/// Equal only when obj is a RepositoryServerInfo, ServerLocator treats both names as the
		/// same server, and the base comparison also holds.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (!(obj is RepositoryServerInfo))
			{
				return false;
			}

			RepositoryServerInfo rs = obj as RepositoryServerInfo;

			if(!ServerLocator.Get().AreSameServer(this.ServerName, rs.ServerName))
			{
				return false;
			}

			return base.Equals(obj);
		}


		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
  }

	[System.Serializable]
	public class RepositoryInfo : ObjectInfo
	{
		public string Name;
    public System.Guid GUID;
    
    private string mServer;
    
		/// <summary>
		/// Unlike the public constructor, the server is stored as given even when it is the
		/// locator's own server.
		/// </summary>
		public static RepositoryInfo CreateRepositoryInfoFromNetwork(
			RepId repId, string name, string server, Guid guid,
			RepositoryType type, SEID owner)
		{
			RepositoryInfo info =  new RepositoryInfo();
      
			info.Id = repId;
			info.Name = name;
			info.GUID = guid;
			info.Type = type;
			info.mServer = server;
			info.Owner = owner;

			return info;
		}


		public RepId Id = RepId.Invalid;
		public RepositoryType Type;

		public RepositoryInfo(
			RepId repId, string name, string server, System.Guid guid,
			RepositoryType type, SEID owner)
		{
			Id = repId;
			Name = name;
			GUID = guid;
			Type = type;

			// When the locator reports the same server, mServer stays null and Server later
			// returns the default.
			if (!ServerLocator.Get().IsSameServer(server))
				mServer = server;

			Owner = owner;
		}
		
		/// <summary>
		/// Computed on each read, so a null or empty stored server follows whatever default the
		/// locator gives at that moment.
		/// </summary>
		public string Server
		{
			get
			{
				if(mServer != null && mServer != string.Empty)
				{
					return mServer;
				}

				return ServerLocator.Get().GetDefaultServer();
			}
		}

		/// <summary>
		/// Acts only while no server is stored; a null argument pins the currently resolved
		/// default.
		/// </summary>
		public void SetExplicitResolvedServer(string serverName)
		{
			if(mServer == null || mServer == string.Empty)
			{
				if(serverName == null)
				{
					mServer = this.Server;
				}
				else
					mServer = serverName;
			}
		}
		
		public string GetInternalServerName()
		{
			return mServer;
		}

		/// <summary>
		/// Identity rests on GUID alone, so two records with the same GUID and different names or
		/// servers are equal, which matches GetHashCode.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (this == obj)
				return true;
			
			if(obj as RepositoryInfo != null)
			{
				return ((RepositoryInfo)obj).GUID == GUID;
			}

			return false;
		}

		public override int GetHashCode()
		{
			return GUID.GetHashCode();
		}
		
		public override string ToString()
		{
			return Name+" ("+this.Server+")";
		}

		private RepositoryInfo() {}

		public RepositoryInfo CreateExplicitClone()
		{
			RepositoryInfo clonedRepInfo = new RepositoryInfo();
			clonedRepInfo.Id = Id;
			clonedRepInfo.Type = Type;
			clonedRepInfo.Name = Name;
			// Copies the resolved Server, not the raw field, so the clone keeps today's default
			// even if the locator's default changes.
			clonedRepInfo.mServer = Server;
			clonedRepInfo.Owner = Owner;
			clonedRepInfo.GUID = GUID;

			return clonedRepInfo;
		}
    
		public RepositorySpec GetRepSpec()
		{
			return RepositorySpec.BuildFromNameAndResolvedServer(Name, Server);
		}

		/// <summary>
		/// A repository deleted on the cloud keeps its row under its name with this prefix, the
		/// same mark the storage puts on a deleted repository's folder.
		/// </summary>
		public const string DELETED_NAME_PREFIX = "deleted_";

		public static bool IsDeleted(RepositoryInfo repInfo)
		{
			return repInfo != null && IsDeleted(repInfo.Name);
		}

		public static bool IsDeleted(string repositoryName)
		{
			return repositoryName != null && repositoryName.StartsWith(DELETED_NAME_PREFIX, StringComparison.Ordinal);
		}

		/// <summary>
		/// Unlike IsDeleted(RepositoryInfo), a null repInfo throws here.
		/// </summary>
		public static string GetRepoCleanNameIfDeleted(RepositoryInfo repInfo)
		{
			return GetRepoCleanNameIfDeleted(repInfo.Name);
		}

		/// <summary>
		/// "deleted_foo" becomes "foo"; the match is ordinal and case-sensitive, so "Deleted_foo"
		/// is returned unchanged.
		/// </summary>
		public static string GetRepoCleanNameIfDeleted(string repositoryName)
		{
			return IsDeleted(repositoryName) ?
				repositoryName.Substring(DELETED_NAME_PREFIX.Length) : repositoryName;
		}
	}

	[System.Serializable]
	public class ChangesetInfo : RepObjectInfo
	{
		public const long NO_CHANGESET_ID = -1;

		public long ChangesetId;
		public long BranchId;

		public long RootRevId;
		public long ParentId;

    public bool bIsComplete;
	}

	[System.Serializable]
	public class ChangesetTreeNode
	{
		Codice.CM.Common.ChangesetInfo mChangesetInfo;

		public IList Children;
		public ChangesetTreeNode Parent;

		public ChangesetTreeNode(Codice.CM.Common.ChangesetInfo csetInfo)
		{
			mChangesetInfo = csetInfo;
		}

		public long Id
		{
			get
			{
				return mChangesetInfo.Id;
			}
		}

		public Guid GUID
		{
			get
			{
				return mChangesetInfo.GUID;
			}
		}

		public long ChangesetId
		{
			get
			{
				return mChangesetInfo.ChangesetId;
			}
		}

		public long ParentId
		{
			get
			{
				return mChangesetInfo.ParentId;
			}
		}
	}
}
