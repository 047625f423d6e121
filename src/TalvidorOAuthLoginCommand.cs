/*
 * Logs the user in through AuthenticationManager unless a session already exists. In that case it
 * prints the current user and the status and returns Success. Otherwise it runs AuthenticateAsync
 * on a thread-pool task and blocks until the task ends, then prints either a success message or a
 * checklist of things to verify. Exceptions from the task arrive wrapped in AggregateException and
 * are unwrapped for the message; any other exception is reported generically, and both give
 * Failure.
 */
using AlvoZo.Classes.OAuth;
using AlvoZo.Functions.OAuth;
using Rhino;
using Rhino.Commands;
using System;

namespace AlvoZo
{
    /// <summary>
    /// TALVIDOR OAuth ログインコマンド
    /// </summary>
    public class TalvidorOAuthLoginCommand : Command
    {
        /// <summary>
        /// Set by each constructor call; Instance returns the most recently constructed command, or
        /// null before any exists.
        /// </summary>
        private static TalvidorOAuthLoginCommand _instance;

        public TalvidorOAuthLoginCommand()
        {
            _instance = this;
        }

        /// <summary>
        /// コマンドのシングルトンインスタンスを取得
        /// </summary>
        public static TalvidorOAuthLoginCommand Instance => _instance;

        /// <summary>
        /// Rhinoceros ユーザーインターフェースで検索可能なコマンド名
        /// </summary>
        public override string EnglishName => "emLogin";

        /// <summary>
        /// コマンドの実行処理
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                RhinoApp.WriteLine("🔐 TALVIDOR OAuth認証を開始します...");
                RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

                // 既にログインしているかチェック
                if (AuthenticationManager.IsAuthenticated())
                {
                    var currentUser = AuthenticationManager.GetCurrentUser();
                    // Prints the name when present, otherwise the email.
                    RhinoApp.WriteLine($"✅ 既にログイン済みです: {currentUser.Name ?? currentUser.Email}");
                    RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");

                    // 認証状態を表示
                    AuthenticationManager.ShowAuthStatus();
                    return Result.Success;
                }

                // 認証実行
                var authTask = System.Threading.Tasks.Task.Run(async () => 
                    await AuthenticationManager.AuthenticateAsync().ConfigureAwait(false));
                
                // A fault in the task is rethrown here as an AggregateException and handled by the
                // first catch.
                authTask.Wait();
                // Result holds the bool returned by AuthenticateAsync; false leads to the
                // checklist and Result.Failure.
                var success = authTask.Result;

                if (success)
                {
                    RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                    RhinoApp.WriteLine("🎉 OAuth認証が正常に完了しました！");
                    RhinoApp.WriteLine("✅ アクセス制限されていたコマンドが利用可能になりました");
                    
                    // 認証状態を表示
                    AuthenticationManager.ShowAuthStatus();
                    RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                    return Result.Success;
                }
                else
                {
                    RhinoApp.WriteLine("❌ OAuth認証に失敗しました");
                    RhinoApp.WriteLine("以下を確認してください:");
                    RhinoApp.WriteLine("1. APIサーバー (http://localhost:8080) が起動しているか");
                    RhinoApp.WriteLine("2. ネットワーク接続に問題がないか");
                    RhinoApp.WriteLine("3. ブラウザで認証を正しく完了したか");
                    RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                    return Result.Failure;
                }
            }
            catch (AggregateException ex)
            {
                // GetBaseException returns the innermost exception, whose message is more specific
                // than the wrapper's.
                var innerEx = ex.GetBaseException();
                RhinoApp.WriteLine($"❌ OAuth認証中にエラーが発生しました: {innerEx.Message}");
                
                // When the message names the local API server address, an extra hint to start that
                // server is printed.
                if (innerEx.Message.Contains("localhost:8080"))
                {
                    RhinoApp.WriteLine("💡 APIサーバーが起動していない可能性があります");
                    RhinoApp.WriteLine("   http://localhost:8080 でAPIサーバーを起動してください");
                }
                
                RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                return Result.Failure;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"❌ 予期しないエラーが発生しました: {ex.Message}");
                RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
                return Result.Failure;
            }
        }
    }
}
