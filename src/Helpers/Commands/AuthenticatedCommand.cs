/*
 * Base class for Rhino commands that must pass the login checks before their own work runs.
 * RunCommand first checks the stored authentication, then refreshes a token that is near expiry,
 * and only then calls the subclass's RunAuthenticatedCommand. Either failed check prints a boxed
 * guide and cancels the command, and any exception becomes Result.Failure.
 */
using AlvoZo.Classes.OAuth;
using AlvoZo.Functions.OAuth;
using Rhino;
using Rhino.Commands;
using System;

namespace AlvoZo.Helpers.Commands
{
    /// <summary>
    /// 認証必須コマンドの基底クラス
    /// EMARF認証が必要なコマンドは、このクラスを継承することで
    /// 自動的に認証チェックが行われる
    /// </summary>
    public abstract class AuthenticatedCommand : Command
    {
        /// <summary>
        /// コマンド実行時の認証チェックを自動実装
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // 1. 認証状態の基本チェック
                if (!AuthenticationManager.CheckCommandPermission(EnglishName))
                {
                    // CheckCommandPermission has already printed its own short notice; this adds
                    // the step-by-step login guide.
                    ShowAuthenticationRequiredMessage();
                    return Result.Cancel;
                }

                // 2. リフレッシュトークンチェック
                bool refreshResult = true;
                // The async refresh runs on the thread pool and is waited for synchronously,
                // because RunCommand must return a Result. An exception that escapes shows up from
                // Wait as an AggregateException and is turned into Failure by the catch below.
                var task = System.Threading.Tasks.Task.Run(async () =>
                {
                    return await AuthenticationManager.RefreshTokenIfNeededAsync().ConfigureAwait(false);
                });

                task.Wait();
                refreshResult = task.Result;

                if (!refreshResult)
                {
                    // False covers a failed refresh, a token near expiry with no refresh token,
                    // and a token that fails the final validity check.
                    ShowTokenExpiredMessage();
                    return Result.Cancel;
                }

                // 3. 具象コマンドの実行
                return RunAuthenticatedCommand(doc, mode);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"❌ コマンド実行中にエラーが発生しました: {ex.Message}");
                return Result.Failure;
            }
        }

        /// <summary>
        /// 認証済みコマンドの実行（サブクラスで実装）
        /// </summary>
        protected abstract Result RunAuthenticatedCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// 現在のユーザー情報を取得
        /// </summary>
        protected UserInfo GetCurrentUser()
        {
            // Lets subclasses read the signed-in user. It is null when no session passes the token
            // check.
            return AuthenticationManager.GetCurrentUser();
        }

        /// <summary>
        /// 認証が必要であることをユーザーに通知
        /// </summary>
        private void ShowAuthenticationRequiredMessage()
        {
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            RhinoApp.WriteLine("🔐 認証が必要なコマンドです");
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            RhinoApp.WriteLine($"⚠️ コマンド '{EnglishName}' の実行にはEMARFへのログインが必要です");
            RhinoApp.WriteLine();
            RhinoApp.WriteLine("💡 以下の手順でログインしてください:");
            RhinoApp.WriteLine("   1. emLogin コマンドを実行");
            RhinoApp.WriteLine("   2. ブラウザで認証を完了");
            RhinoApp.WriteLine("   3. 再度このコマンドを実行");
            RhinoApp.WriteLine();
            RhinoApp.WriteLine("📊 現在の認証状態を確認するには: emOAuthStatus");
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
        }

        /// <summary>
        /// トークンの有効期限切れをユーザーに通知
        /// </summary>
        private void ShowTokenExpiredMessage()
        {
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            RhinoApp.WriteLine("⏰ 認証の有効期限が切れています");
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
            RhinoApp.WriteLine("⚠️ アクセストークンの有効期限が切れているか、まもなく期限切れになります");
            RhinoApp.WriteLine();
            RhinoApp.WriteLine("💡 以下の手順で再認証してください:");
            RhinoApp.WriteLine("   1. emLogin コマンドで再認証");
            RhinoApp.WriteLine("   2. 再度このコマンドを実行");
            RhinoApp.WriteLine("━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━");
        }
    }
}
