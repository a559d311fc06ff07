/*
 * Pairs a result sequence with a total count; the parameterless constructor gives an empty,
 * non-null Result and Total zero.
 */
using System.Collections.Generic;

namespace WebAdmin.WebApi.Controllers.Queries
{
    public class ModelWithTotal<E>
    {
        public ModelWithTotal()
        {
            Result = System.Array.Empty<E>();
        }

        public ModelWithTotal(IEnumerable<E> result, int total)
        {
            Result = result;
            Total = total;
        }

        public IEnumerable<E> Result;
        public int Total;
    }
}
