// Stands in for the Dataverse platform's query engine; it is no part of the plug-ins. It answers
// QueryExpressions (filters, inner joins, orders, top count, paging) and the aggregate fetch
// (group by and max) from the platform's rows.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Dataverse;

/// <summary>
/// Run filters the stored rows of the query's table, expands each row through its link entities,
/// sorts by each order in turn, cuts to the top count and then slices one page. Fetch turns the
/// fetch XML into a QueryExpression with all columns, runs it through Run, and groups the rows by
/// the normalized values of the groupby columns, taking each max column's largest value.
/// </summary>
internal static class Query
{
    public static EntityCollection Run(Platform platform, QueryBase query) => query switch
    {
        QueryExpression expression => Run(platform, expression),
        FetchExpression fetch => Fetch(platform, XElement.Parse(fetch.Query)),
        _ => throw Platform.Fault($"The query {query.GetType().Name} isn't supported.")
    };

    private static EntityCollection Run(Platform platform, QueryExpression query)
    {
        IEnumerable<(Entity Row, Entity Result)> rows = platform.Stored(query.EntityName)
            .Where(row => Matches(row, query.Criteria))
            .SelectMany(row => Join(platform, row, query.LinkEntities, Project(row, query.ColumnSet)));
        foreach (var order in query.Orders)
        {
            var ordered = rows as IOrderedEnumerable<(Entity Row, Entity Result)>;
            Func<(Entity Row, Entity Result), object> key = r => Normalize(Value(r.Row, order.AttributeName));
            rows = order.OrderType == OrderType.Ascending
                ? ordered?.ThenBy(key, Comparer.Instance) ?? rows.OrderBy(key, Comparer.Instance)
                : ordered?.ThenByDescending(key, Comparer.Instance) ?? rows.OrderByDescending(key, Comparer.Instance);
        }
        var results = rows.Select(r => r.Result).ToList();
        if (query.TopCount is int top) results = results.Take(top).ToList();
        var collection = new EntityCollection { EntityName = query.EntityName };
        if (query.PageInfo != null && query.PageInfo.Count > 0)
        {
            var skip = (Math.Max(1, query.PageInfo.PageNumber) - 1) * query.PageInfo.Count;
            collection.MoreRecords = results.Count > skip + query.PageInfo.Count;
            // The paging cookie here is only the next page number as text, unlike Dataverse, which
            // returns an XML cookie.
            collection.PagingCookie = collection.MoreRecords ? (query.PageInfo.PageNumber + 1).ToString() : null;
            results = results.Skip(skip).Take(query.PageInfo.Count).ToList();
        }
        collection.Entities.AddRange(results);
        return collection;
    }

    /// <summary>The row's asked columns that hold a value, with its key and row version.</summary>
    public static Entity Project(Entity row, ColumnSet columns)
    {
        var result = new Entity(row.LogicalName, row.Id) { RowVersion = row.RowVersion };
        foreach (var attribute in row.Attributes)
            if (columns.AllColumns || columns.Columns.Contains(attribute.Key)) result[attribute.Key] = attribute.Value;
        result[row.LogicalName + "id"] = row.Id;
        return result;
    }

    /// <summary>Inner joins: one result per matching linked row, its columns as alias.column.</summary>
    private static IEnumerable<(Entity, Entity)> Join(Platform platform, Entity row, IEnumerable<LinkEntity> links, Entity result)
    {
        // Every link is joined as an inner join whatever its JoinOperator, so a left outer link
        // drops rows that have no match, unlike Dataverse, which keeps them.
        var link = links.FirstOrDefault();
        if (link == null)
        {
            yield return (row, result);
            yield break;
        }
        var from = Normalize(Value(row, link.LinkFromAttributeName));
        var alias = link.EntityAlias ?? link.LinkToEntityName;
        foreach (var linked in platform.Stored(link.LinkToEntityName))
        {
            if (from == null || Comparer.Instance.Compare(from, Normalize(Value(linked, link.LinkToAttributeName))) != 0
                || !Matches(linked, link.LinkCriteria))
                continue;
            var joined = Platform.Clone(result);
            foreach (var attribute in linked.Attributes)
                if (link.Columns.AllColumns || link.Columns.Columns.Contains(attribute.Key))
                    joined[alias + "." + attribute.Key] = new AliasedValue(link.LinkToEntityName, attribute.Key, attribute.Value);
            foreach (var nested in Join(platform, linked, link.LinkEntities, joined))
                foreach (var rest in Join(platform, row, links.Skip(1), nested.Item2))
                    yield return (row, rest.Item2);
        }
    }

    private static object Value(Entity row, string column) =>
        string.Equals(column, row.LogicalName + "id", StringComparison.OrdinalIgnoreCase) ? row.Id
        : row.Attributes.TryGetValue(column, out var value) ? value : null;

    private static bool Matches(Entity row, FilterExpression filter)
    {
        var results = filter.Conditions.Select(c => Matches(row, c)).Concat(filter.Filters.Select(f => Matches(row, f))).ToList();
        return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : results.Count == 0 || results.Contains(true);
    }

    private static bool Matches(Entity row, ConditionExpression condition)
    {
        var value = Normalize(Value(row, condition.AttributeName));
        var given = condition.Values.Select(Normalize).FirstOrDefault();
        switch (condition.Operator)
        {
            case ConditionOperator.Null: return value == null;
            case ConditionOperator.NotNull: return value != null;
        }
        if (value == null) return false;
        switch (condition.Operator)
        {
            case ConditionOperator.Equal: return Comparer.Instance.Compare(value, given) == 0;
            case ConditionOperator.NotEqual: return Comparer.Instance.Compare(value, given) != 0;
            case ConditionOperator.LessThan: return Comparer.Instance.Compare(value, given) < 0;
            case ConditionOperator.OnOrBefore: return ((DateTime)value).Date <= Convert.ToDateTime(given, CultureInfo.InvariantCulture).Date;
            case ConditionOperator.Like: return Like(value.ToString(), given.ToString());
        }
        // Operators other than the seven above throw here, unlike Dataverse, which supports many
        // more, such as In, GreaterThan and Between.
        throw Platform.Fault($"The condition operator {condition.Operator} isn't supported.");
    }

    /// <summary>SQL LIKE: % is any text, _ any one character, [x] the characters listed; case-insensitive.</summary>
    private static bool Like(string value, string pattern)
    {
        var regex = "^" + Regex.Replace(pattern, @"\[[^\]]*\]|%|_|[^%_\[]+", m =>
            m.Value == "%" ? ".*" : m.Value == "_" ? "." : m.Value.StartsWith('[') ? m.Value : Regex.Escape(m.Value)) + "$";
        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    /// <summary>A value without its wrapper: a reference's id, an option's or money's number.</summary>
    private static object Normalize(object value) => value switch
    {
        EntityReference r => r.Id,
        OptionSetValue o => (decimal)o.Value,
        Money m => m.Value,
        AliasedValue a => Normalize(a.Value),
        int or long or double or float or decimal => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
        _ => value
    };

    private sealed class Comparer : IComparer<object>
    {
        public static readonly Comparer Instance = new();

        public int Compare(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is string sa && b is not string) return -Compare(b, sa);
            if (b is string text)
            {
                switch (a)
                {
                    case string s: return string.Compare(s, text, StringComparison.OrdinalIgnoreCase);
                    case decimal when decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d): b = d; break;
                    case Guid when Guid.TryParse(text, out var g): b = g; break;
                    case bool when bool.TryParse(text, out var f): b = f; break;
                    case DateTime when DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var t): b = t; break;
                }
            }
            if (a.GetType() != b.GetType()) return string.CompareOrdinal(a.GetType().Name, b.GetType().Name) is var c && c != 0 ? c : 1;
            return ((IComparable)a).CompareTo(b);
        }
    }

    /// <summary>An aggregate fetch: rows grouped by the groupby attributes, with max aggregates.</summary>
    private static EntityCollection Fetch(Platform platform, XElement fetch)
    {
        var entity = fetch.Element("entity");
        var table = (string)entity.Attribute("name");
        var query = new QueryExpression(table) { ColumnSet = new ColumnSet(true), Criteria = Filter(entity.Element("filter")) };
        foreach (var l in entity.Elements("link-entity"))
        {
            var link = query.AddLink((string)l.Attribute("name"), (string)l.Attribute("to"), (string)l.Attribute("from"));
            link.LinkCriteria = Filter(l.Element("filter"));
        }
        var attributes = entity.Elements("attribute").ToList();
        // Fetch XML that isn't an aggregate of groupby and max columns throws here, unlike
        // Dataverse, which also answers plain fetches and count, sum, avg and min aggregates.
        if ((string)fetch.Attribute("aggregate") != "true" || attributes.Any(a => (string)a.Attribute("groupby") != "true" && (string)a.Attribute("aggregate") != "max"))
            throw Platform.Fault("Only aggregate fetches that group by and take a max are supported.");
        var groupBy = attributes.Where(a => (string)a.Attribute("groupby") == "true").ToList();
        var rows = Run(platform, query).Entities;
        var result = new EntityCollection { EntityName = table };
        foreach (var group in rows.GroupBy(r => string.Join("|", groupBy.Select(a => Normalize(Value(r, (string)a.Attribute("name")))))))
        {
            var row = new Entity(table);
            foreach (var a in attributes)
            {
                var name = (string)a.Attribute("name");
                var value = (string)a.Attribute("groupby") == "true"
                    ? Value(group.First(), name)
                    : group.Select(r => Value(r, name)).Where(v => v != null).OrderBy(Normalize, Comparer.Instance).LastOrDefault();
                row[(string)a.Attribute("alias") ?? name] = new AliasedValue(table, name, value);
            }
            result.Entities.Add(row);
        }
        return result;
    }

    private static FilterExpression Filter(XElement filter)
    {
        var result = new FilterExpression((string)filter?.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
        if (filter == null) return result;
        foreach (var c in filter.Elements("condition"))
        {
            var op = (string)c.Attribute("operator") switch
            {
                "eq" => ConditionOperator.Equal, "ne" => ConditionOperator.NotEqual, "null" => ConditionOperator.Null,
                "not-null" => ConditionOperator.NotNull, "like" => ConditionOperator.Like, "lt" => ConditionOperator.LessThan,
                "on-or-before" => ConditionOperator.OnOrBefore,
                var other => throw Platform.Fault($"The fetch operator {other} isn't supported.")
            };
            var value = (string)c.Attribute("value");
            result.Conditions.Add(value == null ? new ConditionExpression((string)c.Attribute("attribute"), op)
                : new ConditionExpression((string)c.Attribute("attribute"), op, value));
        }
        foreach (var f in filter.Elements("filter")) result.Filters.Add(Filter(f));
        return result;
    }
}
