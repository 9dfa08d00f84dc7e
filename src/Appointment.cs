/*
 * Holds one booked visit: the doctor, service and clinic ids, the patient's name and phone, the
 * start and end times, and optional clinical notes and an X-ray path.
 */
namespace stomatologii.Models
{
    public class Appointment
    {
        public int Id { get; set; }
        public int DoctorId { get; set; }
        public int ServiceId { get; set; }
        public Service? Service { get; set; }
        public int ClinicId { get; set; }
        public string PatientName { get; set; } = string.Empty;
        public string PatientPhone { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string? ClinicalNotes { get; set; }
        public string? XRayPath { get; set; }
    }
}
