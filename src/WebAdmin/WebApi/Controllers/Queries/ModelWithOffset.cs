/*
 * Generic page of query results, with offsets for fetching the next and previous pages. The
 * constructor maps the query's direction onto which offset means next and which means previous.
 */
using System.Runtime.Serialization;

using Codice.CM.Common;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class ModelWithOffset<E>
    {
        public ModelWithOffset()
        {
            Result = System.Array.Empty<E>();
        }

        public ModelWithOffset(
            System.Collections.Generic.IEnumerable<E> result,
            QueryResultWithOffset queryResultWithOffset,
            uint? previousOffset)
        {
            Result = result;
            // Forward keeps the query's offset as next and the caller's as previous. Backward
            // swaps them: NextOffset 40 with previousOffset 60 gives PreviousOffset 40 and
            // NextOffset 60.
            if (queryResultWithOffset.EnumQueryDirection == EnumQueryDirection.Forward)
            {
                NextOffset = queryResultWithOffset.NextOffset;
                PreviousOffset = previousOffset;
                Direction = DirectionType.Forward;
            }
            else
            {
                NextOffset = previousOffset;
                PreviousOffset = queryResultWithOffset.NextOffset;
                Direction = DirectionType.Backward;
            }
        }

        public System.Collections.Generic.IEnumerable<E> Result;
        public uint? NextOffset;
        public uint? PreviousOffset;
        public DirectionType Direction;

        /// <summary>
        /// EnumMember values give lowercase "forward"/"backward" names to serializers that honor
        /// them.
        /// </summary>
        public enum DirectionType
        {
            [EnumMember(Value = "forward")]
            Forward,
            [EnumMember(Value = "backward")]
            Backward
        }
    }
}
