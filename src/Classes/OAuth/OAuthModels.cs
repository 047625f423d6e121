/*
 * Defines the JSON shapes exchanged during an OAuth sign-in with PKCE: authorize request and
 * response, code-for-token exchange, refresh, user info and error. Newtonsoft.Json attributes map
 * them to snake_case wire names. An in-memory AuthenticationState holds the tokens and user info
 * and decides from them whether the access token is still usable.
 */
using Newtonsoft.Json;
using System;

namespace AlvoZo.Classes.OAuth
{
    /// <summary>
    /// OAuth認証開始要求
    /// </summary>
    public class OAuthAuthorizeRequest
    {
        [JsonProperty("redirect_uri")]
        public string RedirectUri { get; set; }

        [JsonProperty("state")]
        public string State { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("code_challenge")]
        public string CodeChallenge { get; set; }  // PKCE用

        [JsonProperty("code_challenge_method")]
        public string CodeChallengeMethod { get; set; }  // PKCE用
    }

    /// <summary>
    /// OAuth認証開始応答
    /// </summary>
    public class OAuthAuthorizeResponse
    {
        [JsonProperty("authorization_url")]
        public string AuthorizationUrl { get; set; }
    }

    /// <summary>
    /// トークン交換要求
    /// </summary>
    public class TokenExchangeRequest
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("redirect_uri")]
        public string RedirectUri { get; set; }
    }

    /// <summary>
    /// トークン応答
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("id_token")]
        public string IdToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Declared as int, so a response without expires_in deserializes to 0 rather than null.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }

    /// <summary>
    /// ユーザー情報
    /// </summary>
    public class UserInfo
    {
        [JsonProperty("sub")]
        public string Sub { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("given_name")]
        public string GivenName { get; set; }

        [JsonProperty("family_name")]
        public string FamilyName { get; set; }

        [JsonProperty("phone_number")]
        public string PhoneNumber { get; set; }

        /// <summary>
        /// Nullable so that a response without this claim leaves null, distinct from an explicit
        /// false; PhoneNumberVerified follows the same rule.
        /// </summary>
        [JsonProperty("email_verified")]
        public bool? EmailVerified { get; set; }

        [JsonProperty("phone_number_verified")]
        public bool? PhoneNumberVerified { get; set; }

        /// <summary>
        /// Reads the group list from the claim literally named cognito:groups; a C# property name
        /// cannot contain the colon, hence the explicit JSON name.
        /// </summary>
        [JsonProperty("cognito:groups")]
        public string[] Groups { get; set; }
    }

    /// <summary>
    /// リフレッシュトークン要求
    /// </summary>
    public class RefreshTokenRequest
    {
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// エラー応答
    /// </summary>
    public class ErrorResponse
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// 認証状態
    /// </summary>
    public class AuthenticationState
    {
        /// <summary>
        /// Carries no JsonProperty attributes, so if serialized it uses the C# property names as
        /// they stand.
        /// </summary>
        public bool IsAuthenticated { get; set; }
        public string AccessToken { get; set; }
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
        /// <summary>
        /// Must hold a UTC time, since IsTokenValid compares it with DateTime.UtcNow.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }
        public UserInfo UserInfo { get; set; }

        /// <summary>
        /// トークンの有効性を確認
        /// </summary>
        public bool IsTokenValid()
        {
            // All four conditions must hold: with ExpiresAt one hour ahead and a non-empty token
            // the result is true, while a null ExpiresAt or a past time gives false even when
            // IsAuthenticated is true.
            return IsAuthenticated &&
                   !string.IsNullOrEmpty(AccessToken) &&
                   ExpiresAt.HasValue &&
                   ExpiresAt.Value > DateTime.UtcNow;
        }
    }
}
