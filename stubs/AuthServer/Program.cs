// A stand-in for the sign-in API that src/Functions/OAuth/OAuthService.cs calls, for local runs and tests (not a sign-in service).
//
// Build:  dotnet build stubs/AuthServer/AuthServer.csproj
// Run:    mono stubs/AuthServer/bin/Debug/net48/AuthServer.exe [--port 8090] [--user SUB:EMAIL:NAME:PHONE:GROUPS]
//   --port N         listen on http://127.0.0.1:N/ (default 8090)
//   --user ...       the one user every sign-in returns: five fields joined by ':' (so no field may contain ':'),
//                    GROUPS joined by ','; SUB and EMAIL are required, NAME, PHONE and GROUPS may be empty
//                    (an empty one leaves that claim out), e.g. --user "u-001:taro@example.com:Taro Yamada:+819012345678:admin,users"
//                    default: test-user:test@example.com:Test User:+819000000000:users
// Prints "listening on http://127.0.0.1:<port>/" once ready, then one line per request.
//
// Routes (JSON names are those of src/Classes/OAuth/OAuthModels.cs):
//   GET  /                      200 {service, status}
//   POST /auth/oauth/authorize  {redirect_uri, state, scope} -> {authorization_url} = http://127.0.0.1:<port>/login?redirect_uri=..&state=..
//   GET  /login                 302 to redirect_uri?code=<one-time code>&state=<same state> (no page, no password)
//   POST /auth/token            {code, redirect_uri} -> {access_token, id_token, refresh_token, expires_in, token_type};
//                               a code works once
//   POST /auth/refresh          {refresh_token} -> the same shape; new access and id tokens, the same refresh token (still valid)
//   anything else, a used code or an unknown refresh token: 4xx {error, message}
// The id_token is an unsigned JWT (the plug-in reads its payload only) carrying the claims UserInfo
// reads: sub, email, email_verified, name, phone_number, phone_number_verified, cognito:groups.
// State lives in memory only: codes and refresh tokens are forgotten when the server stops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AuthServer
{
    internal static class Program
    {
        private static int _port = 8090;
        private const int ExpiresIn = 3600;
        private static string _sub = "test-user", _email = "test@example.com", _name = "Test User", _phone = "+819000000000";
        private static string[] _groups = { "users" };

        // A code is removed at its first use.
        private static readonly HashSet<string> Codes = new HashSet<string>();
        private static readonly HashSet<string> RefreshTokens = new HashSet<string>();

        private static int Main(string[] args)
        {
            try
            {
                ParseArgs(args);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is IndexOutOfRangeException)
            {
                Console.Error.WriteLine("AuthServer: " + ex.Message);
                Console.Error.WriteLine("usage: AuthServer.exe [--port N] [--user SUB:EMAIL:NAME:PHONE:GROUP1,GROUP2]");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{_port}/");
            listener.Start();
            Console.WriteLine($"listening on http://127.0.0.1:{_port}/");
            Console.Out.Flush();

            // One request at a time: the stand-in has no need for more, and its tables need no locks.
            while (true)
            {
                var context = listener.GetContext();
                Handle(context);
            }
        }

        private static void ParseArgs(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port":
                        _port = int.Parse(args[++i]);
                        if (_port <= 0 || _port > 65535) throw new ArgumentException("--port must be 1..65535");
                        break;
                    case "--user":
                        var f = args[++i].Split(':');
                        if (f.Length != 5) throw new ArgumentException("--user takes SUB:EMAIL:NAME:PHONE:GROUPS (five fields, some may be empty)");
                        if (f[0].Length == 0 || f[1].Length == 0) throw new ArgumentException("--user needs a SUB and an EMAIL");
                        (_sub, _email, _name, _phone) = (f[0], f[1], f[2], f[3]);
                        _groups = f[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        break;
                    default:
                        throw new ArgumentException("unknown argument " + args[i]);
                }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            string note = "";
            try
            {
                (status, note) = Route(context);
            }
            catch (Exception ex)
            {
                status = 500;
                note = ex.GetType().Name + ": " + ex.Message;
                try { WriteJson(context.Response, 500, new { error = "server_error", message = ex.Message }); } catch { /* response already gone */ }
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {request.Url.AbsolutePath} -> {status}{(note.Length > 0 ? " " + note : "")}");
            Console.Out.Flush();
            try { context.Response.Close(); } catch { /* client gone */ }
        }

        private static (int, string) Route(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            if (path.Length == 0) path = "/";

            switch (request.HttpMethod + " " + path)
            {
                case "GET /":
                    return (WriteJson(response, 200, new { service = "AuthServer (sign-in API stand-in)", status = "ok" }), "");
                case "POST /auth/oauth/authorize":
                    return Authorize(request, response);
                case "GET /login":
                    return Login(request, response);
                case "POST /auth/token":
                    return Token(request, response);
                case "POST /auth/refresh":
                    return Refresh(request, response);
            }
            return Error(response, 404, "not_found", "no route " + request.HttpMethod + " " + path);
        }

        // POST /auth/oauth/authorize {redirect_uri, state, scope} -> {authorization_url}
        private static (int, string) Authorize(HttpListenerRequest request, HttpListenerResponse response)
        {
            var body = ReadJsonBody(request);
            var redirectUri = (string)body["redirect_uri"];
            var state = (string)body["state"];
            var url = $"http://127.0.0.1:{_port}/login?redirect_uri={Uri.EscapeDataString(redirectUri)}";
            if (state != null) url += "&state=" + Uri.EscapeDataString(state);
            return (WriteJson(response, 200, new { authorization_url = url }), "scope=" + ((string)body["scope"] ?? ""));
        }

        // GET /login?redirect_uri=..&state=.. -> 302 redirect_uri?code=..&state=..
        private static (int, string) Login(HttpListenerRequest request, HttpListenerResponse response)
        {
            var redirectUri = request.QueryString["redirect_uri"];
            var state = request.QueryString["state"];
            var code = RandomToken(24);
            Codes.Add(code);
            var location = redirectUri + (redirectUri.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code);
            if (state != null) location += "&state=" + Uri.EscapeDataString(state);

            response.StatusCode = 302;
            response.RedirectLocation = location;
            var html = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><body>Signed in as {WebUtility.HtmlEncode(_email)}; continue at <a href=\"{WebUtility.HtmlEncode(location)}\">the callback</a>.</body></html>");
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = html.Length;
            response.OutputStream.Write(html, 0, html.Length);
            return (302, "code issued for " + redirectUri);
        }

        // POST /auth/token {code, redirect_uri} -> tokens
        private static (int, string) Token(HttpListenerRequest request, HttpListenerResponse response)
        {
            var code = (string)ReadJsonBody(request)["code"];
            if (code == null || !Codes.Remove(code)) return Error(response, 400, "invalid_grant", "unknown or already used authorization code");

            var refreshToken = RandomToken(32);
            RefreshTokens.Add(refreshToken);
            return (WriteJson(response, 200, NewTokens(refreshToken)), "code exchanged");
        }

        // POST /auth/refresh {refresh_token} -> tokens (same refresh token)
        private static (int, string) Refresh(HttpListenerRequest request, HttpListenerResponse response)
        {
            var refreshToken = (string)ReadJsonBody(request)["refresh_token"];
            if (refreshToken == null || !RefreshTokens.Contains(refreshToken)) return Error(response, 401, "invalid_grant", "unknown refresh token");
            return (WriteJson(response, 200, NewTokens(refreshToken)), "tokens refreshed");
        }

        // The TokenResponse shape of OAuthModels.cs.
        private static object NewTokens(string refreshToken) => new Dictionary<string, object>
        {
            ["access_token"] = RandomToken(32),
            ["id_token"] = MakeIdToken(),
            ["refresh_token"] = refreshToken,
            ["expires_in"] = ExpiresIn,
            ["token_type"] = "Bearer",
        };

        // An unsigned JWT (header.payload. in base64url without padding) whose payload has the UserInfo claims.
        private static string MakeIdToken()
        {
            var claims = new JObject
            {
                ["sub"] = _sub,
                ["email"] = _email,
                ["email_verified"] = true,
            };
            if (_name.Length > 0) claims["name"] = _name;
            if (_phone.Length > 0) { claims["phone_number"] = _phone; claims["phone_number_verified"] = true; }
            if (_groups.Length > 0) claims["cognito:groups"] = new JArray(_groups);

            var header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}"));
            return header + "." + Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None))) + ".";
        }

        private static JObject ReadJsonBody(HttpListenerRequest request)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            return JObject.Parse(reader.ReadToEnd());
        }

        // The ErrorResponse shape of OAuthModels.cs.
        private static (int, string) Error(HttpListenerResponse response, int status, string error, string message)
            => (WriteJson(response, status, new { error, message }), error + ": " + message);

        private static int WriteJson(HttpListenerResponse response, int status, object value)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            return status;
        }

        private static byte[] RandomBytes(int n)
        {
            var bytes = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return bytes;
        }

        private static string RandomToken(int bytes) => Base64Url(RandomBytes(bytes));

        private static string Base64Url(byte[] bytes)
            => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
