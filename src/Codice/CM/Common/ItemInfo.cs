/*
 * Serializable data records for repository objects: items, branches, revisions, markers,
 * attributes, links, directory children, object data, locks and revision specs. They are mostly
 * public fields, and many ids start at -1 until assigned. SEnumRevisionType turns EnumRevisionType
 * values into their ToString names and back by comparing against strings cached once for the type.
 * RevisionInfoCloner builds a new RevisionInfo by copying fields one at a time. BaseObjectDataInfo
 * routes its Data property through abstract GetData and SetData, and ObjectDataInfo backs those
 * with a plain array field.
 */
using System;
using Codice.Utils;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common
{
  [System.Serializable]
  public class ItemInfo : RepObjectInfo
  {
    public string Name;
    public EnumItemType Type;

    public ItemInfo() {	}

    /// <summary>
    /// The parameter Id hides the inherited member, so this.Id is needed to assign the field
    /// instead of the argument to itself.
    /// </summary>
    public ItemInfo(RepId repId, long Id, 
      string name, EnumItemType type, string comment)
    {
      RepId = repId;
      this.Id = Id;
      Name = name;
      Type = type;
      Comment = comment;
    }
  }

  [System.Serializable]
	public class BranchInfo : RepObjectInfo, IBranchNameResolverData
  {
    public string Name;
    /// <summary>
    /// ParentBranch and Changeset start at -1 until assigned; ParentBranchId returns ParentBranch
    /// unchanged.
    /// </summary>
    public long ParentBranch = -1;
		public bool IsSmart=false;
		public long Changeset = -1;
    
    public BranchInfo() {}
    public BranchInfo(string BranchName) { Name = BranchName; }

    /// <summary>
    /// BranchName reads and writes the Name field itself, so the two can never hold different
    /// values.
    /// </summary>
    public string BranchName { get { return Name; } set { Name = value; } }

    public long ParentBranchId { get { return ParentBranch; } }

    /// <summary>
    /// BranchId is the inherited Id under another name.
    /// </summary>
    public long BranchId { get { return Id; } }
  }

	public class SEnumRevisionType
	{
		/// <summary>
		/// The names are computed once from enum ToString, e.g. "enTextFile", so Get and GetString
		/// compare and return these same cached strings.
		/// </summary>
		static readonly string  senDirectory = EnumRevisionType.enDirectory.ToString();
		static readonly string  senTextFile =  EnumRevisionType.enTextFile.ToString();
		static readonly string  senBinaryFile =  EnumRevisionType.enBinaryFile.ToString();
    static readonly string  senSymLink =  EnumRevisionType.enSymLink.ToString();

		/// <summary>
		/// For an unlisted string, including null, the assertion fails; if execution continues,
		/// enDirectory is returned as a fallback.
		/// </summary>
		public static EnumRevisionType Get(string type)
		{
			if (type == senDirectory)
				return EnumRevisionType.enDirectory;
			else if (type == senTextFile)
				return  EnumRevisionType.enTextFile;
			else if (type == senBinaryFile)
				return EnumRevisionType.enBinaryFile;
      else if (type == senSymLink)
        return EnumRevisionType.enSymLink;

			CmAssert.AssertTrue(false);
			return EnumRevisionType.enDirectory;
		}

		/// <summary>
		/// Inverse of Get: an enum value outside the four cases fails the assertion and yields an
		/// empty string.
		/// </summary>
		public static string GetString(EnumRevisionType type)
		{
			switch(type)
			{
				case EnumRevisionType.enDirectory:
					return senDirectory;
				case EnumRevisionType.enBinaryFile:
					return senBinaryFile;
				case EnumRevisionType.enTextFile:
					return senTextFile;
        case EnumRevisionType.enSymLink:
          return senSymLink;
                default:
                    CmAssert.AssertTrue(false);
                    return "";
			}
		}
	}
	
	[System.Serializable]
	public class RevisionInfo : RepObjectInfo
	{
		public EnumRevisionType Type;
		public long Size;
		public HashInfo Hash;
		public long Changeset;

		/// <summary>
		/// Backed by the private bCheckedOut field, which ChangesetToString reads directly, so an
		/// override of this property does not change that method's output.
		/// </summary>
		public virtual bool CheckedOut 
		{ 
			get	{ return bCheckedOut; }
			set { bCheckedOut = value; }
		}

		/// <summary>
		/// Returns "CO" while checked out, otherwise the changeset number as text, e.g. 42 gives
		/// "42".
		/// </summary>
		public string ChangesetToString()
		{
			if (bCheckedOut)
				return "CO";

			return Changeset.ToString();
		}

		public long ItemId = -1;
		public long ParentId = -1;
		public long BranchId = -1;

		private bool bCheckedOut = false;
	}

	public class RevisionInfoCloner
	{
		/// <summary>
		/// Null input gives null. The result is always a plain RevisionInfo, whatever the runtime
		/// type of the source, and any field not listed here is left at its default in the copy.
		/// </summary>
		public static RevisionInfo CloneRevision(RevisionInfo revInfo)
		{
			if (revInfo == null)
				return null;

			RevisionInfo clonedRevInfo = new RevisionInfo();

			clonedRevInfo.BranchId = revInfo.BranchId;
			clonedRevInfo.Changeset = revInfo.Changeset;
			clonedRevInfo.CheckedOut = revInfo.CheckedOut;
			clonedRevInfo.Comment = revInfo.Comment;
			clonedRevInfo.FIdAcl = revInfo.FIdAcl;
			clonedRevInfo.FIdOwner = revInfo.FIdOwner;
			clonedRevInfo.GUID = revInfo.GUID;
			// Hash is assigned as is, so if HashInfo is a class the clone and the source share the
			// same instance.
			clonedRevInfo.Hash = revInfo.Hash;
			clonedRevInfo.Id = revInfo.Id;
			clonedRevInfo.ItemId = revInfo.ItemId;
			clonedRevInfo.Owner = revInfo.Owner;
			clonedRevInfo.ParentId = revInfo.ParentId;
			clonedRevInfo.RepId = revInfo.RepId;
			clonedRevInfo.Size = revInfo.Size;
			clonedRevInfo.Type = revInfo.Type;
			clonedRevInfo.UtcTimeStamp = revInfo.UtcTimeStamp;

			return clonedRevInfo;
		}
	}

	[System.Serializable]
	public class MarkerInfo : RepObjectInfo
	{
		public string Name;
		public long Changeset;
	}

	[System.Serializable]
	public class MarkerExtendedInfo : MarkerInfo
	{
		public long BranchId;
		public string BranchName;
	}

	[System.Serializable]
	public class AttributeInfo : RepObjectInfo
	{
		public string Name;

		public override string ToString()
		{
			return Name;
		}
	}

	[System.Serializable]
	public class AttributeRealizationInfo : RepObjectInfo
	{
		public long IdAttribute;
		/// <summary>
		/// SourceObject and the attribute's id and name are stored side by side and are not checked
		/// against each other.
		/// </summary>
		public RepObjectInfo SourceObject;

		public string AttributeName;
		public string Value;
	}

	
	[System.Serializable]
	public class LinkInfo : RepObjectInfo
	{
		public string Name;
	}

	[System.Serializable]
	public class LinkRealizationInfo : RepObjectInfo
	{
		public long IdLink;
		public string LinkName;

		public RepObjectInfo SourceObject;
		public RepObjectInfo DestinationObject;
	}

	[System.Serializable]
	public class MergeLinkRealizationInfo : LinkRealizationInfo
	{
		/// <summary>
		/// Adds a third object to the source and destination pair of a link realization.
		/// </summary>
		public RepObjectInfo BaseObject;
	}

	[System.Serializable]
	public class ChildItem
	{
		public string Name;
		public bool IsDirectory;
		/// <summary>
		/// -1 marks a revision or item id that was not given; the four-argument constructor leaves
		/// FileItemId at -1.
		/// </summary>
		public long DirectoryRevisionId = -1;
		public long FileRevisionId = -1;
    public long FileItemId = -1;
		public int ItemFSProtection = -1;

		public ChildItem()
		{
		}

		public ChildItem(string name, long dirRevId, long revId, int itemFSProtection)
		{
			Name = name;
			DirectoryRevisionId = dirRevId;
			FileRevisionId = revId;
			ItemFSProtection = itemFSProtection;
		}

		/// <summary>
		/// Runs the four-argument constructor first, then adds the item id.
		/// </summary>
		public ChildItem(string name, long dirRevId, long revId, long itemId, int itemFSProtection) :
			this(name, dirRevId, revId, itemFSProtection)
		{
			FileItemId = itemId;
		}
	}

	[System.Serializable]
	public class ChildXlink : ChildItem
	{
		public CM.Common.Tree.Xlink Xlink;

		public ChildXlink() 
		{ 
			IsDirectory = false;
		}

		/// <summary>
		/// Passes -1 as the file revision id; xlink.Name is read before the body runs, so a null
		/// xlink throws NullReferenceException.
		/// </summary>
		public ChildXlink(CM.Common.Tree.Xlink xlink, long dirRevId, int itemFSProtection) :
			base(xlink.Name, dirRevId, -1, itemFSProtection)
		{ 
			IsDirectory = false;
			Xlink = xlink;
		}

		public static bool IsChildXlinkInfo(ChildItem childItem)
		{
			return (childItem as ChildXlink) != null;
		}

		public static Codice.CM.Common.Tree.Xlink GetXlink(ChildItem childItem)
		{
			// For any ChildItem that is not a ChildXlink, the cast yields null and reading Xlink
			// throws; IsChildXlinkInfo tells whether the call will succeed.
			return (childItem as ChildXlink).Xlink;
		}
	}

	#region ObjectDataInfo
		
	[System.Serializable]
	public abstract class BaseObjectDataInfo : ObjectInfo
	{
		public long Id = -1;
		
		public bool bLastSegment;
		public EnumCompressionType CompressionType = EnumCompressionType.None;
		public EnumDataType DataType = EnumDataType.enData;
		
		protected abstract byte[] GetData();
		protected abstract void SetData(byte[] data);
		
		protected BaseObjectDataInfo()
		{
		}
		
		public byte[] Data 
		{
			get { return GetData(); }
			set { SetData(value); }
		}
	
	}
	
	[System.Serializable]
	public class ObjectDataInfo : BaseObjectDataInfo
	{
		public bool bBinary;
	
		/// <summary>
		/// The setter keeps the caller's array reference, so later changes to that array show
		/// through Data.
		/// </summary>
		public byte[] mData;

		protected override byte[] GetData()
		{
			return mData;
		}
		
		protected override void SetData(byte[] data)
		{
			mData = data;
		}
	}

	#endregion
	


	[System.Serializable]
	public class LockItem
	{
		public LockItem(System.Guid itemGuid, string cmPath)
		{
			mItemGuid = itemGuid;
			mCmPath = cmPath;
		}

		public Guid ItemGuid { get { return mItemGuid; } }

		public string CmPath { get { return mCmPath; } }

		Guid mItemGuid;
		string mCmPath;
	}

	/// <summary>
	/// A lock on an item: where it is locked (destination branch and revision), who
	/// holds it (branch and revision), its status, path, owner, workspace and time.
	/// </summary>
	[System.Serializable]
	public class LockInfo
	{
		/// <summary>
		/// Stored as a byte, with Locked as 0 and Retained as 1.
		/// </summary>
		public enum LockStatus : byte
		{
			Locked = 0,
			Retained = 1
		}

		/// <summary>
		/// Every property has a private setter, so this constructor is the only place values are
		/// set; UtcTicks is kept as raw ticks.
		/// </summary>
		public LockInfo(
			RepId repId, long itemId, Guid itemGuid,
			long destinationBranchId, long destinationRevisionId,
			long holderBranchId, long holderRevisionId,
			LockStatus status, string cmPath, string seidData,
			string wkName, Guid wkGuid, long utcTicks)
		{
			RepId = repId;
			ItemId = itemId;
			ItemGuid = itemGuid;
			DestinationBranchId = destinationBranchId;
			DestinationRevisionId = destinationRevisionId;
			HolderBranchId = holderBranchId;
			HolderRevisionId = holderRevisionId;
			Status = status;
			CmPath = cmPath;
			SEIDData = seidData;
			WkName = wkName;
			WkGuid = wkGuid;
			UtcTicks = utcTicks;
		}

		public RepId RepId { get; private set; }
		public long ItemId { get; private set; }
		public Guid ItemGuid { get; private set; }
		public long DestinationBranchId { get; private set; }
		public long DestinationRevisionId { get; private set; }
		public long HolderBranchId { get; private set; }
		public long HolderRevisionId { get; private set; }
		public LockStatus Status { get; private set; }
		public string CmPath { get; private set; }
		public string SEIDData { get; private set; }
		public string WkName { get; private set; }
		public Guid WkGuid { get; private set; }
		public long UtcTicks { get; private set; }
	}
	
	[System.Serializable]
	public class RevSpec : BaseRevSpec
	{
	  public string cmPath;
	  public string lbName;
    public string brName;
    public long itemId = -1;
    public long changesetNumber = -1;
	}
	
}
