/*
 * Serializable description of a repository query: the target object type and name, a tree of
 * conditions, ordering and paging. Conditions form a composite, where Condition holds child
 * GenericCondition nodes joined by operators. ToSqlString walks that tree, asks each child for its
 * own SQL through the IQueryProvider, and wraps each level with GetCompleteForm. QueryResult and
 * QueryLinkResult carry the returned rows back together with the repositories they came from.
 */
using System;
using System.Collections;

namespace Codice.CM.Common
{
	[Serializable]
	public class Query
	{
		public ArrayList Repositories;
		public EnumQueryObjectType ObjectType;
		/// <summary>nombre del objeto sobre el que ejecutar la query(normalmente el
		/// nombre de una tabla)</summary>
		public string ObjectName;
		public GenericCondition Conditions;
		public string OrderByFieldName;
		public EnumQueryAttributeType OrderByFieldType;
		public OrderType OrderByType;
		/// <summary>0 means no limit.</summary>
		public uint Limit;
		public uint Offset;

		/// <summary>
		/// Copies only ObjectType and ObjectName into the new Query; repositories, conditions,
		/// ordering, limit and offset keep their defaults.
		/// </summary>
		public Query CloneConditions()
		{
			Query result=new Query();
			result.ObjectType=ObjectType;
			result.ObjectName=ObjectName;
			return result;
		}
	}

	[Serializable]
	public abstract class GenericCondition
	{
		public bool IsParented;
		public bool IsNegated;

		public abstract Predicate[] GetPredicates();
		public abstract string ToSqlString(IQueryProvider provider);

		public string GetCompleteForm(string cond)
		{
			string formatedCond = cond;
			// A null or empty condition becomes the always-true 1=1, so parentheses and NOT still
			// wrap valid SQL; e.g. a negated empty condition gives "NOT  1=1 ".
			if (formatedCond == null || formatedCond == String.Empty)
			{
				formatedCond = " 1=1 ";
			}
			
			if (IsParented)
				formatedCond = string.Format("({0})", formatedCond);
			
			if (IsNegated)
				formatedCond = string.Format("NOT {0}", formatedCond);
			
			return formatedCond;
		}
	}

	[Serializable]
	public class Condition : GenericCondition
	{
		public ArrayList Conditions=new ArrayList();
		public ArrayList Operators=new ArrayList();

		public override Predicate[] GetPredicates()
		{
			ArrayList lstPredicates = new ArrayList();

			foreach(GenericCondition gen in Conditions)
			{
				// Recurses through nested conditions, so the result is a flat list of every
				// predicate in the subtree.
				lstPredicates.AddRange(gen.GetPredicates());
			}
			return (Predicate[]) lstPredicates.ToArray(typeof(Predicate));
		}
		public override string ToSqlString(IQueryProvider provider)
		{
			string cond = string.Empty;
			for(int i=0;i<Conditions.Count;i++)
			{
				if(i>0)
					{
					// Operators[i-1] joins child i to the child before it, so there must be one
					// operator fewer than conditions; e.g. A, B, C with AND, OR gives "A AND B OR
					// C".
					cond+=string.Format(" {0} ",Operators[i-1]);
				}
				cond+=((GenericCondition) Conditions[i]).ToSqlString(provider);

			}

			cond = GetCompleteForm(cond);
			return cond;
		}
	}
	public class QueryResult
	{
		public IList[] Result;
		public RepositoryInfo[] RepInfos;
		public EnumQueryObjectType ObjectType;
	}

    public class QueryLinkResult:QueryResult
	{
        public IList[] Linked;
	}
}
