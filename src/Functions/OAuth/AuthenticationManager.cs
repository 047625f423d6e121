/*
 * Keeps one process-wide OAuth authentication state in a static field, loads it lazily from the
 * app settings as JSON, and writes it back whenever a login or a token refresh produces a new
 * state. Commands query it through IsAuthenticated and GetCurrentUser. The async permission check
 * also calls RefreshTokenIfNeededAsync, which replaces the state with one built from the refreshed
 * token response. A stored state that fails IsTokenValid on load is discarded and erased from
 * settings, and Logout clears both the field and the setting. The getter, Logout and SaveAuthState
 * share one lock, and every outcome is reported on the Rhino command line.
 */
using AlvoZo.Classes.OAuth;
using AlvoZo.Settings;
using Newtonsoft.Json;
using Rhino;
using System;
using System.Threading.Tasks;
using System.Web;

namespace AlvoZo.Functions.OAuth
{
    /// <summary>
    /// OAuth認証状態の管理クラス
    /// </summary>
    public class AuthenticationManager
    {
        // 静的メンバー（併行処理対応）
        private static readonly object _lock = new object();
        /// <summary>
        /// Null means nothing is loaded or there is no usable login. The getter treats null as a
        /// cue to reread settings, so an empty or discarded setting is read again on every access.
        /// </summary>
        private static AuthenticationState _currentAuthState;

        /// <summary>
        /// 現在の認証状態を取得
        /// </summary>
        public static AuthenticationState CurrentAuthState
        {
            get
            {
                // The lock makes the null check and the load one step, so two threads cannot both
                // deserialize the setting. Logout and SaveAuthState take the same lock, and
                // because Monitor locks are reentrant, Logout can call back into this getter while
                // holding it.
                lock (_lock)
                {
                    if (_currentAuthState == null)
                    {
                        LoadAuthStateFromSettings();
                    }
                    return _currentAuthState;
                }
            }
        }

        /// <summary>
        /// 認証済みかどうかを確認
        /// </summary>
        public static bool IsAuthenticated()
        {
            var authState = CurrentAuthState;
            // A state that exists but fails the token check counts as not authenticated.
            return authState != null && authState.IsTokenValid();
        }

        /// <summary>
        /// 現在のユーザー情報を取得
        /// </summary>
        public static UserInfo GetCurrentUser()
        {
            var authState = CurrentAuthState;
            // Yields null both when nothing is loaded and when the token check fails, so callers
            // get a user only for a session that passes IsTokenValid.
            return authState?.IsTokenValid() == true ? authState.UserInfo : null;
        }

        /// <summary>
        /// OAuth認証を実行
        /// </summary>
        public static async Task<bool> AuthenticateAsync()
        {
            try
            {
                RhinoApp.WriteLine("🔐 OAuth認証を開始します...");

                var oauthService = new OAuthService();
                // ConfigureAwait(false) lets the continuation, including SaveAuthState, run on a
                // pool thread. Any exception from the OAuth flow lands in the catch below and
                // becomes false.
                var authState = await oauthService.AuthenticateAsync().ConfigureAwait(false);

                // 認証成功
                SaveAuthState(authState);
                // Shows the name, or the email when the name is null.
                RhinoApp.WriteLine($"✅ 認証完了: {authState.UserInfo.Name ?? authState.UserInfo.Email}");

                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"❌ 認証に失敗しました: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// ログアウト
        /// </summary>
        public static void Logout()
        {
            lock (_lock)
            {
                var user = GetCurrentUser();
                if (user != null)
                {
                    RhinoApp.WriteLine($"👋 ログアウトしました: {user.Name ?? user.Email}");
                }

                // Both the field and the stored setting are cleared. Clearing only the field would
                // let the next CurrentAuthState access reload the saved login.
                _currentAuthState = null;

                // 設定から認証状態をクリア
                ClearAuthStateFromSettings();

                RhinoApp.WriteLine("🔓 認証状態をクリアしました");
            }
        }

        /// <summary>
        /// コマンド実行前の認証チェック
        /// </summary>
        public static bool CheckCommandPermission(string commandName)
        {
            // Only checks and reports; no refresh is tried here, so a token close to expiry still
            // passes. CheckCommandPermissionAsync adds the refresh step.
            if (!IsAuthenticated())
            {
                RhinoApp.WriteLine($"⚠️ コマンド '{commandName}' の実行にはログインが必要です");
                RhinoApp.WriteLine("emLogin コマンドでログインしてください");
                return false;
            }

            var user = GetCurrentUser();
            RhinoApp.WriteLine($"✅ コマンド '{commandName}' の実行権限を確認しました (ユーザー: {user.Name ?? user.Email})");

            return true;
        }

        /// <summary>
        /// 非同期版のコマンド権限チェック（トークンリフレッシュ含む）
        /// </summary>
        public static async Task<bool> CheckCommandPermissionAsync(string commandName)
        {
            if (!IsAuthenticated())
            {
                RhinoApp.WriteLine($"⚠️ コマンド '{commandName}' の実行にはログインが必要です");
                RhinoApp.WriteLine("emLogin コマンドでログインしてください");
                return false;
            }

            // トークンの有効期限が近い場合はリフレッシュを試行
            var refreshResult = await RefreshTokenIfNeededAsync().ConfigureAwait(false);
            // The refresh is reached only after IsAuthenticated passed. False here means a needed
            // refresh was impossible or failed, or the final token check failed.
            if (!refreshResult)
            {
                RhinoApp.WriteLine($"⚠️ コマンド '{commandName}' の実行に必要な有効なトークンを取得できませんでした");
                return false;
            }

            var user = GetCurrentUser();
            RhinoApp.WriteLine($"✅ コマンド '{commandName}' の実行権限を確認しました (ユーザー: {user.Name ?? user.Email})");

            return true;
        }

        /// <summary>
        /// トークンの有効期限を確認し、必要に応じてリフレッシュ
        /// </summary>
        public static async Task<bool> RefreshTokenIfNeededAsync()
        {
            var authState = CurrentAuthState;
            // A missing state, or one whose IsAuthenticated flag is false, cannot be refreshed.
            if (authState == null || !authState.IsAuthenticated)
            {
                return false;
            }

            // 30分以内に期限切れの場合、リフレッシュを試行
            if (authState.ExpiresAt.HasValue &&
                authState.ExpiresAt.Value.Subtract(DateTime.UtcNow).TotalMinutes < 30)
            {
                // A token expiring 20 minutes from now gives 20 < 30 and enters this branch; one
                // expiring in 45 minutes skips to the final check. An already expired token gives
                // a negative number and also enters. Without a refresh token the user must log in
                // again.
                if (string.IsNullOrEmpty(authState.RefreshToken))
                {
                    RhinoApp.WriteLine("⚠️ アクセストークンの有効期限が近づいていますが、リフレッシュトークンがありません");
                    RhinoApp.WriteLine("emLogin コマンドで再認証してください");
                    return false;
                }

                try
                {
                    RhinoApp.WriteLine("🔄 アクセストークンの有効期限が近づいています。トークンを更新中...");

                    var oauthService = new OAuthService();
                    // The new state keeps the old refresh token when the response carries none,
                    // and it keeps the old user info. The expiry is counted from now, so an
                    // ExpiresIn of 3600 gives UtcNow plus one hour.
                    var tokenResponse = await oauthService.RefreshTokenAsync(authState.RefreshToken).ConfigureAwait(false);

                    // 新しい認証状態を作成
                    var newAuthState = new AuthenticationState
                    {
                        IsAuthenticated = true,
                        AccessToken = tokenResponse.AccessToken,
                        IdToken = tokenResponse.IdToken,
                        RefreshToken = tokenResponse.RefreshToken ?? authState.RefreshToken,
                        ExpiresAt = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn),
                        UserInfo = authState.UserInfo
                    };

                    // SaveAuthState swaps the field and persists the JSON, so later reads see the
                    // refreshed token.
                    SaveAuthState(newAuthState);
                    RhinoApp.WriteLine("✅ トークンの更新が完了しました");

                    return true;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"❌ トークンの更新に失敗しました: {ex.Message}");
                    RhinoApp.WriteLine("emLogin コマンドで再認証してください");
                    return false;
                }
            }

            // Reached when the expiry is more than 30 minutes away or none is recorded. The result
            // then rests on the token check alone.
            return authState.IsTokenValid();
        }

        /// <summary>
        /// 設定から認証状態を読み込み
        /// </summary>
        private static void LoadAuthStateFromSettings()
        {
            try
            {
                // Runs under _lock, because the CurrentAuthState getter is its only caller in this
                // class.
                var authStateJson = TalvidorAppSettings.OAuthAuthState;
                if (!string.IsNullOrEmpty(authStateJson))
                {
                    // The setting holds the JSON written by SaveAuthState. An empty string, as
                    // written by ClearAuthStateFromSettings, means no saved login.
                    _currentAuthState = JsonConvert.DeserializeObject<AuthenticationState>(authStateJson);

                    // 期限切れチェック
                    if (_currentAuthState != null && !_currentAuthState.IsTokenValid())
                    {
                        RhinoApp.WriteLine("⚠️ 保存された認証情報の有効期限が切れています");
                        // A stale saved login is dropped and erased, so later accesses do not
                        // reload it and reject it again.
                        _currentAuthState = null;
                        ClearAuthStateFromSettings();
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"⚠️ 認証状態の読み込みに失敗: {ex.Message}");
                // Malformed JSON leaves the setting as it is, so the next access tries to parse it
                // again.
                _currentAuthState = null;
            }
        }

        /// <summary>
        /// 認証状態を保存
        /// </summary>
        private static void SaveAuthState(AuthenticationState authState)
        {
            lock (_lock)
            {
                try
                {
                    // The field is set before serializing. If serialization or the settings write
                    // throws, the in-memory login still holds for this session, while the setting
                    // keeps its old value.
                    _currentAuthState = authState;
                    var json = JsonConvert.SerializeObject(authState);
                    TalvidorAppSettings.OAuthAuthState = json;

                    RhinoApp.WriteLine("💾 認証状態を保存しました");
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"⚠️ 認証状態の保存に失敗: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 設定から認証状態をクリア
        /// </summary>
        private static void ClearAuthStateFromSettings()
        {
            try
            {
                // Writes an empty string instead of removing the value; the loader treats empty as
                // no saved state.
                TalvidorAppSettings.OAuthAuthState = "";
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"⚠️ 認証状態のクリアに失敗: {ex.Message}");
            }
        }

        /// <summary>
        /// 認証状態の詳細を表示
        /// </summary>
        public static void ShowAuthStatus()
        {
            var authState = CurrentAuthState;

            // The flag is checked before token validity, so a logged-out state and an expired one
            // get different messages.
            if (authState == null || !authState.IsAuthenticated)
            {
                RhinoApp.WriteLine("🔓 ログインしていません");
                RhinoApp.WriteLine("emLogin コマンドでログインしてください");
                return;
            }

            if (!authState.IsTokenValid())
            {
                RhinoApp.WriteLine("⚠️ 認証情報の有効期限が切れています");
                RhinoApp.WriteLine("emLogin コマンドで再認証してください");
                return;
            }

            RhinoApp.WriteLine("🔐 認証状態:");
            RhinoApp.WriteLine("─────────────────────────────");

            var user = authState.UserInfo;
            if (user != null)
            {
                RhinoApp.WriteLine($"ユーザー: {user.Name ?? "未設定"}");
                RhinoApp.WriteLine($"メール: {user.Email ?? "未設定"}");
                // Groups may be null or empty; both cases print the 未設定 placeholder.
                RhinoApp.WriteLine($"グループ: {(user.Groups?.Length > 0 ? string.Join(", ", user.Groups) : "未設定")}");

                if (!string.IsNullOrEmpty(user.PhoneNumber))
                {
                    RhinoApp.WriteLine($"電話: {user.PhoneNumber}");
                }
            }

            if (authState.ExpiresAt.HasValue)
            {
                var timeLeft = authState.ExpiresAt.Value.Subtract(DateTime.UtcNow);
                RhinoApp.WriteLine($"⏰ 有効期限: {authState.ExpiresAt.Value:yyyy-MM-dd HH:mm:ss} UTC");
                // Hours and Minutes are components of the span, so 2 hours 5 minutes left prints
                // as 2時間5分.
                RhinoApp.WriteLine($"⏳ 残り時間: {timeLeft.Hours}時間{timeLeft.Minutes}分");
            }

            RhinoApp.WriteLine("✅ 認証済み - 全機能が利用可能です");
        }
    }
}
