/*
 * Pairs a Gluon file conflict with the chosen resolution, either keeping the source or keeping the
 * destination.
 */
using Codice.CM.Common.Partial;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Update
{
    public class GluonFileConflictWithResolution
    {
        internal readonly GluonFileConflict FileConflict;
        internal readonly ResolutionType Resolution;

        public GluonFileConflictWithResolution(
            GluonFileConflict fileConflict,
            ResolutionType resolution)
        {
            FileConflict = fileConflict;
            Resolution = resolution;
        }

        public enum ResolutionType
        {
            KeepSource,
            KeepDestination
        }
    }
}
