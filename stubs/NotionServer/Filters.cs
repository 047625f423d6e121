// Stand-in for the Notion API, for local runs and tests: Notion's data source filter objects (text equality, and/or compounds) applied to page properties.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NotionServer
{
    /// <summary>
    /// Evaluates a Notion filter against a page's "properties" object, as far as the cost table's
    /// queries go: compound {"or":[..]} / {"and":[..]} (nested; an empty list places no condition),
    /// and property filters {"property": NAME, KIND: {"equals": TEXT}} where KIND is "title" or
    /// "rich_text" on text properties (title, rich_text). Null-valued operators are ignored, since
    /// clients that serialise every field send them.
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
                throw new QueryException("body failed validation: body.filter.property should be defined, instead was `undefined`.");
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

            if (!TextKinds.Contains(propertyType))
                throw new QueryException("Filtering on a " + propertyType + " property is not supported by this stand-in.");
            if (!TextKinds.Contains(kind))
                throw new QueryException("body failed validation: filter `" + kind + "` cannot be used on property `" + name + "` of type `" + propertyType + "`.");
            var (op, arg) = SingleOperator(condition, kind);
            if (op != "equals")
                throw new QueryException("The " + kind + " operator `" + op + "` is not supported by this stand-in.");
            if (arg.Type != JTokenType.String)
                throw new QueryException("body failed validation: body.filter." + kind + ".equals should be a string.");
            return PlainText(property[propertyType]) == (string)arg;
        }

        static (string, JToken) SingleOperator(JObject condition, string kind)
        {
            var ops = condition.Properties().Where(p => NonNull(p.Value) != null).ToList();
            if (ops.Count != 1)
                throw new QueryException("body failed validation: body.filter." + kind + " should have exactly one operator, instead had " + ops.Count + ".");
            return (ops[0].Name, ops[0].Value);
        }

        static string PlainText(JToken richText) =>
            richText is JArray a ? string.Concat(a.Select(t => (string)t["plain_text"] ?? "")) : "";

        static JToken NonNull(JToken t) => t == null || t.Type == JTokenType.Null ? null : t;
    }
}
