/*
 * Stand-in for the trade site's API, for runs without the real site: serves the listings in
 * listings.json beside it on 127.0.0.1 (port from the first argument, 8765 by default).
 * POST /api/trade2/search/poe2/{league} finds the league's listings whose item matches the query's
 * type and name where they are given, and remembers their ids under a new query id;
 * GET /api/trade2/fetch/{ids}?query={id} answers with those listings; anything else is a 404.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace TradeServer
{
    public static class TradeServer
    {
        private static readonly Dictionary<string, string[]> Queries = new Dictionary<string, string[]>();
        private static List<JsonObject> _listings = new List<JsonObject>();

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "8765";
            _listings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "listings.json")))!
                .AsArray().Select(n => n!.AsObject()).ToList();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Trade site stand-in on http://127.0.0.1:{port}");
            while (true)
            {
                var context = listener.GetContext();
                var status = 200;
                JsonObject reply;
                try
                {
                    reply = Answer(context.Request, ref status);
                }
                catch (Exception ex)
                {
                    status = 400;
                    reply = Error(2, ex.Message);
                }
                var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static JsonObject Answer(HttpListenerRequest request, ref int status)
        {
            var path = request.Url.AbsolutePath.Split('/');
            if (request.HttpMethod == "POST" && path.Length == 6 && string.Join("/", path, 0, 5) == "/api/trade2/search/poe2")
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var query = JsonNode.Parse(reader.ReadToEnd())?["query"];
                var league = Uri.UnescapeDataString(path[5]);
                var ids = _listings.Where(l => (string?)l["league"] == league
                        && Matches(query?["type"], l["item"]!["baseType"]) && Matches(query?["name"], l["item"]!["name"]))
                    .Select(l => (string)l["id"]!).ToArray();
                var id = Guid.NewGuid().ToString("N").Substring(0, 10);
                Queries[id] = ids;
                return new JsonObject { ["id"] = id, ["result"] = new JsonArray(ids.Select(i => (JsonNode?)i).ToArray()), ["total"] = ids.Length };
            }
            if (request.HttpMethod == "GET" && path.Length == 5 && string.Join("/", path, 0, 4) == "/api/trade2/fetch"
                && Queries.TryGetValue(request.QueryString["query"] ?? "", out var known))
            {
                var wanted = path[4].Split(',').Intersect(known).ToList();
                return new JsonObject { ["result"] = new JsonArray(_listings.Where(l => wanted.Contains((string)l["id"]!)).Select(l => l.DeepClone()).ToArray()) };
            }
            status = 404;
            return Error(1, "Resource not found");
        }

        private static JsonObject Error(int code, string message)
            => new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

        // A query field that is absent matches every item; a given one must equal the item's, in any case.
        private static bool Matches(JsonNode? wanted, JsonNode? actual)
            => wanted == null || string.Equals((string?)wanted, (string?)actual, StringComparison.OrdinalIgnoreCase);
    }
}
