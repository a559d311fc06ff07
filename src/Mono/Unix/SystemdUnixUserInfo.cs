using System.Collections.Generic;
using Mono.Unix.Native;

namespace Mono.Unix {
	/// <summary>
	/// Information about local system users
	/// </summary>
	public static class SystemdUnixUserInfo
	{
		/// <summary>
		/// Gets the collection of local user accounts
		/// </summary>
		/// <returns>An array of local <see cref="UnixUserInfo"/> infos representing the local system users</returns>
		/// <exception cref="UnixIOException">Operation failed</exception>
		public static UnixUserInfo[] GetLocalUsers()
		{
			var list = new List<UnixUserInfo>();
			// The set/get/endpwent calls share one process-wide cursor, so the lock stops
			// concurrent callers from skipping or repeating users.
			lock (mSyncLock) {
				int result = Syscall.setpwent ();
				if (result != 0)
					UnixMarshal.ThrowExceptionForLastError ();
				try {
					Native.Passwd p;
					while ((p = Syscall.getpwent()) != null)
						list.Add (new UnixUserInfo (p));
					// getpwent returns null both at the end and on failure; errno 0 or ENOENT
					// means a normal end, and anything else is raised.
					switch (Stdlib.GetLastError()) {
						case 0:
						case Errno.ENOENT:
							break;
						default:
							UnixMarshal.ThrowExceptionForLastError();
							break;
					}
				} finally {
					Syscall.endpwent ();
				}
			}
			return list.ToArray();
		}

		private static readonly object mSyncLock = new object ();
	}
}
