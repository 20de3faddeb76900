// Stand-in for Microsoft Dataverse: runs QueryExpression, QueryByAttribute and FetchXML queries over the records it holds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace QuaviLix.Stubs.Dataverse
{
	public partial class Dataverse
	{
		internal EntityCollection RunQuery(QueryBase queryBase)
		{
			var query = ToQueryExpression(queryBase);
			var rows = Table(query.EntityName).Values
				.Where(row => Matches(row, query.Criteria) && query.LinkEntities.All(link => Joins(row, link)));

			IOrderedEnumerable<Entity> ordered = null;
			foreach (var order in query.Orders)
			{
				Func<Entity, object> key = row => Normalize(row.Contains(order.AttributeName) ? row[order.AttributeName] : null, null);
				var comparer = Comparer<object>.Create(Compare);
				ordered = order.OrderType == OrderType.Ascending
					? ordered == null ? rows.OrderBy(key, comparer) : ordered.ThenBy(key, comparer)
					: ordered == null ? rows.OrderByDescending(key, comparer) : ordered.ThenByDescending(key, comparer);
			}
			var list = (ordered ?? rows).ToList();

			var result = new EntityCollection { EntityName = query.EntityName };
			if (query.TopCount.HasValue)
			{
				list = list.Take(query.TopCount.Value).ToList();
			}
			else if (query.PageInfo != null && query.PageInfo.Count > 0)
			{
				var page = Math.Max(query.PageInfo.PageNumber, 1);
				// This stub sets no paging cookie, while Dataverse returns one with each page for
				// fetching the next.
				result.MoreRecords = list.Count > page * query.PageInfo.Count;
				list = list.Skip((page - 1) * query.PageInfo.Count).Take(query.PageInfo.Count).ToList();
			}
			result.Entities.AddRange(list.Select(row => Project(row, query.ColumnSet)));
			return result;
		}

		QueryExpression ToQueryExpression(QueryBase queryBase)
		{
			switch (queryBase)
			{
				case QueryExpression expression:
					return expression;
				case FetchExpression fetch:
					return FetchToQuery(fetch.Query);
				case QueryByAttribute byAttribute:
					var query = new QueryExpression(byAttribute.EntityName) { ColumnSet = byAttribute.ColumnSet, TopCount = byAttribute.TopCount, PageInfo = byAttribute.PageInfo };
					for (var i = 0; i < byAttribute.Attributes.Count; i++)
						query.Criteria.AddCondition(byAttribute.Attributes[i], ConditionOperator.Equal, byAttribute.Values[i]);
					query.Orders.AddRange(byAttribute.Orders);
					return query;
				default:
					throw new NotSupportedException(queryBase?.GetType().Name);
			}
		}

		/// <summary>
		/// Links only filter the main rows in this stub. Only inner joins are accepted, and the
		/// linked table's columns are not added. Dataverse also does outer joins and returns linked
		/// columns as aliased values.
		/// </summary>
		bool Joins(Entity row, LinkEntity link)
		{
			if (link.JoinOperator != JoinOperator.Inner) throw new NotSupportedException("Only inner joins are supported");
			var from = Normalize(row.Contains(link.LinkFromAttributeName) ? row[link.LinkFromAttributeName] : null, null);
			return Table(link.LinkToEntityName).Values.Any(other =>
				Equal(from, Normalize(other.Contains(link.LinkToAttributeName) ? other[link.LinkToAttributeName] : null, null))
				&& Matches(other, link.LinkCriteria)
				&& link.LinkEntities.All(inner => Joins(other, inner)));
		}

		bool Matches(Entity row, FilterExpression filter)
		{
			if (filter == null) return true;
			var results = filter.Conditions.Select(c => Matches(row, c)).Concat(filter.Filters.Select(f => Matches(row, f)));
			return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : !results.Any() || results.Any(r => r);
		}

		bool Matches(Entity row, ConditionExpression condition)
		{
			var value = Normalize(row.Contains(condition.AttributeName) ? row[condition.AttributeName] : null, null);
			var values = condition.Values.Select(v => Normalize(v, condition.AttributeName)).ToList();
			var has = value != null;
			switch (condition.Operator)
			{
				case ConditionOperator.Null: return !has;
				case ConditionOperator.NotNull: return has;
				case ConditionOperator.Equal: return has && Equal(value, values[0]);
				case ConditionOperator.NotEqual: return has && !Equal(value, values[0]);
				case ConditionOperator.In: return has && values.Any(v => Equal(value, v));
				case ConditionOperator.NotIn: return has && !values.Any(v => Equal(value, v));
				case ConditionOperator.Like: return has && Like(value, values[0]);
				case ConditionOperator.NotLike: return has && !Like(value, values[0]);
				case ConditionOperator.GreaterThan: return has && Compare(value, values[0]) > 0;
				case ConditionOperator.GreaterEqual: return has && Compare(value, values[0]) >= 0;
				case ConditionOperator.LessThan: return has && Compare(value, values[0]) < 0;
				case ConditionOperator.LessEqual: return has && Compare(value, values[0]) <= 0;
				default: throw new NotSupportedException("Condition operator " + condition.Operator);
			}
		}

		/// <summary>
		/// Values compare through what they hold; an entity type code given as a number stands for that entity's logical name.
		/// </summary>
		object Normalize(object value, string attributeName)
		{
			switch (value)
			{
				case OptionSetValue option: return option.Value;
				case EntityReference reference: return reference.Id;
				case Money money: return money.Value;
				case Enum e: return Convert.ToInt32(e);
				case int code when attributeName == "objecttypecode" || attributeName == "returnedtypecode":
					return Metadata().FirstOrDefault(m => m.ObjectTypeCode == code)?.Name ?? (object)code;
				default: return value;
			}
		}

		static bool IsNumber(object value) => value is int || value is long || value is decimal || value is double || value is float || value is short;

		static bool Equal(object a, object b) => a == null || b == null ? a == b : Compare(a, b) == 0;

		static int Compare(object a, object b)
		{
			if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
			if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
			if (a is Guid && b is string s && Guid.TryParse(s, out var g)) return ((Guid)a).CompareTo(g);
			if (b is Guid && a is string t && Guid.TryParse(t, out var h)) return h.CompareTo((Guid)b);
			if (a is bool x && b is bool y) return x.CompareTo(y);
			if (a is DateTime d && b is DateTime e) return d.CompareTo(e);
			return string.Compare(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
		}

		static bool Like(object value, object pattern)
		{
			// Only % is a wildcard in this stub. Dataverse, like SQL LIKE, also treats _ as any
			// one character and brackets as a character set.
			var regex = "^" + string.Join(".*", Convert.ToString(pattern).Split('%').Select(Regex.Escape)) + "$";
			return Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture), regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		internal static QueryExpression FetchToQuery(string fetchXml)
		{
			// This stub ignores link-entity elements, aggregates and distinct in the FetchXML,
			// while Dataverse applies them.
			var fetch = XElement.Parse(fetchXml);
			var entity = fetch.Element("entity");
			var query = new QueryExpression((string)entity.Attribute("name"));
			query.ColumnSet = entity.Element("all-attributes") != null
				? new ColumnSet(true)
				: new ColumnSet(entity.Elements("attribute").Select(a => (string)a.Attribute("name")).ToArray());
			var count = (int?)fetch.Attribute("count");
			if ((int?)fetch.Attribute("top") is int top) query.TopCount = top;
			else if (count.HasValue) query.PageInfo = new PagingInfo { Count = count.Value, PageNumber = (int?)fetch.Attribute("page") ?? 1 };
			foreach (var order in entity.Elements("order"))
				query.AddOrder((string)order.Attribute("attribute"), (bool?)order.Attribute("descending") == true ? OrderType.Descending : OrderType.Ascending);
			// The entity's filter becomes the query's criteria.
			if (entity.Element("filter") is XElement filter) query.Criteria = FetchFilter(filter);
			return query;
		}

		static FilterExpression FetchFilter(XElement element)
		{
			var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
			foreach (var condition in element.Elements("condition"))
			{
				var values = condition.Attribute("value") != null ? new[] { (string)condition.Attribute("value") } : condition.Elements("value").Select(v => v.Value).ToArray();
				filter.AddCondition((string)condition.Attribute("attribute"), FetchOperators[(string)condition.Attribute("operator")], values.Select(FetchValue).ToArray());
			}
			foreach (var inner in element.Elements("filter"))
				filter.AddFilter(FetchFilter(inner));
			return filter;
		}

		static object FetchValue(string text) =>
			Guid.TryParse(text, out var guid) ? guid : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? (object)number : text;

		/// <summary>
		/// These are the only operators known here, and any other gives a KeyNotFoundException.
		/// Dataverse accepts many more, such as on-or-after and begins-with.
		/// </summary>
		static readonly Dictionary<string, ConditionOperator> FetchOperators = new Dictionary<string, ConditionOperator>
		{
			["eq"] = ConditionOperator.Equal, ["ne"] = ConditionOperator.NotEqual, ["neq"] = ConditionOperator.NotEqual,
			["like"] = ConditionOperator.Like, ["not-like"] = ConditionOperator.NotLike,
			["null"] = ConditionOperator.Null, ["not-null"] = ConditionOperator.NotNull,
			["in"] = ConditionOperator.In, ["not-in"] = ConditionOperator.NotIn,
			["gt"] = ConditionOperator.GreaterThan, ["ge"] = ConditionOperator.GreaterEqual,
			["lt"] = ConditionOperator.LessThan, ["le"] = ConditionOperator.LessEqual
		};
	}
}
