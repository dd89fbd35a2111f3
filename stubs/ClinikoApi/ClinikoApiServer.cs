// Stand-in for the Cliniko REST API (https://api.<shard>.cliniko.com/v1) and the Amazon S3 bucket its attachment presigned
// posts point to, for the calls RadZen.Common.ClinikoAPI.ClinikoClient makes: patients (get; list with q[]=field:=value
// filters and paging), patient attachments (presigned post, multipart upload, create, list, get, contents, delete), HTTP basic
// API-key auth. Data is kept in memory; patients are seeded from a JSON array file.
// Usage: ClinikoApi --seed <patients.json> [--api-key <key>] [--urls http://127.0.0.1:5088]
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace ClinikoApi
{
    public static class ClinikoApiServer
    {
        public const string DefaultApiKey = "test-api-key";

        public static Task Main(string[] args) => Create(args).RunAsync();

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var apiKey = app.Configuration["api-key"] ?? DefaultApiKey;
            var seed = app.Configuration["seed"];
            var patients = seed is null ? new List<JsonObject>() : JsonNode.Parse(File.ReadAllText(seed)).AsArray().Select(n => n.AsObject()).ToList();
            var attachments = new List<JsonObject>();
            var uploads = new Dictionary<string, (string Name, string Type, byte[] Bytes)>();
            var contents = new Dictionary<long, (string Name, string Type, byte[] Bytes)>();
            var policies = new HashSet<string>();
            var gate = new object();
            long nextId = patients.Select(p => long.TryParse(p["id"]?.ToString(), out var i) ? i : 0).DefaultIfEmpty().Max() + 1;
            foreach (var p in patients.Where(p => p["id"] is null))
            {
                p["id"] = nextId++;
            }

            string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
            JsonObject Find(IEnumerable<JsonObject> items, long id) => items.FirstOrDefault(o => o["id"]?.ToString() == id.ToString());
            JsonObject Out(HttpRequest r, JsonObject o, string schema)
            {
                var copy = o.DeepClone().AsObject();
                copy["links"] = new JsonObject { ["self"] = $"{Base(r)}/v1/{schema}/{o["id"]}" };
                return copy;
            }

            IResult List(HttpRequest r, string schema, IEnumerable<JsonObject> items)
            {
                // Only the field:=value form is handled, and it is compared as exact text. Any
                // other operator gets a 400 here, whereas the Cliniko API also accepts others,
                // such as not-equal, less or greater than, and wildcard matching.
                foreach (string filter in r.Query["q[]"])
                {
                    var parts = filter.Split(':', 2);
                    if (parts.Length < 2 || !parts[1].StartsWith('='))
                    {
                        return Results.BadRequest($"Unsupported filter [{filter}]; only field:=value is served.");
                    }
                    items = items.Where(o => o[parts[0]]?.ToString() == parts[1][1..]).ToList();
                }
                var all = items.ToList();
                int page = int.TryParse(r.Query["page"], out var pg) && pg > 0 ? pg : 1;
                int perPage = int.TryParse(r.Query["per_page"], out var pp) && pp > 0 ? Math.Min(pp, 100) : 50;
                string PageUrl(int n) => $"{Base(r)}{r.Path}?" + string.Join('&', r.Query.Where(q => q.Key != "page")
                    .SelectMany(q => q.Value.Select(v => $"{q.Key}={Uri.EscapeDataString(v)}")).Append($"page={n}"));
                var links = new JsonObject { ["self"] = PageUrl(page) };
                if (page * perPage < all.Count) links["next"] = PageUrl(page + 1);
                if (page > 1) links["previous"] = PageUrl(page - 1);
                return Results.Json(new JsonObject
                {
                    [schema] = new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).Select(o => (JsonNode)Out(r, o, schema)).ToArray()),
                    ["total_entries"] = all.Count,
                    ["links"] = links,
                });
            }

            app.Use(async (ctx, next) =>
            {
                var auth = ctx.Request.Headers.Authorization.ToString();
                string user = null;
                try
                {
                    user = auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':')[0] : null;
                }
                catch (FormatException) { }
                if (ctx.Request.Path.StartsWithSegments("/v1") && user != apiKey)
                {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"Cliniko\"";
                    return;
                }
                await next();
            });

            var v1 = app.MapGroup("/v1");
            v1.MapGet("/patients", (HttpRequest r) => { lock (gate) return List(r, "patients", patients); });
            v1.MapGet("/patients/{id:long}", (HttpRequest r, long id) =>
            {
                lock (gate) return Find(patients, id) is JsonObject p ? Results.Json(Out(r, p, "patients")) : Results.NotFound();
            });
            v1.MapGet("/patients/{id:long}/attachment_presigned_post", (HttpRequest r, long id) =>
            {
                lock (gate)
                {
                    if (Find(patients, id) is null) return Results.NotFound();
                    var policy = Guid.NewGuid().ToString("N");
                    policies.Add(policy);
                    return Results.Json(new
                    {
                        url = Base(r) + "/uploads",
                        fields = new Dictionary<string, string> { ["key"] = $"patients/{id}/{policy}/${{filename}}", ["success_action_status"] = "201", ["policy"] = policy },
                    });
                }
            });
            app.MapPost("/uploads", async (HttpRequest r) =>
            {
                var form = await r.ReadFormAsync();
                var file = form.Files.GetFile("file");
                using var bytes = new MemoryStream();
                await (file?.CopyToAsync(bytes) ?? Task.CompletedTask);
                lock (gate)
                {
                    // The policy is only a one-time token that is checked for presence and then
                    // removed. S3 verifies a signed policy, its expiry and its conditions, and
                    // none of these checks happen here.
                    if (file is null || !policies.Remove(form["policy"].ToString())) return Results.StatusCode(403);
                    var key = form["key"].ToString().Replace("${filename}", file.FileName);
                    uploads[$"{Base(r)}/uploads/{key}"] = (file.FileName, file.ContentType, bytes.ToArray());
                    // The 201 body has Location, Bucket and Key but no ETag, which S3 also
                    // includes in this response.
                    var xml = new XElement("PostResponse", new XElement("Location", $"{Base(r)}/uploads/{key}"), new XElement("Bucket", "uploads"), new XElement("Key", key));
                    return Results.Text(xml.ToString(), "application/xml", statusCode: int.TryParse(form["success_action_status"], out var s) ? s : 204);
                }
            });
            v1.MapPost("/patient_attachments", async (HttpRequest r) =>
            {
                var body = (await JsonNode.ParseAsync(r.Body))?.AsObject();
                lock (gate)
                {
                    if (!long.TryParse(body?["patient_id"]?.ToString(), out var pid) || Find(patients, pid) is null || !uploads.Remove(body["upload_url"]?.ToString() ?? "", out var up))
                    {
                        return Results.UnprocessableEntity("patient_id or upload_url is not valid.");
                    }
                    var a = new JsonObject
                    {
                        ["id"] = nextId, ["patient_id"] = pid, ["filename"] = up.Name, ["content_type"] = up.Type,
                        ["description"] = body["description"]?.DeepClone(), ["created_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    };
                    attachments.Add(a);
                    contents[nextId++] = up;
                    return Results.Json(Out(r, a, "patient_attachments"), statusCode: 201);
                }
            });
            v1.MapGet("/patient_attachments", (HttpRequest r) => { lock (gate) return List(r, "patient_attachments", attachments); });
            v1.MapGet("/patient_attachments/{id:long}", (HttpRequest r, long id) =>
            {
                lock (gate) return Find(attachments, id) is JsonObject a ? Results.Json(Out(r, a, "patient_attachments")) : Results.NotFound();
            });
            v1.MapGet("/patient_attachments/{id:long}/contents", (long id) =>
            {
                lock (gate) return contents.TryGetValue(id, out var c) ? Results.File(c.Bytes, c.Type, c.Name) : Results.NotFound();
            });
            v1.MapDelete("/patient_attachments/{id:long}", (long id) =>
            {
                lock (gate) return attachments.Remove(Find(attachments, id)) && contents.Remove(id) ? Results.NoContent() : Results.NotFound();
            });
            return app;
        }
    }
}
