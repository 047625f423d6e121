// Stand-in for the Notion API, for local runs and tests: serves POST /v1/data_sources/{id}/query from unitcosts.json.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NotionServer
{
    /// <summary>
    /// Answers the one Notion call the plug-in makes (Notion.Net's DataSources.QueryAsync) the way the
    /// API does: Bearer token required, Notion-Version required, filters applied to the pages of the
    /// data file, results as a paginated "list" of "page" objects; everything else is an error object.
    /// </summary>
    public static class Program
    {
        static UnitCostStore _store;

        public static int Main(string[] args)
        {
            int port = 8091;
            string dataPath = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                if (a == "--port" && next != null && int.TryParse(next, out var p)) { port = p; i++; }
                else if (a == "--data" && next != null) { dataPath = next; i++; }
                else if (a == "--help" || a == "-h")
                {
                    Console.WriteLine("NotionServer [--port 8091] [--data unitcosts.json]");
                    return 0;
                }
                else
                {
                    Console.Error.WriteLine("unknown argument: " + a);
                    return 2;
                }
            }

            dataPath = dataPath ?? FindDataFile();
            try
            {
                _store = UnitCostStore.Load(dataPath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cannot read data file " + dataPath + ": " + ex.Message);
                return 1;
            }

            string prefix = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cannot listen on " + prefix + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("serving " + _store.Rows.Count + " unit-cost pages from " + dataPath);
            Console.WriteLine("listening on " + prefix);
            Console.Out.Flush();

            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
            return 0;
        }

        static string FindDataFile()
        {
            string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unitcosts.json");
            if (File.Exists(beside)) return beside;
            string here = Path.Combine(Directory.GetCurrentDirectory(), "unitcosts.json");
            return File.Exists(here) ? here : beside;
        }

        static void Handle(HttpListenerContext ctx)
        {
            int status;
            JObject body;
            try
            {
                (status, body) = Route(ctx.Request);
            }
            catch (Exception ex)
            {
                (status, body) = (500, Error(500, "internal_server_error", "Unexpected error: " + ex.Message));
            }
            try
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(body.ToString(Formatting.None));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // client went away
            }
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + status
                + (status == 200 && body["results"] is JArray r ? " (" + r.Count + " results)" : ""));
            Console.Out.Flush();
        }

        static (int, JObject) Route(HttpListenerRequest req)
        {
            string[] parts = req.Url.AbsolutePath.Trim('/').Split('/');
            bool isQuery = parts.Length == 4 && parts[0] == "v1" && parts[1] == "data_sources" && parts[3] == "query"
                && parts[2].Length > 0;
            if (!isQuery)
                return (404, Error(404, "invalid_request_url", "Invalid request URL."));
            if (req.HttpMethod != "POST")
                return (405, Error(405, "invalid_request", "Unsupported request: " + req.HttpMethod + " " + req.Url.AbsolutePath + "."));

            // Notion checks the token before anything else.
            string auth = req.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            if (token.Length == 0)
                return (401, Error(401, "unauthorized", "API token is invalid."));

            string version = req.Headers["Notion-Version"];
            if (string.IsNullOrWhiteSpace(version))
                return (400, Error(400, "missing_version",
                    "Notion-Version header failed validation: Notion-Version header should be defined, instead was `undefined`."));

            string dataSourceId = Uri.UnescapeDataString(parts[2]);

            string text;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            JObject query;
            try
            {
                query = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
            catch (JsonException)
            {
                return (400, Error(400, "invalid_json", "Error parsing JSON body."));
            }

            try
            {
                return (200, _store.Query(dataSourceId, query));
            }
            catch (QueryException ex)
            {
                return (400, Error(400, "validation_error", ex.Message));
            }
        }

        /// <summary>Notion's error object: {"object":"error","status":..,"code":..,"message":..,"request_id":..}.</summary>
        public static JObject Error(int status, string code, string message) => new JObject
        {
            ["object"] = "error",
            ["status"] = status,
            ["code"] = code,
            ["message"] = message,
            ["request_id"] = Guid.NewGuid().ToString(),
        };
    }
}
