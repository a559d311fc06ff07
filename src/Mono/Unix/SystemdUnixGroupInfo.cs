using System.Collections.Generic;
using Mono.Unix.Native;

namespace Mono.Unix {
	/// <summary>
	/// Information about system groups
	/// </summary>
	public static class SystemdUnixGroupInfo
	{
		/// <summary>
		/// Gets the collection of local group accounts
		/// </summary>
		/// <returns>An array of local <see cref="UnixGroupInfo"/> infos representing the local system groups</returns>
		/// <exception cref="UnixIOException">Operation failed</exception>
		public static UnixGroupInfo[] GetLocalGroups()
		{
			var list = new List<UnixGroupInfo>();
			// The set/get/endgrent calls share one process-wide cursor, so the lock stops
			// concurrent callers from skipping or repeating groups.
			lock (mSyncLock) {
				int result = Syscall.setgrent ();
				if (result != 0)
					UnixMarshal.ThrowExceptionForLastError ();
				try {
					Native.Group g;
					while ((g = Syscall.getgrent()) != null) {
						list.Add (new UnixGroupInfo (g));
					}
					// getgrent returns null both at the end and on failure; errno 0 or ENOENT
					// means a normal end, and anything else is raised.
					switch (Stdlib.GetLastError())
					{
						case 0:
						case Errno.ENOENT:
							break;
						default:
							UnixMarshal.ThrowExceptionForLastError();
							break;
					}
				} finally {
					Syscall.endgrent ();
				}
			}
			return list.ToArray();
		}

		private static readonly object mSyncLock = new object ();
	}
}
