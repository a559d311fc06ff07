using System.Collections.Generic;

using Codice.CM.Common.Merge.Dependencies;
using Codice.LogWrapper;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Orders adds, deletes and moves so that each one can be applied after the ones before it.
    /// ComplexDependenciesChecker first breaks move cycles and postpones directory deletes that
    /// still hold move sources; the operations are then tried in its order, over and over, until a
    /// round applies none. Whatever is left could not be applied, with the reason of its last try.
    /// Subclasses say whether one operation can be applied on their model, and apply it.
    /// </summary>
    public abstract class DependenciesChecker : ComplexDependenciesChecker.IDeletedSourceChecker
    {
        /// <summary>
        /// The lists are rewritten in place by the move cycle and move-into-folder handling. True
        /// when every operation could be applied.
        /// </summary>
        public bool TryGetSortedOperations(
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved,
            out List<Difference> applicableOps,
            out List<Difference> nonApplicableOps,
            out Dictionary<Difference, string> nonApplicableReasons)
        {
            DependenciesOperations ops = ComplexDependenciesChecker.ProcessComplexDependencies(
                added, deleted, moved, this);

            applicableOps = new List<Difference>();
            nonApplicableReasons = new Dictionary<Difference, string>();

            List<Difference> pending = ApplyWhilePossible(
                new List<Difference>(ops.Operations), applicableOps, nonApplicableReasons);

            // The postponed deletes go last, once the moves out of them have been applied.
            pending.AddRange(ops.DelayedOperations);

            nonApplicableOps = ApplyWhilePossible(pending, applicableOps, nonApplicableReasons);

            List<Difference> stillPending = nonApplicableOps;
            foreach (Difference op in new List<Difference>(nonApplicableReasons.Keys))
            {
                if (!stillPending.Contains(op))
                    nonApplicableReasons.Remove(op);
            }

            return nonApplicableOps.Count == 0;
        }

        /// <summary>
        /// The sorted operations, followed by the ones that could not be applied (those are
        /// logged), so the caller still gets every operation.
        /// </summary>
        public List<Difference> GetSortedOperations(
            List<DiffChanged> added,
            List<DiffChanged> deleted,
            List<DiffMoved> moved)
        {
            List<Difference> applicableOps;
            List<Difference> nonApplicableOps;
            Dictionary<Difference, string> reasons;

            if (TryGetSortedOperations(added, deleted, moved,
                    out applicableOps, out nonApplicableOps, out reasons))
                return applicableOps;

            foreach (Difference op in nonApplicableOps)
            {
                string reason;
                reasons.TryGetValue(op, out reason);
                mLog.WarnFormat("The operation {0} on {1} cannot be sorted: {2}",
                    op.Status, op.Path, reason);
            }

            applicableOps.AddRange(nonApplicableOps);
            return applicableOps;
        }

        public abstract bool IsSourceUnderDeleted(DiffMoved move, Difference deleted);

        protected abstract bool TryApplyAdd(Difference op, out string error);

        protected abstract bool TryApplyDelete(Difference op, out string error);

        protected abstract bool TryApplyMove(DiffMoved op, out string error);

        List<Difference> ApplyWhilePossible(
            List<Difference> pending,
            List<Difference> applied,
            Dictionary<Difference, string> reasons)
        {
            bool bProgress;

            do
            {
                bProgress = false;
                List<Difference> next = new List<Difference>();

                foreach (Difference op in pending)
                {
                    string error;
                    if (TryApply(op, out error))
                    {
                        applied.Add(op);
                        reasons.Remove(op);
                        bProgress = true;
                        continue;
                    }

                    reasons[op] = error;
                    next.Add(op);
                }

                pending = next;
            }
            while (bProgress && pending.Count > 0);

            return pending;
        }

        bool TryApply(Difference op, out string error)
        {
            DiffMoved move = op as DiffMoved;
            if (move != null)
                return TryApplyMove(move, out error);

            if (op.Status == Difference.DiffNodeStatus.Deleted)
                return TryApplyDelete(op, out error);

            return TryApplyAdd(op, out error);
        }

        static readonly ILog mLog = LogManager.GetLogger("DependenciesChecker");
    }
}
