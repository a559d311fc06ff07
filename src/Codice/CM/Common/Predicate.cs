using System;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Replication;

namespace Codice.CM.Common
{
    /// <summary>
    /// Basic component of a GenericCondition,
    /// defines a query condition for one field (or objectId)
    /// Operator and Value1 are mandatory.
    /// </summary>
    [Serializable]
    public class Predicate : GenericCondition
    {
        public string FieldName;
        public EnumQueryAttributeType FieldType;
        public string Operator;
        public PredicateValue Object1;
        public PredicateValue Object2;       

        public Predicate(string op, object value1) : this(null, op, value1, null)
        {}

        public Predicate(string field, string operatorString, object v1) :
            this(field, operatorString, v1, null)
        {}

        public Predicate(string field, string operatorString, object v1, object v2)
        {
            FieldName = field;
            Operator = operatorString;
            Object1 = new PredicateValue(v1);
            // A null v2 leaves Object2 null, which makes isBetween false, so a between query
            // needs a non-null upper limit.
            if (v2 != null)
                Object2 = new PredicateValue(v2);
        }

        /// <summary>
        /// Determines if the operator is between. In that case Object2 is not null and provides the upper limit for the query
        /// </summary>
        public bool isBetween()
        {
            return Object2 != null;
        }

        /// <summary>
        /// A single predicate is its own only member when conditions are flattened.
        /// </summary>
        public override Predicate[] GetPredicates()
        {
            return new Predicate[]{ this };
        }

        /// <summary>
        /// Translates the predicate to a valid SQL string for the supported Provider
        /// </summary>
        public override string ToSqlString(IQueryProvider provider)
        {
            // The provider builds the SQL form of this predicate; GetCompleteForm then wraps it.
            return GetCompleteForm(provider.ResolvePredicateToSqlForm(this));
        }      
    }

    /// <summary>
    /// Holds a pair of raw (typically string) value and processed values for usage by a specific provider
    /// </summary>
    [Serializable]
    public class PredicateValue
    {
        private object mValue;
        private object mSolved;
        private bool bIsDateTime = false;

        public PredicateValue(object val)
        {
            mValue = val;   
        }

        public object QueryValue
        {
            get { return mValue; }
        }

        public object SolvedValue
        {
            get
            {
                // Dates are kept as ticks in a ulong and rebuilt here, so a DateTime set in comes
                // back as an equal DateTime.
                if (bIsDateTime)
                {
                    ulong _value = (ulong)mSolved;
                    return new DateTime((long)_value);
                }
                else if (mSolved == null) 
                    return mValue;
                else
                    return mSolved;
            }
            set 
            {
                // A DateTime is stored as its Ticks, for example 1 second after DateTime.MinValue
                // is stored as 10000000.
                if (value is DateTime)
                {
                    mSolved = (ulong)((DateTime)value).Ticks;
                    bIsDateTime = true;
                }
                else
                {
                    // Setting a non-date value clears the date flag, so a later get does not try
                    // to unbox it as ticks.
                    mSolved = value;
                    bIsDateTime = false;
                }

            }          
        }
    }
}
