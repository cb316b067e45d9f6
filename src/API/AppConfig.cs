using Newtonsoft.Json;

namespace Ralmelix.API
{
    /// <summary>
    /// The backend's config reply: the country the backend sees the user in.
    /// </summary>
    public class AppConfig
    {
        [JsonPropertyAttribute("user_country_iso_code")]
        public string UserCountryIsoCode { get; set; }
    }
}
