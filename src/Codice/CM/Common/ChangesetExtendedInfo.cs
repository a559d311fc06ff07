/*
 * Changeset record that also carries the name of its branch and serializes like its base.
 */
using System;

namespace Codice.CM.Common
{
	[Serializable] 
	public class ChangesetExtendedInfo : ChangesetInfo
	{				
		public string BranchName;				
	}
}
