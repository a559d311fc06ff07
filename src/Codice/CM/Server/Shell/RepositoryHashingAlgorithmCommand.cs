/*
 * Implements a shell command that reads, sets or removes a repository's internal hashing-algorithm
 * attribute. Run parses the line's extra text into Arguments, fetches the filesystem data layer,
 * dispatches on the mode and, in its finally block, writes 0 or 1 as the command result, so early
 * returns still report one. Get and Delete find the attribute by its GUID and then its realization
 * on the changeset-zero object. Set hands the work to a separate Set routine. Every failure path
 * prints either the usage text or an "Error: " message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;

using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

using DatalayerFs;
using Codice.CM.Data;
using Codice.Utils;

namespace Codice.CM.Server.Shell
{
    public static class RepositoryHashingAlgorithmCommand
    {
        public static void Run(Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            // Starts true; each failure branch clears it, and the finally block turns it into exit
            // code 0 or 1.
            bool isSuccess = true;
            try
            {
                Arguments args = Arguments.Parse(line.ExtraInfo);
                if (args == null)
                {
                    isSuccess = false;

                    printer.Print(Arguments.GetUsage());
                    return;
                }

                // This check runs before the switch, so even Set, which does not use the data
                // layer, fails when it is null.
                FsDatalayer fsDatalayer = Datalayer.Fs();
                if (fsDatalayer == null)
                {
                    isSuccess = false;

                    printer.Print("Catastrophic: No Jet backend");
                    return;
                }

                switch (args.OperationMode)
                {
                    case Arguments.Mode.Get:
                        GetRepositoryHashingAlgorithm(
                            args.OrganizationId, args.RepositoryId, printer, fsDatalayer);
                        break;
                    case Arguments.Mode.Set:
                        SetRepositoryHashingAlgorithm(
                            args.OrganizationId, args.RepositoryId, args.Algorithm.Value, printer);
                        break;
                    case Arguments.Mode.Delete:
                        DeleteRepositoryHashingAlgorithm(
                            args.OrganizationId, args.RepositoryId, fsDatalayer, printer);
                        break;
                    // Reached when the mode word is a number outside the three defined values,
                    // since Enum.TryParse accepts numeric strings such as "7".
                    default:
                        isSuccess = false;

                        printer.Print(Arguments.GetUsage());
                        break;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;

                printer.Print("Error: " +
                    ex.Message);
            }
            finally
            {
                printer.WriteCommandResult(isSuccess ? 0 : 1);
            }

            return;
        }

        /// <summary>
        /// Prints the algorithm name, "not set" when the attribute is undefined (id -1) or has no
        /// value on changeset zero, or the raw stored text when it names no enum member.
        /// </summary>
        private static void GetRepositoryHashingAlgorithm(
            uint organizationId,
            RepId repositoryId,
            ProcessChannelPrinter channelPrinter,
            FsDatalayer fsDatalayer)
        {
            IDataQuery query = fsDatalayer.GetDataQuery();

            long attributeId = query.GetAttributeIdFromGuid(
                organizationId,
                repositoryId,
                InternalAttributes.RepositoryHashingAlgorithm.Guid);

            if (attributeId == -1)
            {
                channelPrinter.Print("Repository hashing algorithm is not set");
                return;
            }

            long changesetZeroObjectId = query.GetChangesetZeroObjectId(
                organizationId, repositoryId);

            string attributeValue = query.FindAttributeRealizationValueForObject(
                organizationId, repositoryId, attributeId, changesetZeroObjectId);

            if (string.IsNullOrEmpty(attributeValue))
            {
                channelPrinter.Print("Repository hashing algorithm is not set");
                return;
            }

            // The parse ignores case, so the printed name uses the enum's own casing, not the
            // stored text's.
            if (Enum.TryParse(
                attributeValue, ignoreCase: true, out HashAlgorithmType algorithmType))
            {
                channelPrinter.Print(algorithmType.ToString());
                return;
            }

            channelPrinter.Print("Unknown hashing algorithm: " + attributeValue);
        }

        /// <summary>
        /// Prints "OK" only after Set returns; any exception it throws reaches Run's catch, which
        /// prints "Error: " and sets exit code 1.
        /// </summary>
        private static void SetRepositoryHashingAlgorithm(
            uint organizationId,
            RepId repositoryId,
            HashAlgorithmType hashAlgorithmType,
            ProcessChannelPrinter channelPrinter)
        {
            Codice.CM.Server.SetRepositoryHashingAlgorithm.Set(organizationId, repositoryId, hashAlgorithmType);

            channelPrinter.Print("OK");
        }

        /// <summary>
        /// Deleting is idempotent: it prints "OK" when the attribute is undefined or has no
        /// realization on changeset zero. Only the realization is removed; the attribute definition
        /// stays.
        /// </summary>
        private static void DeleteRepositoryHashingAlgorithm(
            uint organizationId,
            RepId repositoryId,
            FsDatalayer fsDatalayer,
            ProcessChannelPrinter channelPrinter)
        {
            IDataQuery query = fsDatalayer.GetDataQuery();

            long attributeId = query.GetAttributeIdFromGuid(organizationId, repositoryId,
                InternalAttributes.RepositoryHashingAlgorithm.Guid);

            if (attributeId == -1)
            {
                channelPrinter.Print("OK");
                return;
            }

            long changesetZeroObjectId = query.GetChangesetZeroObjectId(
                organizationId, repositoryId);

            AttributeRealizationInfo attributeRealization =
                query.FindAttributeRealizationForObject(
                    organizationId, repositoryId, attributeId, changesetZeroObjectId);

            if (attributeRealization == null)
            {
                channelPrinter.Print("OK");
                return;
            }

            IDataStore store = fsDatalayer.GetDataStore();
            store.RemoveAttributeRealization(organizationId, repositoryId, attributeRealization.Id);

            channelPrinter.Print("OK");
        }

        /// <summary>
        /// Holds a validated command line; Parse returns null instead of throwing on any malformed
        /// input.
        /// </summary>
        class Arguments
        {
            internal enum Mode
            {
                Set,
                Get,
                Delete
            }

            /// <summary>
            /// GetUsage fills {0} with the allowed algorithm names.
            /// </summary>
            const string USAGE = "repository-hashing-algorithm <get|set|delete> <organization-id> <repository-id> [<{0}>]";

            internal uint OrganizationId { get; private init; }
            internal RepId RepositoryId { get; private init; }
            internal Mode OperationMode { get; private init; }
            internal HashAlgorithmType? Algorithm { get; private init; }

            internal static Arguments Parse(string line)
            {
                if (string.IsNullOrEmpty(line))
                    return null;

                // Empty entries are dropped, so repeated spaces are harmless, but tabs are not
                // treated as separators.
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Set needs exactly four tokens; Get and Delete need exactly three. For example,
                // "set 7 <rep>" passes this range check but is rejected below.
                if (parts.Length < 3 || parts.Length > 4)
                    return null;

                if (!Enum.TryParse(parts[0], ignoreCase: true, out Mode operationMode))
                    return null;

                if (operationMode != Mode.Set && parts.Length != 3)
                    return null;

                if (operationMode == Mode.Set && parts.Length != 4)
                    return null;

                if (!uint.TryParse(parts[1], out uint organizationId))
                    return null;

                if (!RepIdParser.TryParse(parts[2], out RepId repositoryId))
                    return null;

                if (operationMode != Mode.Set)
                {
                    return new Arguments
                    {
                        OrganizationId = organizationId,
                        RepositoryId = repositoryId,
                        OperationMode = operationMode,
                        Algorithm = null
                    };
                }

                if (!Enum.TryParse(
                    parts[3], ignoreCase: true, out HashAlgorithmType hashAlgorithmType))
                    return null;

                // Unknown parses successfully but is refused, so it can never be stored through
                // this command.
                if (hashAlgorithmType == HashAlgorithmType.Unknown)
                    return null;

                return new Arguments
                {
                    OrganizationId = organizationId,
                    RepositoryId = repositoryId,
                    OperationMode = operationMode,
                    Algorithm = hashAlgorithmType
                };
            }

            internal static string GetUsage()
            {
                // Lists every algorithm except Unknown in lowercase, joined with "|", which
                // matches the case-insensitive parse in Parse.
                IEnumerable<string> possibleValues = Enum.GetValues<HashAlgorithmType>()
                    .Where(a => a != HashAlgorithmType.Unknown)
                    .Select(s => s.ToString().ToLower());

                return string.Format(USAGE, string.Join("|", possibleValues));
            }
        }
    }
}
