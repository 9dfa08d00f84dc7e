namespace stomatologii.Models
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// Chat id that receives the Telegram message when this doctor is booked.
        /// </summary>
        public string? TelegramChatId { get; set; }
    }
}
