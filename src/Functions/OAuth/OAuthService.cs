/*
 * Runs a browser-based OAuth sign-in for a Rhino plugin and refreshes tokens through a separate
 * API server. AuthenticateAsync first checks that the API answers, then creates a random state and
 * asks the API for an authorization URL. It then starts a local HttpListener, opens the browser,
 * and waits for the redirect. After checking the returned state, it exchanges the code for tokens
 * and reads user details from the ID token payload. The listener and the TaskCompletionSource are
 * instance fields shared by AuthenticateAsync, the background receive loop, ProcessCallback and
 * StopCallbackServer, so StartCallbackServer must run before the wait reads the completion source.
 * RefreshTokenAsync is a single standalone POST that does not use the listener.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Rhino;
using AlvoZo.Classes.OAuth;

namespace AlvoZo.Functions.OAuth
{
    /// <summary>
    /// OAuth 2.0認証サービスクラス
    /// 認証API との OAuth 認証フローを実装
    /// </summary>
    public class OAuthService
    {
        /// <summary>
        /// Read once when the type initializes; every endpoint path such as "/auth/token" is
        /// appended directly, so a trailing slash in the variable yields a double slash.
        /// </summary>
        private static readonly string API_BASE_URL = Environment.GetEnvironmentVariable("AUTH_API_BASE_URL") ?? "https://library-api.service.example";
        /// <summary>
        /// Must agree with the port written into REDIRECT_URI; the listener prefix is built from
        /// this value while the redirect URI is a fixed string.
        /// </summary>
        private const int CALLBACK_PORT = 8081;
        /// <summary>
        /// Sent both when requesting the authorization URL and again during token exchange, so the
        /// two requests carry the same value.
        /// </summary>
        private const string REDIRECT_URI = "http://localhost:8081/callback";
        // How long the browser sign-in may take before the wait gives up and the port is released.
        private static readonly TimeSpan CALLBACK_TIMEOUT = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Static, so one client serves all instances; the 30-second limit applies to every request
        /// and surfaces as a TaskCanceledException.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Replaced on each StartCallbackServer call and is not reset to null after stopping.
        /// </summary>
        private HttpListener? _httpListener;
        /// <summary>
        /// Settled by ProcessCallback or by the background loop's failure handler;
        /// AuthenticateAsync only awaits its Task.
        /// </summary>
        private TaskCompletionSource<(string code, string state)>? _callbackCompletionSource;

        /// <summary>
        /// OAuth認証フローを実行
        /// </summary>
        /// <returns>認証状態</returns>
        public async Task<AuthenticationState> AuthenticateAsync()
        {
            // The finally below stops the listener on success, on any thrown error, and on timeout
            // alike.
            try
            {
                // 0. APIサーバーの疎通確認
                await CheckApiServerAsync().ConfigureAwait(false);

                // 1. State生成
                var state = GenerateRandomState();

                // 2. 認証URL取得
                var authUrl = await GetAuthorizationUrlAsync(state).ConfigureAwait(false);
                
                // 3. ローカルサーバー起動
                StartCallbackServer();
                // The browser opens only after the listener has started, so the redirect cannot
                // arrive before anything is listening; OpenBrowser never throws and prints the URL
                // on failure.
                OpenBrowser(authUrl);

                // Rhino command-line output is how the user follows progress; the URL is printed
                // as well so it can be opened by hand.
                RhinoApp.WriteLine("🌐 ブラウザでOAuth認証を行ってください...");
                RhinoApp.WriteLine("🔗 認証URL: " + authUrl);

                // 4. コールバック待機
                var callbackTask = _callbackCompletionSource!.Task;
                // Races the callback against a 5-minute delay; if the delay wins, the exception
                // below is thrown, and the finally stops the listener, which ends the pending
                // receive in the background task.
                if (await Task.WhenAny(callbackTask, Task.Delay(CALLBACK_TIMEOUT)).ConfigureAwait(false) != callbackTask)
                {
                    // TotalMinutes renders as 5 for the current CALLBACK_TIMEOUT.
                    throw new TimeoutException("ブラウザでの認証が" + CALLBACK_TIMEOUT.TotalMinutes + "分以内に完了しませんでした。もう一度ログインしてください。");
                }
                // Awaiting the completed task either unwraps the (code, state) pair or rethrows
                // the exception ProcessCallback set, such as a provider error or a missing code.
                var (code, returnedState) = await callbackTask.ConfigureAwait(false);

                // 5. State検証
                if (returnedState != state)
                {
                    // The comparison is ordinal and exact; a callback with no state parameter
                    // arrives as an empty string and therefore always fails here.
                    throw new InvalidOperationException("State不一致 - CSRF攻撃の可能性があります。送信state: " + state + ", 受信state: " + returnedState);
                }
                
                // Reached only after the state matches, so the code is known to answer this login
                // attempt.
                RhinoApp.WriteLine("✅ 認可コードを受信しました");
                
                // 6. 認可コードをトークンに交換
                var tokenResponse = await ExchangeCodeForTokenAsync(code).ConfigureAwait(false);

                // 7. ユーザー情報を取得（IDトークンから）
                var userInfo = DecodeIdToken(tokenResponse.IdToken);

                // 8. 認証状態を作成
                var authState = new AuthenticationState
                {
                    IsAuthenticated = true,
                    AccessToken = tokenResponse.AccessToken,
                    IdToken = tokenResponse.IdToken,
                    RefreshToken = tokenResponse.RefreshToken,
                    ExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn),
                    UserInfo = userInfo
                };

                // Shows Name, falling back to Email when Name is null.
                RhinoApp.WriteLine("🎉 OAuth認証完了! ユーザー: " + (userInfo.Name ?? userInfo.Email));
                return authState;
            }
            catch (Exception ex)
            {
                // Logs the error and rethrows it with its original stack; the finally still runs
                // afterwards.
                RhinoApp.WriteLine("❌ OAuth認証エラー: " + ex.Message);
                throw;
            }
            finally
            {
                // Runs on every exit path, including failures before the listener exists, where
                // the null-conditional calls skip a null listener.
                StopCallbackServer();
            }
        }

        /// <summary>
        /// APIサーバーの疎通確認
        /// </summary>
        private async Task CheckApiServerAsync()
        {
            try
            {
                RhinoApp.WriteLine("🔍 APIサーバーの疎通確認中...");
                
                // A GET on the base URL's root; any 2xx status counts as reachable.
                using var response = await _httpClient.GetAsync(API_BASE_URL + "/").ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    RhinoApp.WriteLine("✅ APIサーバーが正常に動作しています");
                    // Also written to the console, which is visible when Rhino's command line is
                    // not.
                    Console.WriteLine("✅ APIサーバーが正常に動作しています");
                }
                else
                {
                    // A non-success status is raised as an HttpRequestException.
                    throw new HttpRequestException($"APIサーバーからエラーレスポンス: {response.StatusCode}");
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Applies where the runtime attaches a TimeoutException as the inner exception of
                // a client timeout; otherwise the timeout falls to the next clause.
                throw new HttpRequestException("APIサーバーへの接続がタイムアウトしました。サーバーが起動しているか確認してください。");
            }
            catch (TaskCanceledException)
            {
                // Any other cancellation is also turned into an HttpRequestException, so callers
                // handle a single exception type.
                throw new HttpRequestException("APIサーバーへの接続がキャンセルされました。");
            }
            catch (HttpRequestException)
            {
                // Connection failures such as a refused connection end up here with a fixed
                // message.
                throw new HttpRequestException("APIサーバー（http://localhost:8080）が起動していません。サーバーを起動してから再試行してください。");
            }
        }
        
        /// <summary>
        /// OAuth認可URL取得 (POST /auth/oauth/authorize)
        /// </summary>
        private async Task<string> GetAuthorizationUrlAsync(string state)
        {
            // The API builds the provider URL from these values; the scope requests the OpenID
            // Connect claims later read from the ID token.
            var requestBody = new OAuthAuthorizeRequest
            {
                RedirectUri = REDIRECT_URI,
                State = state,
                Scope = "openid email phone profile" // OIDC標準スコープ
            };
            
            var json = JsonConvert.SerializeObject(requestBody);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            RhinoApp.WriteLine("🔄 APIサーバーからOAuth認証URLを取得中...");
            
            // The response is disposed at the end of the method because of the using declaration.
            using var response = await _httpClient.PostAsync(API_BASE_URL + "/auth/oauth/authorize", content).ConfigureAwait(false);
            // The body is read before the status check so that it can be reported when the call
            // fails.
            var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // The error body is parsed as ErrorResponse; when that yields null or has no
                // Message, the raw body text goes into the exception instead.
                var error = JsonConvert.DeserializeObject<ErrorResponse>(responseJson);
                throw new HttpRequestException("OAuth認証URL取得に失敗: " + (error?.Message ?? responseJson));
            }
            
            var authResponse = JsonConvert.DeserializeObject<OAuthAuthorizeResponse>(responseJson);
            RhinoApp.WriteLine("✅ OAuth認証URL取得成功");
            
            // Expects a success body that deserializes to an object carrying AuthorizationUrl.
            return authResponse!.AuthorizationUrl;
        }
        
        /// <summary>
        /// 認可コードをアクセストークンに交換 (POST /auth/token)
        /// </summary>
        private async Task<TokenResponse> ExchangeCodeForTokenAsync(string code)
        {
            // The redirect URI is sent again because an authorization code grant must repeat the
            // value used when the code was issued.
            var requestBody = new TokenExchangeRequest
            {
                Code = code,
                RedirectUri = REDIRECT_URI
            };
            
            var json = JsonConvert.SerializeObject(requestBody);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            RhinoApp.WriteLine("🔄 APIサーバーでトークン交換中...");
            
            using var response = await _httpClient.PostAsync(API_BASE_URL + "/auth/token", content).ConfigureAwait(false);
            var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            
            if (!response.IsSuccessStatusCode)
            {
                var error = JsonConvert.DeserializeObject<ErrorResponse>(responseJson);
                throw new HttpRequestException("トークン交換に失敗: " + (error?.Message ?? responseJson));
            }
            
            // TokenResponse supplies the access, ID and refresh tokens plus ExpiresIn seconds,
            // which AuthenticateAsync turns into ExpiresAt.
            var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseJson);
            RhinoApp.WriteLine("✅ トークン交換成功");
            
            return tokenResponse!;
        }
        
        /// <summary>
        /// リフレッシュトークンを使用してアクセストークンを更新 (POST /auth/refresh)
        /// </summary>
        public async Task<TokenResponse> RefreshTokenAsync(string refreshToken)
        {
            // Rejects null, empty or whitespace input before any network call is made.
            if (string.IsNullOrWhiteSpace(refreshToken))
                throw new ArgumentException("リフレッシュトークンが無効です。", nameof(refreshToken));
            
            var requestBody = new RefreshTokenRequest
            {
                RefreshToken = refreshToken
            };
            
            var json = JsonConvert.SerializeObject(requestBody);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            RhinoApp.WriteLine("🔄 APIサーバーでトークン更新中...");
            
            // Independent of the login flow, so it can be called at any time with a stored refresh
            // token; the caller computes any new expiry.
            using var response = await _httpClient.PostAsync(API_BASE_URL + "/auth/refresh", content).ConfigureAwait(false);
            var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            
            if (!response.IsSuccessStatusCode)
            {
                var error = JsonConvert.DeserializeObject<ErrorResponse>(responseJson);
                throw new HttpRequestException("トークン更新に失敗: " + (error?.Message ?? responseJson));
            }
            
            var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseJson);
            RhinoApp.WriteLine("✅ トークン更新成功");
            
            return tokenResponse!;
        }
        
        /// <summary>
        /// ローカルコールバックサーバーを起動
        /// </summary>
        private void StartCallbackServer()
        {
            // A new listener is built for each sign-in; Start throws if the port is in use, and
            // that error leaves AuthenticateAsync through its catch and finally.
            _httpListener = new HttpListener();
            // The prefix covers every path on the port, so the first request of any path is
            // treated as the callback.
            _httpListener.Prefixes.Add($"http://localhost:{CALLBACK_PORT}/");
            _httpListener.Start();
            
            // Must be assigned here, before AuthenticateAsync reads the field to wait on it.
            _callbackCompletionSource = new TaskCompletionSource<(string, string)>();
            
            RhinoApp.WriteLine($"🚀 ローカルサーバーを http://localhost:{CALLBACK_PORT}/callback で起動しました");
            
            // バックグラウンドでコールバックを待機
            _ = Task.Run(async () =>
            {
                try
                {
                    // The break below means at most one request is ever handled.
                    while (_httpListener.IsListening)
                    {
                        // Blocks until a request arrives; stopping the listener ends this wait
                        // with an exception.
                        var context = await _httpListener.GetContextAsync().ConfigureAwait(false);
                        // ProcessCallback settles the completion source itself, so nothing is
                        // returned here.
                        ProcessCallback(context);
                        break; // 一度コールバックを受け取ったら終了
                    }
                }
                catch (ObjectDisposedException)
                {
                    // リスナーが停止された場合は正常
                }
                catch (Exception ex)
                {
                    // Other failures fault the wait; if the wait already ended, TrySetException
                    // has no effect.
                    _callbackCompletionSource?.TrySetException(ex);
                }
            });
        }
        
        /// <summary>
        /// コールバック処理
        /// </summary>
        private void ProcessCallback(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            // The wait is settled only after the page is sent, because the waiting code stops the listener.
            Action? settle = null;
            
            try
            {
                RhinoApp.WriteLine($"📥 コールバック受信: {request.Url}");
                
                // クエリパラメータを解析
                var queryParams = HttpUtility.ParseQueryString(request.Url.Query);
                // Standard OAuth redirect parameters; a missing key yields null.
                var code = queryParams["code"];
                var state = queryParams["state"];
                var error = queryParams["error"];
                
                string responseHtml;
                
                // An error parameter takes precedence even when a code is also present.
                if (!string.IsNullOrEmpty(error))
                {
                    // エラーレスポンス
                    var errorDescription = queryParams["error_description"] ?? "詳細不明";
                    // The provider's error and description are shown in the page and also carried
                    // in the exception.
                    responseHtml = GenerateErrorHtml(error, errorDescription);
                    settle = () => _callbackCompletionSource?.TrySetException(new InvalidOperationException("OAuth認証エラー: " + error + " - " + errorDescription));
                }
                else if (!string.IsNullOrEmpty(code))
                {
                    // 成功レスポンス
                    responseHtml = GenerateSuccessHtml(code);
                    // A missing state becomes an empty string, which the state check in
                    // AuthenticateAsync rejects.
                    settle = () => _callbackCompletionSource?.TrySetResult((code, state ?? ""));
                }
                else
                {
                    // 無効なレスポンス
                    responseHtml = GenerateErrorHtml("invalid_request", "認証コードが見つかりません");
                    // Neither an error nor a code, for example a request to another path, also
                    // fails the sign-in.
                    settle = () => _callbackCompletionSource?.TrySetException(new InvalidOperationException("無効なコールバック"));
                }
                
                // HTMLレスポンスを返す
                var buffer = Encoding.UTF8.GetBytes(responseHtml);
                // The length is set before writing, so the browser knows the exact body size.
                response.ContentLength64 = buffer.Length;
                response.ContentType = "text/html; charset=utf-8";
                response.StatusCode = 200;
                
                // Disposing the output stream at the end of the try sends the body.
                using var output = response.OutputStream;
                output.Write(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("❌ コールバック処理エラー: " + ex.Message);
                // Replaces any earlier settle action so that the caught exception is reported
                // instead.
                settle = () => _callbackCompletionSource?.TrySetException(ex);
            }
            finally
            {
                // Runs even after a failure, so the browser never waits on an open response.
                response.Close();
                // Invoked last; settling earlier would let AuthenticateAsync's finally stop the
                // listener while the page is still being sent.
                settle?.Invoke();
            }
        }
        
        /// <summary>
        /// コールバックサーバーを停止
        /// </summary>
        private void StopCallbackServer()
        {
            try
            {
                // Errors are only logged, so a shutdown problem cannot replace the sign-in result
                // or its exception.
                _httpListener?.Stop();
                _httpListener?.Close();
                RhinoApp.WriteLine("🛑 コールバックサーバーを停止しました");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("⚠️ コールバックサーバー停止時にエラー: " + ex.Message);
            }
        }
        
        /// <summary>
        /// IDトークンをデコードしてユーザー情報を取得
        /// </summary>
        private UserInfo DecodeIdToken(string idToken)
        {
            try
            {
                // JWTの形式: header.payload.signature
                var parts = idToken.Split('.');
                // A JWT has exactly three dot-separated parts; only the middle payload is read.
                if (parts.Length != 3)
                    throw new ArgumentException("不正なIDトークン形式");
                
                // Base64URLデコード
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                
                // Base64URLパディング補正
                var paddingMod = payload.Length % 4;
                // Restores the padding that Base64URL drops: a 22-character payload (22 % 4 = 2)
                // gets "==" to reach 24, while a remainder of 1 cannot be valid and fails in
                // decoding.
                if (paddingMod != 0)
                    payload += new string('=', 4 - paddingMod);
                
                // Throws FormatException on characters that are not Base64.
                var payloadBytes = Convert.FromBase64String(payload);
                var payloadJson = Encoding.UTF8.GetString(payloadBytes);
                
                RhinoApp.WriteLine("🔍 IDトークンからユーザー情報を抽出しました");
                
                // The payload's JSON claims are mapped onto UserInfo.
                return JsonConvert.DeserializeObject<UserInfo>(payloadJson)!;
            }
            catch (Exception ex)
            {
                // Every failure, including a null token that breaks Split, is wrapped as a
                // FormatException with the cause kept as the inner exception.
                throw new FormatException("IDトークンのデコードに失敗: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// ランダムなState生成
        /// </summary>
        private string GenerateRandomState()
        {
            // The state must be unguessable, so it comes from a cryptographic generator.
            using var rng = new RNGCryptoServiceProvider();
            var bytes = new byte[32];
            rng.GetBytes(bytes);
            // 32 bytes encode to 44 Base64 characters with one "=" pad; after the URL-safe swaps
            // and pad removal, 43 characters remain.
            return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }
        
        /// <summary>
        /// 既定ブラウザでURLを開く
        /// </summary>
        private void OpenBrowser(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the URL in the default browser,
                // since a URL is not an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Failure is not fatal, because the URL was already printed and can be opened by
                // hand.
                RhinoApp.WriteLine("⚠️ ブラウザの自動起動に失敗: " + ex.Message);
                RhinoApp.WriteLine("手動で以下のURLをブラウザで開いてください: " + url);
            }
        }
        
        /// <summary>
        /// 成功レスポンスHTML生成
        /// </summary>
        private string GenerateSuccessHtml(string code)
        {
            // Codes longer than 20 characters are cut, so a 30-character code shows its first 20
            // followed by "..."; the cut text is HTML-encoded.
            var displayCode = HttpUtility.HtmlEncode(code.Length > 20 ? code.Substring(0, 20) + "..." : code);

            // In this verbatim interpolated string, doubled braces produce literal CSS braces and
            // doubled quotes produce attribute quotes.
            return $@"<!DOCTYPE html>
<html>
<head>
    <title>OAuth認証完了</title>
    <meta charset=""UTF-8"">
    <style>
        body {{ font-family: Arial, sans-serif; text-align: center; padding: 50px; }}
        .success {{ color: #28a745; }}
        .code {{ background: #f8f9fa; padding: 10px; border-radius: 5px; margin: 20px 0; }}
    </style>
</head>
<body>
    <h1 class=""success"">✅ OAuth認証完了</h1>
    <p>認証が正常に完了しました。このウィンドウを閉じてRhinoに戻ってください。</p>
    <div class=""code"">
        <strong>認可コード:</strong> {displayCode}
    </div>
    <p><em>Rhinoプラグインで処理を続行しています...</em></p>
</body>
</html>";
        }
        
        /// <summary>
        /// エラーレスポンスHTML生成
        /// </summary>
        private string GenerateErrorHtml(string error, string errorDescription)
        {
            // The error and description come from the query string, so both are HTML-encoded
            // before they are placed in the page.
            return $@"<!DOCTYPE html>
<html>
<head>
    <title>OAuth認証エラー</title>
    <meta charset=""UTF-8"">
    <style>
        body {{ font-family: Arial, sans-serif; text-align: center; padding: 50px; }}
        .error {{ color: #dc3545; }}
        .details {{ background: #f8f9fa; padding: 10px; border-radius: 5px; margin: 20px 0; }}
    </style>
</head>
<body>
    <h1 class=""error"">❌ OAuth認証エラー</h1>
    <div class=""details"">
        <strong>エラー:</strong> {HttpUtility.HtmlEncode(error)}<br>
        <strong>詳細:</strong> {HttpUtility.HtmlEncode(errorDescription)}
    </div>
    <p>このウィンドウを閉じてRhinoに戻ってください。</p>
</body>
</html>";
        }
    }
}
