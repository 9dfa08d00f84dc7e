/*
 * Names a clinic; one is seeded with id 1.
 */
namespace stomatologii.Models
{
    public class Clinic
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
