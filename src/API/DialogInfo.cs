using Newtonsoft.Json;

namespace Ralmelix.API
{
    /// <summary>
    /// A message the backend asks the app to show, with the action that follows it.
    /// </summary>
    public class DialogInfo
    {
        [JsonPropertyAttribute("title")]
        public string Title { get; set; }

        [JsonPropertyAttribute("text")]
        public string Text { get; set; }

        [JsonPropertyAttribute("action")]
        public DialogInfoAction Action { get; set; }
    }

    /// <summary>
    /// Texts for the main screen that come with the account data; the app shows none of them yet.
    /// </summary>
    public class MainScreenText
    {
    }
}
