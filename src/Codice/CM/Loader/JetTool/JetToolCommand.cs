/*
 * Dispatches one maintenance command to its handler, chosen by the first argument, and parses the
 * remaining positional arguments into the types each handler expects. Run returns 1 and prints the
 * usage text when it gets fewer than two arguments. Otherwise it returns 0, even when the command
 * name is unknown, in which case it also prints the usage text. Parse failures and missing
 * positional arguments are not caught here, so they surface as exceptions from int.Parse,
 * long.Parse or array indexing. Every handler receives the raw path in args[1] unchanged.
 */
using System;
using System.Linq;

namespace Codice.CM.Loader.JetTool
{
    internal class JetToolCommand
    {
        /// <summary>
        /// args[0] is the command name and args[1] is the first operand, almost always a path.
        /// Later operands are read by position, so a case that indexes args[3] needs at least four
        /// arguments.
        /// </summary>
        internal static int Run(string[]args)
        {
            // No command runs with only its name, so anything shorter than name plus one operand
            // is rejected before the switch.
            if (args.Length < 2)
            {
                Usage();
                return 1;
            }

            string cmd = args[0];
            // The match is an exact, case-sensitive string comparison, so "DataIntegrity" falls to
            // the default case.
            switch (cmd)
            {
                case "blobindexintegrity":
                    // The optional third argument is the blob file size. When it is absent, -1 is
                    // passed. For example, "blobindexintegrity /data 1073741824" passes
                    // 1073741824.
                    BlobsIndex.CheckIntegrity(args[1], args.Length < 3 ? -1 : long.Parse(args[2]));
                    break;
                case "cleanaclentries":
                    Acl.CleanAclEntriesForRepo(args[1]);
                    break;
                case "concurrencytest":
                    // Passes the operand that the usage text lists as read or write.
                    TestConcurrentReadWrite.Run(args.Length < 2 ? null : args[1]);
                    break;
                case "dataintegrity":
                    RevisionDataIntegrity.CheckMissingDataForRevisions(args[1]);
                    break;
                case "clouddataintegrity":
                    // args[2] must parse as an unsigned org id and args[3] names the storage
                    // provider. Everything from index 4 on, such as --bucket=... options, is
                    // forwarded as one array.
                    RevisionDataIntegrity.CheckMissingRevisionDataForCloud(args[1], uint.Parse(args[2]), args[3], args.Skip(4).ToArray());
                    break;
                case "cloudsmallfilessizeintegrity":
                    // Uses the same argument layout as clouddataintegrity: path, org id, provider,
                    // then the remaining options.
                    RevisionDataIntegrity.CheckSmallFilesDataSizeForCloud(args[1], uint.Parse(args[2]), args[3], args.Skip(4).ToArray());
                    break;
                case "duplicatedguids":
                    DuplicatedGuid.Find(args[1]);
                    break;
                case "duplicatedseids":
                    Seid.FindDuplicated(args[1]);
                    break;
                case "editsequence":
                    // The value is parsed before the sequence file is touched, so a non-numeric
                    // value throws without editing anything.
                    int value = int.Parse(args[2]);
                    Sequences.Edit(args[1], value);
                    break;
                case "extractblobs":
                    // A buffer pool is built only for this command, with both size arguments set
                    // to 8 * 1024 * 1024 = 8,388,608 bytes.
                    Codice.Utils.Buffers.FlexibleBufferPool flexibleBufferPool =
                        Codice.Utils.Buffers.FlexibleBufferPool.BuildPool(8 * 1024 * 1024,
                            8 * 1024 * 1024, null, null);
                    // The blob file size is read only when there are exactly four arguments.
                    // "extractblobs repo dest 1024" gives 1024, while three arguments give -1.
                    long maxBlobFile = args.Length == 4 ? int.Parse(args[3]) : -1;
                    Blob.ExtractAllTo(
                        args[1],
                        args[2],
                        maxBlobFile,
                        flexibleBufferPool);
                    break;
                case "listseids":
                    Seid.List(args[1]);
                    break;
                case "listsequences":
                    Sequences.List(args[1]);
                    break;
                case "lookfordeletedcsets":
                    Changeset.LookForDeleted(args[1]);
                    break;
                case "lookfordeletedrevs":
                    Revision.LookForDeleted(args[1]);
                    break;
                case "printaclentries":
                    Acl.PrintAclEntries(args[1]);
                    break;
                case "printdirchildren":
                    Tree.PrintDirChildren(args[1], int.Parse(args[2]));
                    break;
                case "replicationsources":
                    // The subcommand is tested with two independent ifs, so an unrecognised
                    // subcommand does nothing and Run still returns 0.
                    if (args[1] == "read")
                        ReplicationSource.Read(args[2]);
                    if (args[1] == "replaceserver")
                        ReplicationSource.ReplaceServer(args[2], args[3], args[4]);
                    break;
                case "repositoriesstats":
                    // The organisation filter applies only when exactly four arguments are given;
                    // otherwise it is null and no filter is passed.
                    string orgGuidFilter = args.Length == 4 ? args[3] : null;
                    if (args[1] == "types")
                        CalculateRepositoriesStats.CalculateTypes(args[2], orgGuidFilter);
                    if (args[1] == "usage")
                        CalculateRepositoriesStats.CalculateUsage(args[2], orgGuidFilter);
                    break;
                case "rmblobindexentry":
                    BlobsIndex.DeleteIndexEntry(args[1], long.Parse(args[2]));
                    break;
                case "rmwrongblobindexentries":
                    BlobsIndex.DeleteWrongIndexEntries(args[1], args.Length < 3 ? -1 : long.Parse(args[2]));
                    break;
                case "restoreblobindexentries":
                    // Arguments 2 through 5 are required. The seventh argument is optional and
                    // defaults to -1. Each run gets its own 8 MiB pool, built as in extractblobs.
                    BlobsIndex.RestoreIndexEntries(
                        args[1],
                        long.Parse(args[2]),
                        long.Parse(args[3]),
                        int.Parse(args[4]),
                        int.Parse(args[5]),
                        args.Length < 7 ? -1 : long.Parse(args[6]),
                        Codice.Utils.Buffers.FlexibleBufferPool.BuildPool(8 * 1024 * 1024,
                            8 * 1024 * 1024, null, null));
                    break;
                case "rmlabelrow":
                    // args[2] is the byte offset of the row in the labels data file, which
                    // Label.Delete validates against the row layout.
                    Label.Delete(args[1], long.Parse(args[2]));
                    break;
                case "setfilelength":
                    // With only the path, -1 is passed as the length; otherwise args[2] is parsed
                    // as the new length.
                    FileLength.Set(args[1], args.Length == 2 ? -1 : long.Parse(args[2]));
                    break;
                case "setlockedfileslength":
                    LockedStorageFileAvailableLengthUpdater.Update(args[1]);
                    break;
                case "testchildrenread":
                    ChildrenReadTest.ReadChildren(args[1]);
                    break;
                case "updatebranchhead":
                    FieldsUpdater.EditBranchHead(args[1], int.Parse(args[2]), int.Parse(args[3]));
                    break;
                case "updatechangesetid":
                    FieldsUpdater.UpdateChangesetIdByObjId(args[1], int.Parse(args[2]), int.Parse(args[3]));
                    break;
                case "updatechangesetparentid":
                    FieldsUpdater.UpdateChangesetParentIdByObjId(args[1], int.Parse(args[2]), int.Parse(args[3]));
                    break;
                case "updatechildrev":
                    FieldsUpdater.UpdateChildRevision(args[1], int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]));
                    break;
                case "updatecsetbranch":
                    FieldsUpdater.EditChangesetBranch(args[1], int.Parse(args[2]), int.Parse(args[3]));
                    break;
                case "updatecsetrootrev":
                    FieldsUpdater.UpdateChangesetRootRevision(args[1], int.Parse(args[2]), int.Parse(args[3]));
                    break;
                case "updatedbversion":
                    // The version is a short. When no version is given, -1 is passed as a short
                    // literal, because the conditional needs both branches typed short.
                    DbVersion.Update(args[1], args.Length < 3 ? (short)-1 : short.Parse(args[2]));
                    break;
                case "updatefileversion":
                    FileVersion.Update(args[1], args.Length < 3 ? (short)-1 : short.Parse(args[2]));
                    break;
                case "updateobjectid":
                    // The order follows the usage line: args[2] is the new id, parsed as int, and
                    // args[3] is the byte offset, parsed as long.
                    FieldsUpdater.EditObjectId(args[1], int.Parse(args[2]), long.Parse(args[3]));
                    break;
                case "updaterepositoryguids":
                    RepositoriesGuidUpdater.Update(args[1]);
                    break;
                case "updaterevision":
                    RevisionRowUpdater.Update(args[1]);
                    break;
                case "updaterevisionssize":
                    FieldsUpdater.EditRevisionSize(args[1], long.Parse(args[2]));
                    break;
                case "updateseidactive":
                    // bool.Parse accepts "true" or "false" in any letter case and throws on
                    // anything else, such as "1".
                    Seid.UpdateSeidActive(args[1], int.Parse(args[2]), bool.Parse(args[3]));
                    break;
                case "updateseiddata":
                    Seid.UpdateSeidData(args[1], int.Parse(args[2]), args[3]);
                    break;
                case "updateserverowner":
                    // The path is passed along with args[2] parsed as an int.
                    ServerOwner.Update(args[1], int.Parse(args[2]));
                    break;
                case "validatecsetrootrevs":
                    Changeset.ValidateRootRevisions(args[1]);
                    break;
                case "validatecsetowners":
                    Changeset.ValidateChangesetOwnersOnRepository(args[1]);
                    break;
                case "validatebranchheads":
                    Branch.ValidateHeads(args[1]);
                    break;
                case "validatelabelnames":
                    Label.ValidateNames(args[1]);
                    break;
                case "validaterevisionindex":
                    Revision.ValidateIndex(args[1]);
                    break;
                case "validatetreerevs":
                    Tree.ValidateRevisions(args[1]);
                    break;
                default:
                    // An unknown command prints the help text but does not set an error code.
                    Usage();
                    break;
            }
            return 0;
        }

        /// <summary>
        /// The help text is written by hand and is not generated from the switch above, so each new
        /// case needs its own line here. Angle brackets mark required operands, square brackets
        /// optional ones, and a pipe separates alternatives.
        /// </summary>
        static void Usage()
        {
            Console.WriteLine("Usage: plasticd jettool <command> <commad_params>");
            Console.WriteLine();
            Console.WriteLine("Available commands:");
            Console.WriteLine("* blobindexintegrity <basepath | repobasepath> [blobfilesize]");
            Console.WriteLine("* cleanaclentries <repobasepath>");
            Console.WriteLine("* concurrencytest <read | write>");
            Console.WriteLine("* dataintegrity <repobasepath>");
            Console.WriteLine("* clouddataintegrity <basepath | repobasepath> <orgId> google " +
                "--bucket=<bucket_name> - data-" +
                "-keyfile=<key_file>");
            Console.WriteLine("* duplicatedguids <basepath | repobasepath>");
            Console.WriteLine("* duplicatedseids <basepath | repobasepath>");
            Console.WriteLine("* editsequence <repobasepath> <seq_value>");
            Console.WriteLine("* extractblobs <repobasepath> <destinationpath> [blobfilesize]");
            Console.WriteLine("* listsequences <repobasepath>");
            Console.WriteLine("* listseids <seidsfilepath>");
            Console.WriteLine("* lookfordeletedcsets <basepath | repobasepath>");
            Console.WriteLine("* lookfordeletedrevs <basepath | repobasepath>");
            Console.WriteLine("* printaclentries <basepath | repobasepath>");
            Console.WriteLine("* printdirchildren <repobasepath> <dirRevId>");
            Console.WriteLine("* replicationsources read <filepath>");
            Console.WriteLine("* replicationsources replaceserver <filepath> <old_server> <new_server>");
            Console.WriteLine("* repositoriesstats <types|usage> <jet_base_path> <copy_of_organizations_file>");
            Console.WriteLine("* rmblobindexentry <blobindexpath> <indexentryoffset>");
            Console.WriteLine("* rmlabelrow <labelsdatapath> <labelentryoffset>");
            Console.WriteLine("* rmwrongblobindexentries repobasepath [blobfilesize]");
            Console.WriteLine("* setfilelength <filepath> [length]");
            Console.WriteLine("* setlockedfileslength <basepath>");
            Console.WriteLine("* updatebranchhead <filepath> <brId> <newHead>");
            Console.WriteLine("* updatechangesetid <filepath> <objId> <newcsetId>");
            Console.WriteLine("* updatechangesetparentid <filepath> <objId> <newparentcsetId>");
            Console.WriteLine("* updatechildrev <repopath> <dirRevId> <oldChildRevId> <newChildRevId>");
            Console.WriteLine("* updatecsetbranch <filepath> <csetId> <brId>");
            Console.WriteLine("* updatecsetrootrev <filepath> <csetId> <revId>");
            Console.WriteLine("* updatedbversion <dbinfopath> [newversion]");
            Console.WriteLine("* updatefileversion <filepath> [newversion]");
            Console.WriteLine("* updateobjectid <filepath> <newId> <offset>");
            Console.WriteLine("* updaterepositoryguids <basepath>");
            Console.WriteLine("* updaterevision <repobasepath>");
            Console.WriteLine("* updaterevisionssize <file> <newSize>");
            Console.WriteLine("* updateseidactive <file> <seidId> <newIsActive>");
            Console.WriteLine("* updateseiddata <file> <seidId> <newSeidData>");
            Console.WriteLine("* updateserverowner <repositoriesinfopath>");
            Console.WriteLine("* validatebranchheads <basepath | repobasepath>");
            Console.WriteLine("* validatecsetrootrevs <basepath | repobasepath>");
            Console.WriteLine("* validatecsetowners <repobasepath>");
            Console.WriteLine("* validatelabelnames <repobasepath>");
            Console.WriteLine("* validaterevisionindex <basepath | repobasepath>");
            Console.WriteLine("* validatetreerevs <basepath | repobasepath>");
        }
    }
}
