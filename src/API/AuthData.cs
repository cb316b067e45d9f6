using Newtonsoft.Json;

namespace Ralmelix.API
{
    public class AuthData
    {
        [JsonPropertyAttribute("access_token")]
        public string AccessToken { get; set; }

        [JsonPropertyAttribute("refresh_token")]
        public string RefreshToken { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken);
        }
    }

    /// <summary>
    /// The token pair in the login-with-token reply, which names its fields in camel case.
    /// </summary>
    public class LoginTokenAuthData
    {
        [JsonPropertyAttribute("accessToken")]
        public string AccessToken { get; set; }

        [JsonPropertyAttribute("refreshToken")]
        public string RefreshToken { get; set; }
    }
}
