using System;


namespace Codice.CM.Common
{
    /// <summary>
    /// Given the multiple semantics this enum could represent (valid for
    /// CloudProjectRepository.TryCheckin but not for IProcess.CheckIn, which
    /// has the checkOptions semantics -whose documentation,<see cref="CheckinOptions"/>,
    /// should be updated), the safest thing is to add a "do not touch any bit
    /// in the value unless you are sure", so that the semantics can be extended
    /// over the possible values in an uncoordinated way
    /// </summary>
    [Flags]
    [CompatibilityGuidAttribute("04fbc408-424b-4414-bb18-ab48e0100dc9")]
    public enum TryCheckinOptions : byte
    {
        /// <summary>
        /// None has no bits set. Because callers combine flags with |=, each flag must keep its own
        /// bit; the byte backing leaves bits 3 to 7 free for new ones.
        /// </summary>
        None = 0,

        /// <summary>
        /// Checks changed file content. This value in the flag can be present
        /// in future releases, so please make sure you do not replace values
        /// but use "|=" instead of "=" if you want to keep forward-compatibility
        /// </summary>
        CheckChanged = 1<<0,

        /// <summary>
        /// Use this flag when attempting your own gluon based checkin. That
        /// makes the server to work in an efficient way for some gluon systems
        /// </summary>
        IsGluonTryCheckin = 1<<1,

        /// <summary>
        /// Do not check whether a merge is needed
        /// </summary>
        SkipCheckMergeNeeded = 1<<2
    }
}
