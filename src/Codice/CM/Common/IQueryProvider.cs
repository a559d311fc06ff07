using Codice.CM.Common;

namespace Codice.CM.Common
{
    /// <summary>
    /// Describes the object that pratically converts a query to SQL.
    /// </summary>
    public interface IQueryProvider
    {
        /// <summary>
        /// Turns one predicate into its SQL text form.
        /// </summary>
        string ResolvePredicateToSqlForm(Predicate predicate);
    }
}
