/*
 * Sorts the ref update commands of a git push into head and tag updates and builds the per-ref
 * results sent back to the client. Each refs/heads/ or refs/tags/ command adds a packet ref, a
 * ForeignReference holding the short name and new SHA, and an ok result. Any other ref gets only a
 * failure result.
 */
using System;
using System.Collections.Generic;

using LibGit2Sharp;

using Codice.Foreign;

namespace Codice.GitRepo
{
    internal static class UpdatedReferencesCalculator
    {
        /// <summary>
        /// ResultCommands keeps every command in input order. The other four lists hold only
        /// supported refs, with Heads and HeadsRefs, and Tags and TagsRefs, filled in step.
        /// </summary>
        internal class UpdatedReferences
        {
            internal List<CommandResult> ResultCommands = new List<CommandResult>();

            internal List<ForeignReference> HeadsRefs = new List<ForeignReference>();
            internal List<ForeignReference> TagsRefs = new List<ForeignReference>();
            internal List<PktRef> Heads = new List<PktRef>();
            internal List<PktRef> Tags = new List<PktRef>();
        }

        internal static UpdatedReferences CalculateUpdatedReferences(IEnumerable<PktCommand> commands)
        {
            UpdatedReferences result = new UpdatedReferences();

            foreach (PktCommand command in commands)
            {
                // Example: refs/heads/feature goes to ProcessHeadCommand and refs/tags/v1 to
                // ProcessTagCommand. refs/notes/x gets the result "The reference refs/notes/x is
                // not supported".
                if (IsHeadReference(command.Refname))
                {
                    ProcessHeadCommand(command, result);
                    continue;
                }

                if (IsTagReference(command.Refname))
                {
                    ProcessTagCommand(command, result);
                    continue;
                }

                result.ResultCommands.Add(BuildNotSupportedReferenceCommandResult(command.Refname));
            }

            return result;
        }

        static bool IsHeadReference(string refName)
        {
            return refName.StartsWith("refs/heads/");
        }

        static bool IsTagReference(string refName)
        {
            return refName.StartsWith("refs/tags/");
        }

        static void ProcessTagCommand(
            PktCommand command, UpdatedReferences result)
        {
            result.Tags.Add(PktRefBuilder.CreatePktRef(
                command.New, command.Refname));
            // Pairs the name from ReferenceMapper.GetTagName with the SHA in command.New.
            result.TagsRefs.Add(new ForeignReference(
                ReferenceMapper.GetTagName(command.Refname), command.New.Sha));
            result.ResultCommands.Add(BuildOkCommandResult(command.Refname));
        }

        static void ProcessHeadCommand(
            PktCommand command, UpdatedReferences result)
        {
            result.Heads.Add(PktRefBuilder.CreatePktRef(
                command.New, command.Refname));
            result.HeadsRefs.Add(new ForeignReference(
                ReferenceMapper.GetHeadName(command.Refname), command.New.Sha));
            result.ResultCommands.Add(BuildOkCommandResult(command.Refname));
        }

        static CommandResult BuildOkCommandResult(string refName)
        {
            return new CommandResult{Ok=true, Refname=refName};
        }

        static CommandResult BuildNotSupportedReferenceCommandResult(string refName)
        {
            return new CommandResult
            {
                Ok = false, Error = string.Format(
                    "The reference {0} is not supported", refName),
                Refname = refName
            };
        }
    }
}
