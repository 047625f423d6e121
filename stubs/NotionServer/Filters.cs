// Stand-in for the Notion API, for local runs and tests: Notion's data source filter objects (text equality, and/or compounds) applied to page properties.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace NotionServer
{
    /// <summary>
    /// Evaluates a Notion filter against a page's "properties" object, as far as the cost table's
    /// queries go: compound {"or":[..]} / {"and":[..]} (nested; an empty "or" places no condition),
    /// and property filters {"property": NAME, KIND: {"equals": TEXT}} where KIND is the text
    /// property's own type, "title" or "rich_text". Null-valued fields are ignored, since clients
    /// that serialise every field send them.
    /// </summary>
    public static class Filters
    {
        static readonly string[] TextKinds = { "title", "rich_text" };

        public static bool Matches(JObject properties, JObject filter)
        {
            if (NonNull(filter["or"]) is JArray or) return !or.Any() || or.Cast<JObject>().Any(s => Matches(properties, s));
            if (NonNull(filter["and"]) is JArray and) return and.Cast<JObject>().All(s => Matches(properties, s));

            var property = properties[(string)filter["property"] ?? ""] as JObject;
            string propertyType = (string)property?["type"];
            var equals = TextKinds.Contains(propertyType) ? NonNull(NonNull(filter[propertyType])?["equals"]) : null;
            if (equals == null)
                throw new QueryException("body failed validation: only `equals` filters of the text property's own type (title or rich_text) are served here.");
            return PlainText(property[propertyType]) == (string)equals;
        }

        static string PlainText(JToken richText) =>
            richText is JArray a ? string.Concat(a.Select(t => (string)t["plain_text"] ?? "")) : "";

        static JToken NonNull(JToken t) => t == null || t.Type == JTokenType.Null ? null : t;
    }
}
