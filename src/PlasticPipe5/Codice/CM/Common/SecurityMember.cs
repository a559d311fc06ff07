/*
 * Serializable security member identified by name, plus a table of old-to-new name pairs for
 * renaming.
 */
namespace PlasticPipe5.Codice.CM.Common
{
	using System;

	[Serializable]
	public class SecurityMember
	{
		public SecurityMember (string name, bool isGroup)
		{
			Name = name;
			IsGroup = isGroup;
		}

		public string Name;
		public bool IsGroup;

		public override bool Equals(object obj)
		{
			// Equality ignores IsGroup, so a user and a group with the same name compare equal;
			// string.Compare here is culture-sensitive and case-sensitive.
			if (obj is SecurityMember)
			{
				if (string.Compare(Name, ((SecurityMember) obj).Name) == 0)
					return true;
				else
					return false;			
			}
			else
				return false;
		}

		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}
	}

	[Serializable]
	public class SEIDTranslationTable
	{
		public SEIDTranslationEntry[] Entries;
	}

	[Serializable]
	public class SEIDTranslationEntry
	{
		public string OldName;
		public string NewName;
	}
}
