// Stand-in for the Notion API, for local runs and tests: the unit-cost rows of unitcosts.json as Notion page objects, and the data source query over them (filter only).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NotionServer
{
    /// <summary>One line of the unit-cost table as the data file holds it.</summary>
    public class UnitCostRow
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("unitPrice")] public double? UnitPrice { get; set; }
        [JsonProperty("unit")] public string Unit { get; set; }
        [JsonProperty("costPrice")] public double? CostPrice { get; set; }
    }

    /// <summary>A request the API would refuse with 400 validation_error.</summary>
    public class QueryException : Exception
    {
        public QueryException(string message) : base(message) { }
    }

    /// <summary>
    /// The data source's schema matches the plug-in's table: Name (title), タイプ (rich_text),
    /// 単価 (formula evaluating to a number), 単位 (rich_text), 原価（単価） (number).
    /// </summary>
    public class UnitCostStore
    {
        public const string PropName = "Name";
        public const string PropType = "タイプ";
        public const string PropUnitPrice = "単価";
        public const string PropUnit = "単位";
        public const string PropCostPrice = "原価（単価）";

        const string Timestamp = "2025-01-06T00:00:00.000Z";
        const string UserId = "a1b2c3d4-0000-4000-8000-000000000001";

        public List<UnitCostRow> Rows { get; private set; }

        public static UnitCostStore Load(string path)
        {
            // The data file may start with a // comment line; Json.NET skips comments.
            var rows = JsonConvert.DeserializeObject<List<UnitCostRow>>(File.ReadAllText(path, Encoding.UTF8));
            if (rows == null) throw new InvalidDataException("the file holds no list of rows");
            foreach (var r in rows)
                if (string.IsNullOrEmpty(r.Name)) throw new InvalidDataException("a row has no name");
            return new UnitCostStore { Rows = rows };
        }

        /// <summary>
        /// The answer to POST /v1/data_sources/{id}/query: the filter applied as Notion does, then one
        /// "list" page of "page" objects (the table is far below Notion's page size of 100).
        /// </summary>
        public JObject Query(string dataSourceId, JObject query)
        {
            var pages = Rows.Select((r, i) => ToPage(r, i, dataSourceId)).ToList();

            if (query["filter"] is JObject f)
                pages = pages.Where(p => Filters.Matches((JObject)p["properties"], f)).ToList();

            return new JObject
            {
                ["object"] = "list",
                ["results"] = new JArray(pages),
                ["next_cursor"] = JValue.CreateNull(),
                ["has_more"] = false,
                ["type"] = "page_or_data_source",
                ["page_or_data_source"] = new JObject(),
                ["request_id"] = Guid.NewGuid().ToString(),
            };
        }

        JObject ToPage(UnitCostRow row, int index, string dataSourceId)
        {
            string id = StableId("page:" + index + ":" + row.Name);
            return new JObject
            {
                ["object"] = "page",
                ["id"] = id,
                ["created_time"] = Timestamp,
                ["last_edited_time"] = Timestamp,
                ["created_by"] = new JObject { ["object"] = "user", ["id"] = UserId },
                ["last_edited_by"] = new JObject { ["object"] = "user", ["id"] = UserId },
                ["cover"] = null,
                ["icon"] = null,
                ["parent"] = new JObject
                {
                    ["type"] = "data_source_id",
                    ["data_source_id"] = dataSourceId,
                    ["database_id"] = StableId("database:" + dataSourceId),
                },
                ["archived"] = false,
                ["in_trash"] = false,
                ["is_locked"] = false,
                ["properties"] = new JObject
                {
                    [PropName] = new JObject { ["id"] = "title", ["type"] = "title", ["title"] = RichText(row.Name) },
                    [PropType] = new JObject { ["id"] = "%3BtYp", ["type"] = "rich_text", ["rich_text"] = RichText(row.Type) },
                    [PropUnitPrice] = new JObject
                    {
                        ["id"] = "%5DuPr",
                        ["type"] = "formula",
                        ["formula"] = new JObject { ["type"] = "number", ["number"] = Number(row.UnitPrice) },
                    },
                    [PropUnit] = new JObject { ["id"] = "uNit", ["type"] = "rich_text", ["rich_text"] = RichText(row.Unit) },
                    [PropCostPrice] = new JObject { ["id"] = "%3FcSt", ["type"] = "number", ["number"] = Number(row.CostPrice) },
                },
                ["url"] = "https://www.notion.so/" + id.Replace("-", ""),
                ["public_url"] = null,
            };
        }

        /// <summary>A JSON number written as Notion writes it: 6800, not 6800.0.</summary>
        static JToken Number(double? value)
        {
            if (!value.HasValue) return JValue.CreateNull();
            double v = value.Value;
            return Math.Abs(v) < 1e15 && v == Math.Floor(v) ? new JValue((long)v) : new JValue(v);
        }

        /// <summary>A rich text array: empty for no text, else one "text" item.</summary>
        static JArray RichText(string text)
        {
            if (string.IsNullOrEmpty(text)) return new JArray();
            return new JArray(new JObject
            {
                ["type"] = "text",
                ["text"] = new JObject { ["content"] = text, ["link"] = null },
                ["annotations"] = new JObject
                {
                    ["bold"] = false, ["italic"] = false, ["strikethrough"] = false,
                    ["underline"] = false, ["code"] = false, ["color"] = "default",
                },
                ["plain_text"] = text,
                ["href"] = null,
            });
        }

        /// <summary>A UUID that stays the same from run to run for the same seed.</summary>
        static string StableId(string seed)
        {
            using (var md5 = MD5.Create())
            {
                byte[] b = md5.ComputeHash(Encoding.UTF8.GetBytes(seed));
                b[6] = (byte)((b[6] & 0x0F) | 0x40);
                b[8] = (byte)((b[8] & 0x3F) | 0x80);
                string hex = string.Concat(b.Select(x => x.ToString("x2")));
                return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4) + "-"
                    + hex.Substring(16, 4) + "-" + hex.Substring(20, 12);
            }
        }
    }
}
