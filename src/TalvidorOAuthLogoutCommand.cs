/*
 * Logs the user out through AuthenticationManager and prints who was logged out. When no one is
 * authenticated it only reports that and still returns Success. Any exception is printed and gives
 * Failure.
 */
using AlvoZo.Functions.OAuth;
using Rhino;
using Rhino.Commands;
using System;

namespace AlvoZo
{
    /// <summary>
    /// TALVIDOR OAuth ログアウトコマンド
    /// </summary>
    public class TalvidorOAuthLogoutCommand : Command
    {
        /// <summary>
        /// Set by each constructor call; Instance returns the most recently constructed command, or
        /// null before any exists.
        /// </summary>
        private static TalvidorOAuthLogoutCommand _instance;

        public TalvidorOAuthLogoutCommand()
        {
            _instance = this;
        }

        /// <summary>
        /// コマンドのシングルトンインスタンスを取得
        /// </summary>
        public static TalvidorOAuthLogoutCommand Instance => _instance;

        /// <summary>
        /// Rhinoceros ユーザーインターフェースで検索可能なコマンド名
        /// </summary>
        public override string EnglishName => "emLogout";

        /// <summary>
        /// コマンドの実行処理
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                RhinoApp.WriteLine("🔓 TALVIDOR OAuth認証からログアウトします...");
                RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

                // ログイン状態をチェック
                if (!AuthenticationManager.IsAuthenticated())
                {
                    RhinoApp.WriteLine("ℹ️ 既にログアウトしています");
                    RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                    return Result.Success;
                }

                // The user is read before Logout, so the message reflects the logged-in state; a
                // null user, or one with neither name nor email, falls back to a fixed
                // placeholder.
                var currentUser = AuthenticationManager.GetCurrentUser();
                string userName = currentUser?.Name ?? currentUser?.Email ?? "不明なユーザー";

                // ログアウト実行
                AuthenticationManager.Logout();

                RhinoApp.WriteLine($"✅ ログアウトしました: {userName}");
                RhinoApp.WriteLine("🔒 アクセス制限されたコマンドは利用できません");
                RhinoApp.WriteLine("💡 再度ログインするには emLogin コマンドを実行してください");
                RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"❌ ログアウト中にエラーが発生しました: {ex.Message}");
                RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                return Result.Failure;
            }
        }
    }
}
