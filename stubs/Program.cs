/*
 * Stand-in for every remote server the licensing client calls, for local runs and tests only:
 * floating licence server, cloud licensing, sign-in, remote configuration, package access list,
 * audit and analytics, all on one 127.0.0.1 port.
 * Licence routes refuse every request: no licence, lease or signed file is ever handed out.
 * Every request is written as one JSON line (method, path, status, body excerpt) to the log file.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Stubs
{
    public static class Program
    {
        const string k_Usage = "usage: Stubs --port PORT --log LOGFILE [--config REMOTE_CONFIG_JSON]";

        public static int Main(string[] args)
        {
            string port = null;
            string logPath = null;
            var configPath = Path.Combine(AppContext.BaseDirectory, "remote-config.json");
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        port = args[i + 1];
                        break;
                    case "--log":
                        logPath = args[i + 1];
                        break;
                    case "--config":
                        configPath = args[i + 1];
                        break;
                }
            }

            if (!int.TryParse(port, out var portNumber) || portNumber < 0 || string.IsNullOrEmpty(logPath))
            {
                Console.Error.WriteLine(k_Usage);
                return 2;
            }

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{portNumber}");
            var app = builder.Build();

            var server = new StubServer(Path.GetFullPath(logPath), configPath);
            app.Lifetime.ApplicationStarted.Register(() =>
            {
                // Read back from the bound address, so port 0 reports the port actually taken.
                server.BaseUrl = app.Urls.First().TrimEnd('/');
                Console.WriteLine($"listening on {server.BaseUrl}/");
            });
            app.Run(server.Handle);
            app.Run();
            return 0;
        }
    }

    class Reply
    {
        public int Status;
        public string ContentType;
        public string Body;
        public string Service;
        public JsonNode Payload;
    }

    class StubServer
    {
        const int k_ExcerptLength = 200;

        // Path prefixes of the services that would hand out a licence, lease or signed file.
        static readonly string[] k_LicencePrefixes =
        {
            "/v1/license",       // floating leases and borrow
            "/v1/activation",    // floating sessions and remote entitlements
            "/v2/license",       // replication
            "/licenses",         // seats and licence for context
            "/update/poll",      // ULF poll
            "/api/transactions", // ULF transactions
            "/license.fcgi",     // ULF activation
            "/packages",         // package access control list
        };

        static readonly JsonDocumentOptions k_JsonFileOptions = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        // Keeps quotes and apostrophes readable in answers and log lines.
        static readonly JsonSerializerOptions k_WriteOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        readonly string m_LogPath;
        readonly string m_ConfigPath;
        readonly object m_LogLock = new object();
        // Signed-in tokens, each mapped to the user id (foreign key) of its user name.
        readonly ConcurrentDictionary<string, string> m_Tokens = new ConcurrentDictionary<string, string>();

        public string BaseUrl { get; set; }

        public StubServer(string logPath, string configPath)
        {
            m_LogPath = logPath;
            m_ConfigPath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(m_LogPath));
            File.AppendAllText(m_LogPath, string.Empty);
        }

        public async Task Handle(HttpContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.Body, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync();
            }

            var path = request.Path.Value ?? "/";
            var reply = Dispatch(request, path, body);
            Record(request, path, body, reply);

            context.Response.StatusCode = reply.Status;
            if (reply.Body != null)
            {
                context.Response.ContentType = reply.ContentType;
                await context.Response.WriteAsync(reply.Body);
            }
        }

        Reply Dispatch(HttpRequest request, string path, string body)
        {
            var method = request.Method;
            if (k_LicencePrefixes.Any(prefix => path == prefix || path.StartsWith(prefix + "/")))
            {
                return Problem(403, "Forbidden",
                    $"This stand-in hands out no licence, lease or signed file: {method} {path} is refused.", path, "licence");
            }

            if (method == "POST" && path == "/api/login")
            {
                return Login(request, body);
            }

            if (method == "GET" && path == "/api/users/me")
            {
                return UserInfo(request);
            }

            var segments = path.Split('/');
            // "/v1/users/{foreignKey}/ccpa/irs/opt" splits into "", v1, users, id, ccpa, irs, opt.
            if (method == "GET" && segments.Length == 7 && path.StartsWith("/v1/users/") && path.EndsWith("/ccpa/irs/opt"))
            {
                return OptOutStatus(request, segments[3]);
            }

            if (method == "GET" && segments.Length == 3 && segments[1] == "config" && segments[2].Length > 0)
            {
                return RemoteConfiguration(segments[2]);
            }

            if (method == "POST" && path == "/v1/audit/entitlements")
            {
                return AcceptJson(body, path, "audit");
            }

            if (method == "POST" && path == "/v1/events")
            {
                return AcceptJson(body, path, "analytics");
            }

            return Problem(404, "Not Found", $"The stand-in has no route for {method} {path}.", path, "unknown");
        }

        Reply Login(HttpRequest request, string body)
        {
            string username = null;
            string password = null;
            if (request.ContentType != null && request.ContentType.StartsWith("application/x-www-form-urlencoded"))
            {
                var form = QueryHelpers.ParseQuery(body);
                username = form.TryGetValue("username", out var user) ? user.ToString() : null;
                password = form.TryGetValue("password", out var pass) ? pass.ToString() : null;
            }
            else
            {
                try
                {
                    var json = JsonNode.Parse(body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject;
                    username = json?["username"]?.GetValue<string>();
                    password = json?["password"]?.GetValue<string>();
                }
                catch (Exception e) when (e is JsonException or InvalidOperationException)
                {
                }
            }

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                return Problem(401, "Unauthorized", "A non-empty username and password are required.", "/api/login", "sign-in");
            }

            // Any non-empty user name and password signs in; this stub checks neither against an
            // account, unlike a real sign-in service.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            // Tokens live only in this in-memory map and are never expired, although the answer
            // announces expires_in of 3600 seconds; a real bearer-token service stops accepting a
            // token once that lifetime has passed.
            m_Tokens[token] = "user-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(username)))[..16].ToLowerInvariant();
            var answer = new JsonObject
            {
                ["access_token"] = token,
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600
            };
            return Json(200, answer, "sign-in");
        }

        Reply UserInfo(HttpRequest request)
        {
            if (!TryGetUser(request, out var foreignKey))
            {
                return Problem(401, "Unauthorized", "Unknown or missing bearer token.", request.Path, "sign-in");
            }

            return Json(200, new JsonObject { ["foreignKey"] = foreignKey }, "sign-in");
        }

        Reply OptOutStatus(HttpRequest request, string userId)
        {
            if (!TryGetUser(request, out var foreignKey))
            {
                return Problem(401, "Unauthorized", "Unknown or missing bearer token.", request.Path, "sign-in");
            }

            if (userId != foreignKey)
            {
                return Problem(404, "Not Found", $"No user {userId} for this token.", request.Path, "sign-in");
            }

            // Always reports optOutStatus true for a matching user, whatever the account, instead
            // of a stored per-user value.
            return Json(200, new JsonObject { ["optOutStatus"] = true }, "sign-in");
        }

        bool TryGetUser(HttpRequest request, out string foreignKey)
        {
            foreignKey = null;
            var authorization = request.Headers.Authorization.ToString();
            const string bearer = "Bearer ";
            return authorization.StartsWith(bearer, StringComparison.OrdinalIgnoreCase) &&
                m_Tokens.TryGetValue(authorization.Substring(bearer.Length).Trim(), out foreignKey);
        }

        /// <summary>
        /// Reads the file on every request, so a test may rewrite it while the stand-in runs.
        /// </summary>
        Reply RemoteConfiguration(string environment)
        {
            JsonObject configuration;
            try
            {
                configuration = JsonNode.Parse(File.ReadAllText(m_ConfigPath), null, k_JsonFileOptions)?[environment] as JsonObject;
            }
            catch (Exception e) when (e is IOException or JsonException or InvalidOperationException)
            {
                return Problem(500, "Internal Server Error", $"Cannot read {m_ConfigPath}: {e.Message}", "/config/" + environment, "config");
            }

            if (configuration == null)
            {
                return Problem(404, "Not Found", $"No configuration for environment {environment}.", "/config/" + environment, "config");
            }

            var text = configuration.ToJsonString(k_WriteOptions).Replace("{base}", BaseUrl);
            return new Reply { Status = 200, ContentType = "application/json", Body = text, Service = "config" };
        }

        Reply AcceptJson(string body, string path, string service)
        {
            JsonNode payload;
            try
            {
                payload = JsonNode.Parse(body);
            }
            catch (JsonException e)
            {
                return Problem(400, "Bad Request", "The body is not JSON: " + e.Message, path, service);
            }

            return new Reply { Status = 204, Service = service, Payload = payload };
        }

        static Reply Json(int status, JsonObject answer, string service)
        {
            return new Reply { Status = status, ContentType = "application/json", Body = answer.ToJsonString(k_WriteOptions), Service = service };
        }

        static Reply Problem(int status, string title, string detail, string instance, string service)
        {
            var problem = new JsonObject
            {
                ["type"] = "about:blank",
                ["title"] = title,
                ["status"] = status,
                ["detail"] = detail,
                ["instance"] = instance
            };
            return new Reply { Status = status, ContentType = "application/problem+json", Body = problem.ToJsonString(k_WriteOptions), Service = service };
        }

        /// <summary>
        /// One JSON line per request; audit and analytics requests carry their whole JSON body as
        /// "payload", every other request a short "body" excerpt.
        /// </summary>
        void Record(HttpRequest request, string path, string body, Reply reply)
        {
            var line = new JsonObject
            {
                ["time"] = DateTime.UtcNow.ToString("O"),
                ["service"] = reply.Service,
                ["method"] = request.Method,
                ["path"] = path,
                ["query"] = request.QueryString.Value,
                ["status"] = reply.Status
            };
            if (reply.Payload != null)
            {
                line["payload"] = reply.Payload;
            }
            else
            {
                line["body"] = body.Length > k_ExcerptLength ? body[..k_ExcerptLength] : body;
            }

            lock (m_LogLock)
            {
                File.AppendAllText(m_LogPath, line.ToJsonString(k_WriteOptions) + Environment.NewLine);
            }
        }
    }
}
