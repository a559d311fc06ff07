using Codice.CM.Common;

namespace PlasticPipe.PlasticProtocol.Messages
{
    /// <summary>
    /// Merge types that stand for something other than a merge on the wire. A version 0 try
    /// checkin from Gluon is marked by a single -1/-1 merge link of this type, which
    /// TryCheckInMessage recognises as an IntervalCherrypickSubtractive link.
    /// </summary>
    public enum SpecialMergeType : byte
    {
        IntervalCherrypick_Gluon_TryCheckin = MergeType.IntervalCherrypickSubtractive
    }
}
