/*
 * Sends an SMS by posting the phone and text as JSON to the URL configured under Sms:ApiUrl.
 */
namespace stomatologii.Services
{
    public class SmsService
    {
        private readonly HttpClient _httpClient = new HttpClient();
        private readonly IConfiguration _configuration;

        public SmsService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public async Task SendSmsAsync(string phone, string text)
        {
            var response = await _httpClient.PostAsJsonAsync(_configuration["Sms:ApiUrl"], new { phone, text });
            // Any non-success status throws, so a failed send reaches the caller as an exception.
            response.EnsureSuccessStatusCode();
        }
    }
}
