/*
 * Serializable records for an access control list: its entries, the creator object and the lists
 * it inherits from.
 */
namespace Codice.CM.Common
{
	using System;

	[Serializable]
	public class AclInfo
	{	
		public long AclId;
		public ObjectInfo CreatorObject;
		public AclEntry[] Entries;
		public AclInfo[] Inheritance;
		public bool bSecuredObjectIsCreator;	
	}


	[Serializable]
	public class AclInheritanceEntry
	{
		public long AclId;
	}
}
