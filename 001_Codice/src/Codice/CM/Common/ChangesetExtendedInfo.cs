using System;

namespace PlasticPipe5.Codice.CM.Common
{
	[Serializable] 
	public class ChangesetExtendedInfo : ChangesetInfo
	{				
		public string BranchName;				
	}
}
