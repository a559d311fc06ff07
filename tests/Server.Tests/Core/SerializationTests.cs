/*
 * Writes values with the protocol's binary writer into a MemoryStream, rewinds it, and reads them
 * back with the matching reader. Several tests add a second value after the first, or check the
 * stream position, to prove that each reader consumes exactly the bytes its writer produced. The
 * expectations also pin how empty values travel: a null comment comes back as an empty string, an
 * empty history comes back as null, and a missing filter comes back as an empty string.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.PlasticProtocol.Messages.Serialization;
using Xunit;

namespace Server.Tests.Core
{
    public class SerializationTests
    {
        [Fact]
        public void RepIdAndBranchInfoRoundTripAsTheMessagesWriteThem()
        {
            RepId repId = new RepId(7, 2);
            BranchInfo branch = new BranchInfo("/main/task001")
            {
                Id = 42,
                Comment = null,
                RepId = repId,
                ParentBranch = 3,
                Changeset = 18,
                UtcTimeStamp = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc)
            };

            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            SerializedObjectManager manager = new SerializedObjectManager(null, true, false);
            // SerializeRepId is static, while branches go through the manager instance. The read
            // side uses the same pairing.
            SerializedObjectManager.SerializeRepId(repId, writer);
            manager.SerializeBranchInfo(branch, writer);
            // A null branch is written after the real one so the reader's null path is checked in
            // the same stream.
            manager.SerializeBranchInfo(null, writer);
            writer.Flush();

            stream.Position = 0;
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            Assert.Equal(repId, SerializedObjectManager.DeserializeRepId(reader));

            BranchInfo read = (BranchInfo)manager.DeserializeBranchInfo(reader);
            Assert.Equal(42, read.Id);
            // A null comment is read back as an empty string, not as null.
            Assert.Equal(string.Empty, read.Comment);
            Assert.Equal(repId, read.RepId);
            Assert.Equal("/main/task001", read.Name);
            Assert.Equal(3, read.ParentBranch);
            Assert.Equal(18, read.Changeset);
            // Ticks are compared so the check covers the instant, not the DateTime's Kind.
            Assert.Equal(branch.UtcTimeStamp.Ticks, read.UtcTimeStamp.Ticks);

            Assert.Null(manager.DeserializeBranchInfo(reader));
            // After the null branch the stream must be fully consumed, so no writer left extra
            // bytes behind.
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void AnAccessTokenRequestWithoutDescriptionKeepsItsLifetime()
        {
            MemoryStream stream = new MemoryStream();
            // Description is left unset and only Lifetime is given.
            new CreateAccessTokenMessage { Lifetime = TimeSpan.FromDays(1) }.Serialize(new PlasticBinaryWriter(stream));

            stream.Position = 0;
            CreateAccessTokenMessage read = new CreateAccessTokenMessage();
            read.Deserialize(new PlasticBinaryReader(stream));

            // The missing description stays null, and the one-day lifetime after it is still read
            // correctly.
            Assert.Null(read.Description);
            Assert.Equal(TimeSpan.FromDays(1), read.Lifetime);
        }

        [Fact]
        public void AnEmptyHistoryLeavesTheNextValueOfTheStreamInPlace()
        {
            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            ItemHandlerMessagesSerialization.History.SerializeHistoryBaseArray(
                new HistoryBase[0], true, true, SerializeHashInfo.Options.None, writer);
            // The sentinel 7 is written directly after the empty array.
            writer.WriteInt32(7);
            writer.Flush();

            stream.Position = 0;
            PlasticBinaryReader reader = new PlasticBinaryReader(stream);
            // An empty array is read back as null.
            Assert.Null(ItemHandlerMessagesSerialization.History.DeserializeHistoryBaseArray(
                true, true, SerializeHashInfo.Options.None, reader));
            // Reading 7 next proves the empty array's encoding was consumed completely, with no
            // bytes skipped or left over.
            Assert.Equal(7, reader.ReadInt32());
        }

        [Fact]
        public void ATriggerListWithoutFilterIsSentWithAnEmptyOne()
        {
            // No Filter is set on the trigger.
            TriggerInfo trigger = new TriggerInfo
            {
                Id = 3, Name = "t", Type = EnumTriggerType.mkrep,
                EventType = EnumTriggerEventType.after, Path = "true", Owner = new SEID("tester", false)
            };

            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            // The two boolean flags are passed the same way on the write and the read side, so
            // both sides agree on the layout.
            TriggerHandlerMessagesSerialization.SerializeTriggerInfoArray(
                new TriggerInfo[] { trigger }, writer, false, true);
            writer.Flush();

            stream.Position = 0;
            TriggerInfo[] read = TriggerHandlerMessagesSerialization.DeserializeTriggerInfoArray(
                new PlasticBinaryReader(stream), false, true);
            Assert.Equal("true", Assert.Single(read).Path);
            // The unset filter arrives as an empty string.
            Assert.Equal(string.Empty, read[0].Filter);
        }

        [Fact]
        public void APathSecurityErrorIsReadBackAsOne()
        {
            MemoryStream stream = new MemoryStream();
            PlasticBinaryWriter writer = new PlasticBinaryWriter(stream);
            // The exception carries an operation, a path and a repository id.
            ExceptionSerialization.SerializeException(
                new CmPathSecurityException("write", "/src/a.c", new RepId(5, 0)), writer);
            writer.Flush();

            stream.Position = 0;
            // Deserialization must rebuild the specific exception type, not a general one.
            CmPathSecurityException read = Assert.IsType<CmPathSecurityException>(
                ExceptionSerialization.DeserializeException(new PlasticBinaryReader(stream)));
            // The path is read back through SOTDescription, and the repository id must match as
            // well.
            Assert.Equal("/src/a.c", read.SOTDescription);
            Assert.Equal(new RepId(5, 0), read.RepId);
        }
    }
}
