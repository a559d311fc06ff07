/*
 * Fixed GUIDs shared across the server that identify built-in items and the kinds of link between
 * changesets. As static readonly fields they are parsed once, when the type is initialized. Guid
 * parsing accepts values written with or without braces, so both notations used here give valid
 * identifiers.
 */
using System;

namespace Codice.CM.Server
{
    public class InternalGuids
    {
        public static readonly Guid RootItem = new Guid("{b56bc2b7-0ca7-48ed-9c6d-c79195c4a3d6}");
        public static readonly Guid MainBranch = new Guid("{5fc2d7c8-05e1-4987-9dd9-74eaec7c27eb}");
        public static readonly Guid RootFirstRev = new Guid("{816471b2-045a-4dc0-8f43-fc657c18b5da}");
        public static readonly Guid ChangesetZero = new Guid("0497ef04-4c81-4090-8458-649885400c84");

        // Connections between changesets
        public static readonly Guid MergeLink = new Guid("{1c7f5822-1fdf-428b-aeec-37f725764f4b}");
        public static readonly Guid CherryPickLink = new Guid("087d4030-4243-47ec-8b01-6f33dcc70ec5");
        public static readonly Guid IntervalCherryPickLink = new Guid("86272682-bf66-45aa-a7eb-0925f93bc288");
        public static readonly Guid RevertLink = new Guid("{bcdfc0f4-6e46-4214-b12c-70b044b29b16}");

        // Links below this line are not real links between changesets like merge links.
        public static readonly Guid RootAllRevsInMain = new Guid("{9102c340-cbbd-4ca7-a697-e5128a3e3a8c}");

        /// <summary>
        /// Subtractive counterparts of the cherry-pick and interval cherry-pick identifiers above.
        /// </summary>
        public static readonly Guid CherryPickSubtractiveLink = new Guid("e8f13a5a-552f-422a-9912-9179fb9bd0b3");
        public static readonly Guid IntervalCherryPickSubtractiveLink = new Guid("f64f7373-563f-4c51-8fb6-0e6942cf0508");

        // Links for changeset_relations
        public static readonly Guid IntervalLink = new Guid("fc739017-7c2e-4a33-82f8-aacc1ae7a4d8");
        /// <summary>
        /// Guid parsing ignores letter case, so the uppercase hex digit here yields the same value
        /// as its lowercase form.
        /// </summary>
        public static readonly Guid LabelChangesetLink = new Guid("f182302e-035d-44d6-bc7A-ea4a45cbbacf");
    }
}
