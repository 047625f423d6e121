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
    /// API does: Bearer token required, filters applied to the pages of unitcosts.json (beside the
    /// program), results as a "list" of "page" objects; everything else is an error object.
    /// </summary>
    public static class Program
    {
        static UnitCostStore _store;

        public static int Main(string[] args)
        {
            int port = 8091;
            if (args.Length == 2 && args[0] == "--port") port = int.Parse(args[1]);
            else if (args.Length > 0)
            {
                Console.Error.WriteLine("usage: NotionServer [--port 8091]");
                return 2;
            }

            string dataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "unitcosts.json");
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
            if (!isQuery || req.HttpMethod != "POST")
                return (404, Error(404, "invalid_request_url", "Invalid request URL."));

            // Notion checks the token before anything else.
            string auth = req.Headers["Authorization"] ?? "";
            // Any non-empty Bearer token is accepted here, unlike Notion, which answers 401
            // unauthorized for a token it does not recognise.
            string token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
            if (token.Length == 0)
                return (401, Error(401, "unauthorized", "API token is invalid."));

            // Every data source id is served the same rows here, while Notion answers 404
            // object_not_found for an id the integration cannot reach.
            string dataSourceId = Uri.UnescapeDataString(parts[2]);

            string text;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                text = reader.ReadToEnd();
            // A body that is not valid JSON throws here and becomes a 500 in Handle, whereas
            // Notion answers 400 invalid_json.
            JObject query = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);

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
