/*
 * Sends a Telegram bot message by posting the chat id, the text and the HTML parse mode to
 * sendMessage under the configured API base and bot token.
 */
namespace Stomatologii.controllers
{
    public class TelegramService
    {
        private static readonly HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Both values are read when each instance is built, so the environment variables take
        /// effect only for instances created after they are set.
        /// </summary>
        private readonly string _apiUrl = Environment.GetEnvironmentVariable("TELEGRAM_API_URL") ?? "https://api.telegram.org";
        private readonly string _botToken = Environment.GetEnvironmentVariable("TELEGRAM_BOT_TOKEN") ?? string.Empty;

        public async Task TrimiteNotificare(string chatId, string text)
        {
            var response = await _httpClient.PostAsJsonAsync($"{_apiUrl.TrimEnd('/')}/bot{_botToken}/sendMessage",
                new { chat_id = chatId, text, parse_mode = "HTML" });
            response.EnsureSuccessStatusCode();
        }
    }
}
