/*
 * Records a message tied to an appointment and a patient phone; the tests read medical notes back
 * from it as history entries.
 */
namespace stomatologii.Models
{
    public class MessageLog
    {
        public int Id { get; set; }
        public int AppointmentId { get; set; }
        public string PatientPhone { get; set; } = string.Empty;
        public DateTime SentAt { get; set; }
        public string MessageType { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }
}
