/*
 * Describes a treatment by its length and the break kept after it, in minutes.
 */
namespace stomatologii.Models
{
    public class Service
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int DurationMinutes { get; set; }
        public int BreakMinutes { get; set; }
    }
}
