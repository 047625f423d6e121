// Stand-in for the Notion API, for local runs and tests: Notion's data source filter objects (property conditions, and/or compounds) applied to page properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NotionServer
{
    /// <summary>
    /// Evaluates a Notion filter against a page's "properties" object. Supported: compound
    /// {"or":[..]} / {"and":[..]} (nested; an empty list places no condition), and property filters
    /// {"property": NAME, KIND: {OPERATOR: VALUE}} where KIND is "title" or "rich_text" on text
    /// properties (title, rich_text), "number" on number properties, and "formula" with a "number",
    /// "string" or "checkbox" sub-condition on formula properties. Null-valued operators are ignored,
    /// since clients that serialise every field send them.
    /// </summary>
    public static class Filters
    {
        static readonly string[] TextKinds = { "title", "rich_text" };

        public static bool Matches(JObject properties, JObject filter)
        {
            var or = NonNull(filter["or"]);
            var and = NonNull(filter["and"]);
            if (or != null || and != null)
            {
                if (or != null && and != null)
                    throw new QueryException("body failed validation: a compound filter has either `or` or `and`, not both.");
                if (!((or ?? and) is JArray list) || list.Any(x => !(x is JObject)))
                    throw new QueryException("body failed validation: body.filter." + (or != null ? "or" : "and") + " should be an array of filter objects.");
                var subs = list.Cast<JObject>();
                return or != null ? !list.Any() || subs.Any(s => Matches(properties, s)) : subs.All(s => Matches(properties, s));
            }

            string name = (string)filter["property"];
            if (name == null)
            {
                if (filter["timestamp"] != null)
                    throw new QueryException("Timestamp filters are not supported by this stand-in.");
                throw new QueryException("body failed validation: body.filter.property should be defined, instead was `undefined`.");
            }
            var property = properties[name] as JObject
                ?? properties.Properties().Select(p => p.Value as JObject).FirstOrDefault(p => (string)p?["id"] == name);
            if (property == null)
                throw new QueryException("Could not find property with name or id: " + name);

            var conditions = filter.Properties().Where(p => p.Name != "property" && p.Name != "type" && NonNull(p.Value) != null).ToList();
            if (conditions.Count != 1)
                throw new QueryException("body failed validation: body.filter should have exactly one condition for property `" + name + "`.");
            string kind = conditions[0].Name;
            var condition = conditions[0].Value as JObject
                ?? throw new QueryException("body failed validation: body.filter." + kind + " should be an object.");
            string propertyType = (string)property["type"];

            switch (propertyType)
            {
                case "title":
                case "rich_text":
                    RequireKind(kind, name, propertyType, TextKinds);
                    return MatchText(PlainText(property[propertyType]), condition, kind);
                case "number":
                    RequireKind(kind, name, propertyType, "number");
                    return MatchNumber(ToNumber(property["number"]), condition, kind);
                case "formula":
                    RequireKind(kind, name, propertyType, "formula");
                    return MatchFormula((JObject)property["formula"], condition);
                default:
                    throw new QueryException("Filtering on a " + propertyType + " property is not supported by this stand-in.");
            }
        }

        /// <summary>The value a sort on this property orders by: text, number, or null when empty.</summary>
        public static IComparable SortKey(JToken property)
        {
            string type = (string)property?["type"];
            switch (type)
            {
                case "title":
                case "rich_text":
                    string text = PlainText(property[type]);
                    return text.Length == 0 ? null : text;
                case "number":
                    return ToNumber(property["number"]);
                case "formula":
                    var f = (JObject)property["formula"];
                    var v = f[(string)f["type"]];
                    return v == null || v.Type == JTokenType.Null ? null
                        : v.Type == JTokenType.Float || v.Type == JTokenType.Integer ? (IComparable)(double)v : v.ToString();
                default:
                    return null;
            }
        }

        static bool MatchFormula(JObject formula, JObject condition)
        {
            string resultType = (string)formula["type"];
            var sub = condition.Properties().Where(p => NonNull(p.Value) != null).ToList();
            if (sub.Count != 1 || !(sub[0].Value is JObject subCondition))
                throw new QueryException("body failed validation: a formula filter should have one of `string`, `number`, `checkbox`, `date`.");
            string subKind = sub[0].Name;
            // A condition on another result type matches nothing, as in Notion.
            if (subKind != resultType) return false;
            var value = formula[resultType];
            switch (subKind)
            {
                case "number": return MatchNumber(ToNumber(value), subCondition, "formula.number");
                case "string": return MatchText(value?.Type == JTokenType.String ? (string)value : "", subCondition, "formula.string");
                case "checkbox":
                    bool b = value?.Type == JTokenType.Boolean && (bool)value;
                    var eq = NonNull(subCondition["equals"]);
                    var ne = NonNull(subCondition["does_not_equal"]);
                    if (eq != null) return b == (bool)eq;
                    if (ne != null) return b != (bool)ne;
                    throw new QueryException("body failed validation: a checkbox condition needs `equals` or `does_not_equal`.");
                default:
                    throw new QueryException("Formula filters on " + subKind + " results are not supported by this stand-in.");
            }
        }

        static bool MatchText(string value, JObject condition, string kind)
        {
            var (op, arg) = SingleOperator(condition, kind);
            switch (op)
            {
                case "equals": return value == ArgString(arg, kind, op);
                case "does_not_equal": return value != ArgString(arg, kind, op);
                case "contains": return value.IndexOf(ArgString(arg, kind, op), StringComparison.OrdinalIgnoreCase) >= 0;
                case "does_not_contain": return value.IndexOf(ArgString(arg, kind, op), StringComparison.OrdinalIgnoreCase) < 0;
                case "starts_with": return value.StartsWith(ArgString(arg, kind, op), StringComparison.OrdinalIgnoreCase);
                case "ends_with": return value.EndsWith(ArgString(arg, kind, op), StringComparison.OrdinalIgnoreCase);
                case "is_empty": return value.Length == 0;
                case "is_not_empty": return value.Length > 0;
                default: throw new QueryException("body failed validation: unknown " + kind + " operator `" + op + "`.");
            }
        }

        static bool MatchNumber(double? value, JObject condition, string kind)
        {
            var (op, arg) = SingleOperator(condition, kind);
            if (op == "is_empty") return value == null;
            if (op == "is_not_empty") return value != null;
            if (arg.Type != JTokenType.Integer && arg.Type != JTokenType.Float)
                throw new QueryException("body failed validation: body.filter." + kind + "." + op + " should be a number.");
            double x = (double)arg;
            if (value == null) return op == "does_not_equal";
            double v = value.Value;
            switch (op)
            {
                case "equals": return v == x;
                case "does_not_equal": return v != x;
                case "greater_than": return v > x;
                case "less_than": return v < x;
                case "greater_than_or_equal_to": return v >= x;
                case "less_than_or_equal_to": return v <= x;
                default: throw new QueryException("body failed validation: unknown " + kind + " operator `" + op + "`.");
            }
        }

        static (string, JToken) SingleOperator(JObject condition, string kind)
        {
            var ops = condition.Properties().Where(p => NonNull(p.Value) != null).ToList();
            if (ops.Count != 1)
                throw new QueryException("body failed validation: body.filter." + kind + " should have exactly one operator, instead had " + ops.Count + ".");
            return (ops[0].Name, ops[0].Value);
        }

        static string ArgString(JToken arg, string kind, string op)
        {
            if (arg.Type != JTokenType.String)
                throw new QueryException("body failed validation: body.filter." + kind + "." + op + " should be a string.");
            return (string)arg;
        }

        static void RequireKind(string kind, string name, string propertyType, params string[] allowed)
        {
            if (!allowed.Contains(kind))
                throw new QueryException("body failed validation: filter `" + kind + "` cannot be used on property `" + name + "` of type `" + propertyType + "`.");
        }

        static string PlainText(JToken richText) =>
            richText is JArray a ? string.Concat(a.Select(t => (string)t["plain_text"] ?? "")) : "";

        static double? ToNumber(JToken t) =>
            t == null || t.Type == JTokenType.Null ? (double?)null : Convert.ToDouble(((JValue)t).Value, CultureInfo.InvariantCulture);

        static JToken NonNull(JToken t) => t == null || t.Type == JTokenType.Null ? null : t;
    }
}
