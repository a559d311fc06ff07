/*
 * Tests the server's admin commands: readonly enter, leave and status, backup enter and leave for
 * one repository, and invalid commands. Each test starts its own SecondServer whose repository
 * server is owned by the test user. Writes are probed with ResetRepositoryDateIfEmpty, and reads
 * with an attribute lookup.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Server.Tests.Start;
using Xunit;

using static Server.Tests.Replication.ReplicationTests;

namespace Server.Tests.Replication
{
    /// <summary>
    /// In the "Server" collection, so it doesn't run in parallel with the other server tests.
    /// </summary>
    [Collection("Server")]
    public class ReadOnlyTests
    {
        [Fact]
        public void AWriteIsRefusedWhileTheServerIsReadOnly()
        {
            // Disposing the second server at the end of the using block ends it with the test.
            using (SecondServer other = NewServerOwnedByTheTestUser())
            {
                RepositoryInfo rep = NewRepository(other);
                IInfoHandler info = Remote<IInfoHandler>(other.Port);

                info.ExecuteAdminCommand("readonly enter");
                // The status command reports "active" once read-only mode is entered.
                Assert.Equal("active", info.ExecuteAdminCommand("readonly status"));
                Exception error = Assert.ThrowsAny<Exception>(() => ResetDate(other.Port, rep));
                Assert.Contains("The server is in read-only mode", error.Message);

                info.ExecuteAdminCommand("readonly leave");
                // After leaving read-only mode the same write succeeds, showing the leave took
                // effect.
                ResetDate(other.Port, rep);
            }
        }

        [Fact]
        public void AnAttributeIsFoundByNameWhileTheServerIsReadOnly()
        {
            using (SecondServer other = NewServerOwnedByTheTestUser())
            {
                RepositoryInfo rep = NewRepository(other);
                IAttributeHandler attributes = Remote<IAttributeHandler>(other.Port);
                // The attribute is created before read-only mode is entered, because creating it
                // is a write.
                attributes.CreateAttribute(rep.Id, new AttributeInfo { RepId = rep.Id, Name = "status" });
                IInfoHandler info = Remote<IInfoHandler>(other.Port);

                info.ExecuteAdminCommand("readonly enter");
                // A lookup by name is a read, so it still succeeds in read-only mode.
                Assert.Equal("status", attributes.GetAttributeInfoByName(rep.Id, "status").Name);
                // Read-only mode is left before the server is disposed.
                info.ExecuteAdminCommand("readonly leave");
            }
        }

        [Fact]
        public void AWriteIsRefusedWhileItsRepositoryIsInBackupMode()
        {
            using (SecondServer other = NewServerOwnedByTheTestUser())
            {
                RepositoryInfo rep = NewRepository(other);
                RepositoryInfo otherRep = NewRepository(other);
                IInfoHandler info = Remote<IInfoHandler>(other.Port);

                // Backup mode is entered for rep only.
                info.ExecuteAdminCommand("backup enter " + rep.Name);
                // The write waits the configured 200 ms for the backup to end and is then refused.
                Exception error = Assert.ThrowsAny<Exception>(() => ResetDate(other.Port, rep));
                Assert.Contains("BACKUP_IN_PROGRESS", error.Message);
                // The other repository isn't in backup mode, so its write succeeds.
                ResetDate(other.Port, otherRep);

                info.ExecuteAdminCommand("backup leave " + rep.Name);
                // After the backup is left, the write on rep succeeds.
                ResetDate(other.Port, rep);
            }
        }

        [Fact]
        public void AnAdminCommandOnAnUnknownActionOrRepositoryIsRefused()
        {
            using (SecondServer other = NewServerOwnedByTheTestUser())
            {
                RepositoryInfo rep = NewRepository(other);
                IInfoHandler info = Remote<IInfoHandler>(other.Port);

                // An unknown readonly action, an unknown repository, an unknown backup action and
                // an unknown command each fail with their own message.
                Assert.Contains("ADMIN_CMD_READONLY_INVALID_ACTION",
                    Assert.ThrowsAny<Exception>(() => info.ExecuteAdminCommand("readonly sideways")).Message);
                Assert.Contains("was not found",
                    Assert.ThrowsAny<Exception>(() => info.ExecuteAdminCommand("backup enter nosuchrep")).Message);
                Assert.Contains("is not valid for backup command",
                    Assert.ThrowsAny<Exception>(() => info.ExecuteAdminCommand("backup sideways " + rep.Name)).Message);
                Assert.Contains("ADMIN_COMMAND_NOT_VALID",
                    Assert.ThrowsAny<Exception>(() => info.ExecuteAdminCommand("shutdown now")).Message);
                // None of the refused commands changed the mode, so the status is still
                // "inactive".
                Assert.Equal("inactive", info.ExecuteAdminCommand("readonly status"));
            }
        }

        // The administrator of a server is the owner of its repository server: the test user.
        // A write waits 200 ms for a backup to end.
        static SecondServer NewServerOwnedByTheTestUser()
        {
            // Keeps the wait of a refused write short.
            SecondServer result = new SecondServer(serverConf:
                "<BackupFinishTimeoutForWriteOperationsMillis>200</BackupFinishTimeoutForWriteOperationsMillis>");
            // Makes the test's credentials user the owner of the repository server.
            Remote<ISecurityHandler>(result.Port).SetOwner(
                Remote<IRepositoryHandler>(result.Port).GetRepositoryServerInfo(),
                Credentials().User);
            return result;
        }

        static RepositoryInfo NewRepository(SecondServer server)
        {
            // Every repository gets a new name from NewName.
            return Remote<IRepositoryHandler>(server.Port).CreateRepository(NewName("ro"), RepositoryType.VCS);
        }

        static void ResetDate(int port, RepositoryInfo rep)
        {
            // Resetting the repository date is the write these tests use to probe the modes.
            Remote<IItemHandler>(port).ResetRepositoryDateIfEmpty(rep.Id, (ulong)DateTime.UtcNow.Ticks);
        }
    }
}
