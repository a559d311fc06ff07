/*
 * Hands out one lock per organization id, and server configuration decides which kind. A single
 * instance gets in-process Monitor locks, and several server instances get file-based locks under
 * the shared folder. Each implementation builds a lock the first time an orgId is used and keeps
 * it for the object's lifetime, so Acquire and Release for the same id reach the same lock. Both
 * lock kinds rest on Monitor, so callers pair Acquire and Release for an orgId on the same thread.
 */
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.CM.Server
{
    public static class LockPerOrganization
    {
        public static ILockPerOrganization Build(string name)
        {
            // A multi-instance server needs locks that other processes can see, so it gets file
            // locks in the shared folder; otherwise memory locks are used.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                return BuildForMultiInstance(name, ShareFolder.Get());
            }

            return BuildForSingleInstance();
        }

        public static ILockPerOrganization BuildForSingleInstance()
        {
            return new StandardLockPerOrganization();
        }

        public static ILockPerOrganization BuildForMultiInstance(
            string name, ShareFolder shareFolder)
        {
            return new MultiInstanceLockPerOrganization(name, shareFolder);
        }

        class StandardLockPerOrganization : ILockPerOrganization
        {
            void ILockPerOrganization.Acquire(uint orgId)
            {
                GetOrBuild(orgId).Acquire();
            }

            void ILockPerOrganization.Release(uint orgId)
            {
                GetOrBuild(orgId).Release();
            }

            /// <summary>
            /// The lookup locks the dictionary, so two threads asking for a new orgId at once get
            /// the same lock object; entries are never removed. A Release with no earlier Acquire
            /// also comes here: it builds a fresh lock and then releases a lock it does not hold.
            /// </summary>
            ILock GetOrBuild(uint orgId)
            {
                lock(mMultiInstanceLocksCache)
                {
                    ILock result;

                    if (!mMultiInstanceLocksCache.TryGetValue(orgId, out result))
                    {
                        result = new StandardMemoryLock();

                        mMultiInstanceLocksCache.Add(orgId, result);
                    }

                    return result;
                }
            }

            readonly Dictionary<uint, ILock> mMultiInstanceLocksCache =
                new Dictionary<uint, ILock>();
        }

        class MultiInstanceLockPerOrganization : ILockPerOrganization
        {
            internal MultiInstanceLockPerOrganization(string name, ShareFolder shareFolder)
            {
                mName = name;
                mShareFolder = shareFolder;
            }

            void ILockPerOrganization.Acquire(uint orgId)
            {
                GetOrBuild(orgId).Acquire();
            }

            void ILockPerOrganization.Release(uint orgId)
            {
                GetOrBuild(orgId).Release();
            }

            ILock GetOrBuild(uint orgId)
            {
                lock(mMultiInstanceLocksCache)
                {
                    ILock result;

                    if (!mMultiInstanceLocksCache.TryGetValue(orgId, out result))
                    {
                        // The path comes from the shared folder for this orgId and mName, so every
                        // instance that uses the same name contends on the same file for an
                        // organization.
                        result = new MultiInstanceLock(
                            mShareFolder.GetOrganizationLockPathForObject(orgId, mName));

                        mMultiInstanceLocksCache.Add(orgId, result);
                    }

                    return result;
                }
            }

            readonly ShareFolder mShareFolder;
            readonly string mName;

            readonly Dictionary<uint, ILock> mMultiInstanceLocksCache =
                new Dictionary<uint, ILock>();
        }
    }
}
