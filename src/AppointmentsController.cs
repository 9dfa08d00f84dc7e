/*
 * Exposes HTTP endpoints for dental appointments: it lists free start times for a doctor, books
 * appointments, returns one appointment with the patient's carried-over notes and X-ray, lists a
 * doctor's appointments and records manual notes. Booking and slot listing share one overlap rule:
 * an appointment occupies its start up to a stored end that already includes the service's break.
 * Patients are matched across appointments only by phone number, which drives the daily booking
 * limit, the carried-over clinical data and the message history. After a booking is saved, SMS and
 * Telegram notifications run in a background task with their own service scope.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using stomatologii.Data;
using stomatologii.Models;
using stomatologii.Services;
using Microsoft.Extensions.DependencyInjection;

namespace stomatologii.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class AppointmentsController : ControllerBase
    {
        /// <summary>
        /// Request-scoped context used by every endpoint; the background notification task does not
        /// use it and resolves its own instead.
        /// </summary>
        private readonly ApplicationDbContext _context;
        private readonly SmsService _smsService;
        private readonly IWebHostEnvironment _environment;
        /// <summary>
        /// Used only by the background notification task to create a scope that outlives this
        /// request.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;

        public AppointmentsController(
            ApplicationDbContext context,
            SmsService smsService,
            IWebHostEnvironment environment,
            IServiceScopeFactory scopeFactory)
        {
            _context = context;
            _smsService = smsService;
            _environment = environment;
            _scopeFactory = scopeFactory;
        }

        [HttpGet("available-slots")]
        public async Task<IActionResult> GetAvailableSlots([FromQuery] int doctorId, [FromQuery] int serviceId, [FromQuery] string date)
        {
    try 
    {
    // Parsing follows the server's current culture; any text that fails to parse ends the request
    // with 400 before the database is queried.
    if (!DateTime.TryParse(date, out DateTime parsedDate)) return BadRequest(new { message = "Data invalidă." });

    // 1. Verificăm că serviciul există
    var service = await _context.Services.FindAsync(serviceId);
    if (service == null) return BadRequest(new { message = "Serviciul nu există." });

    var availableSlots = new List<string>();
    // Candidate starts run every 30 minutes from 08:00 while before 19:00, so 22 starts (08:00 to
    // 18:30) are considered; only the start is bounded, so a long service starting at 18:30 can
    // end after 19:00.
    var currentTime = parsedDate.Date.AddHours(8); // Start 08:00
    var endTime = parsedDate.Date.AddHours(19); // Final 19:00

        // 2. Aducem programările medicului pentru ziua respectivă
        // Folosim AsNoTracking pentru performanță la citire
        var appointmentsOfDay = await _context.Appointments
            .AsNoTracking()
            .Where(a => a.DoctorId == doctorId && a.StartTime >= parsedDate.Date && a.StartTime < parsedDate.Date.AddDays(1))
            .ToListAsync();

        // Console dump of the day's occupied intervals; it does not affect the result.
        Console.WriteLine($"--- Debug Slots pentru data: {parsedDate:dd.MM.yyyy} ---");
        foreach (var app in appointmentsOfDay) {
            Console.WriteLine($"Ocupat în DB: {app.StartTime:HH:mm} - {app.EndTime:HH:mm}");
        }

        while (currentTime < endTime)
        {
            // 3. GARANTIE: Skip slot in trecut daca e azi
            if (parsedDate.Date == DateTime.Today && currentTime <= DateTime.Now.AddMinutes(5))
            {
                // If today, only show future slots (30-min steps regardless of service duration, plus a slight buffer)
                currentTime = currentTime.AddMinutes(30);
                continue;
            }
                    // 4. Verificăm ciocnirile
                    // Slotul e ocupat dacă serviciul (cu pauza) s-ar suprapune peste o programare existentă
                    var slotEnd = currentTime.AddMinutes((service.DurationMinutes > 0 ? service.DurationMinutes : 30) + service.BreakMinutes);
                    // The test is half-open, so intervals that only touch do not clash: an
                    // existing appointment ending at 10:00 leaves a 10:00 start free. Stored end
                    // times already include the booked service's break.
                    bool isOccupied = appointmentsOfDay.Any(a => currentTime < a.EndTime && slotEnd > a.StartTime);

                    if (!isOccupied)
                    {
                        availableSlots.Add(currentTime.ToString("HH:mm"));
                    }

                    currentTime = currentTime.AddMinutes(30); // Pasul de avans
        }
                return Ok(availableSlots);
    }
    catch (Exception ex)
    {
        // Any exception, including database failures, becomes a 400 whose body carries the
        // exception message.
        return BadRequest(new { message = ex.Message });
    }
}
        // --- 2. CREARE PROGRAMARE (CU LOGICĂ AUTO-EXTENSIE) ---
        [HttpPost]
        public async Task<IActionResult> CreateAppointment([FromBody] Appointment appointment)
        {
            // A missing or unreadable body yields a bare 400.
            if (appointment == null) return BadRequest();

            // Verificăm dacă pacientul mai are deja o programare pe acea zi
            var dateOfAppointment = appointment.StartTime.Date;

            // One appointment per phone number per calendar day, across all doctors; the day comes
            // from the requested start, which truncation below does not change.
            bool hasAppointmentToday = await _context.Appointments
                .AnyAsync(a => a.PatientPhone == appointment.PatientPhone &&
                               a.StartTime >= dateOfAppointment &&
                               a.StartTime < dateOfAppointment.AddDays(1));

            if (hasAppointmentToday)
            {
                return BadRequest("Pacientul are deja o programare azi.");
            }

            // 1. Luăm durata serviciului din Baza de Date
            var service = await _context.Services.FindAsync(appointment.ServiceId);

            if (service == null) return BadRequest("Serviciul nu există.");

            // The clinic may be null; it is read only through the null-conditional in the SMS
            // text, so an unknown ClinicId still books.
            var clinic = await _context.Clinics.FindAsync(appointment.ClinicId);

            // 2. Rotunjim timpul (ex: 10:05:30 -> 10:05:00)
            appointment.StartTime = new DateTime(
                appointment.StartTime.Year,
                appointment.StartTime.Month,
                appointment.StartTime.Day,
                appointment.StartTime.Hour,
                appointment.StartTime.Minute,
                0);

            // 3. Calculăm durata reală
            int duration = service.DurationMinutes > 0 ? service.DurationMinutes : 30;

            // Adăugăm durata + PAUZA
            // StartTime: 10:00
            // Durată: 60
            // Pauză: 15
            // EndTime: 11:15 (Deci ocupă intervalul 10:00 - 11:15 global)
            appointment.EndTime = appointment.StartTime.AddMinutes(duration + service.BreakMinutes);

            // Verificăm dacă medicul are deja o programare care se suprapune
            bool isOccupied = await _context.Appointments
                .AnyAsync(a => a.DoctorId == appointment.DoctorId && a.StartTime < appointment.EndTime && a.EndTime > appointment.StartTime);
            // Uses the same half-open overlap test as available-slots, checked against all of the
            // doctor's appointments, so the stored end time including the break keeps the gap
            // between bookings.
            if (isOccupied) return BadRequest("Intervalul este deja ocupat.");

            // 3. Salvăm Programarea
            _context.Appointments.Add(appointment);
            // Notifications start only after this save succeeds; a failed save throws before any
            // SMS is queued.
            await _context.SaveChangesAsync();

            // 4. Trimitem Notificarea (FIRE-AND-FORGET)
            // Rulăm asta pe un task separat pentru a răspunde utilizatorului INSTANT.
            // Dacă trimiterea SMS-ului durează 5s, user-ul nu trebuie să aștepte.
            _ = Task.Run(async () => 
            {
                // The request's context is disposed once the response is sent, so the task
                // resolves its own context, which is disposed when the task ends.
                using var scope = _scopeFactory.CreateScope();
                var scopedContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                try 
                {
                    // A. SMS Client
                    var textMesaj = $"Salut {appointment.PatientName}! Programarea ta la {clinic?.Name} este confirmată pe {appointment.StartTime:dd/MM} la ora {appointment.StartTime:HH:mm}.";
                    // The SMS goes out before the Telegram lookup, so an SMS exception skips the
                    // Telegram step and lands in the catch below.
                    await _smsService.SendSmsAsync(appointment.PatientPhone, textMesaj);

                    // B. Telegram Medic
                    var medic = await scopedContext.Users.FindAsync(appointment.DoctorId);
                    // DoctorId is looked up in Users; Telegram is sent only if that user exists
                    // and has a non-empty chat id.
                    if (medic != null && !string.IsNullOrEmpty(medic.TelegramChatId))
                    {
                        var telegramService = new Stomatologii.controllers.TelegramService();
                                // The message text uses HTML bold tags and line breaks, so the
                                // sending service must pass it with HTML formatting.
                                var mesajTelegram = $"<b>🔔 Programare Nouă!</b>\n\n" +
                                                    $"👤 <b>Pacient:</b> {appointment.PatientName}\n" +
                                                    $"📞 <b>Telefon:</b> {appointment.PatientPhone}\n" +
                                                    $"💉 <b>Serviciu:</b> {service.Name}\n" +
                                                    $"📅 <b>Data:</b> {appointment.StartTime:dd/MM/yyyy}\n" +
                                                    $"⏰ <b>Ora:</b> {appointment.StartTime:HH:mm}";

                            await telegramService.TrimiteNotificare(medic.TelegramChatId, mesajTelegram);
                            Console.WriteLine($"DEBUG: Telegram trimis cu succes către {medic.Username} (ChatId: {medic.TelegramChatId}) după remediere Scope!");
                    }
                    else 
                    {
                            // Acest mesaj ne va zice exact dacă medicul nu e găsit în DB sau chatId-ul e null
                            string motivEroare = medic == null ? "Medicul nu a fost găsit în DB." : $"Medicul {medic.Username} NU are TelegramChatId setat.";
                            // Logs which of the two conditions stopped the Telegram message.
                            Console.WriteLine($"DEBUG: Telegram NU a plecat. Motiv: {motivEroare}");
                    }
                }
                catch (Exception ex)
                {
                    // Loggăm eventuala eroare de notificare (nu ne interesează userul pentru asta acum)
                    Console.WriteLine($"Eroare critică în Task.Run (Notificări): {ex.Message}");
                }
            });

            // Returns the stored entity with its truncated start and computed end, without waiting
            // for the notifications.
            return Ok(appointment);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetAppointment(int id)
        {
            // Read without tracking; an unknown id gives 404.
            var appointment = await _context.Appointments
                .AsNoTracking()
                .FirstOrDefaultAsync(a => a.Id == id);
            if (appointment == null) return NotFound();

            // --- HANDLER PERSISTENTĂ (GDPR LOGIC) ---
            // Căutăm ultima radiografie și ultima notă generală din istoric pentru telefonul pacientului
            var lastXray = await _context.Appointments
                .Where(a => a.PatientPhone == appointment.PatientPhone && !string.IsNullOrEmpty(a.XRayPath))
                .OrderByDescending(a => a.StartTime)
                .Select(a => a.XRayPath)
                .FirstOrDefaultAsync();

            // Like the X-ray query above, this takes the value from the most recent appointment by
            // start time for the same phone that has one, which can be a different or later
            // appointment than the requested one.
            var lastNotes = await _context.Appointments
                .Where(a => a.PatientPhone == appointment.PatientPhone && !string.IsNullOrEmpty(a.ClinicalNotes))
                .OrderByDescending(a => a.StartTime)
                .Select(a => a.ClinicalNotes)
                .FirstOrDefaultAsync();

            // The date and time are split into separate strings, the date as yyyy-MM-dd; the
            // appointment's own notes and X-ray are used only when no appointment for this phone
            // has any.
            return Ok(new { 
                id = appointment.Id,
                patientName = appointment.PatientName,
                patientPhone = appointment.PatientPhone,
                onlyDate = appointment.StartTime.ToString("yyyy-MM-dd"),
                onlyTime = appointment.StartTime.ToString("HH:mm"),
                // Injectăm datele persistente
                clinicalNotes = lastNotes ?? appointment.ClinicalNotes,
                xRayPath = lastXray ?? appointment.XRayPath
            });
        }

        [HttpGet("{id}/history")]
        public async Task<IActionResult> GetAppointmentHistory(int id)
        {
            // History is matched by phone, not by appointment id, so it holds the logs for all of
            // the patient's appointments, newest first.
            var current = await _context.Appointments.FindAsync(id);
            if (current == null) return NotFound();

            var history = await _context.MessageLogs
                .Where(m => m.PatientPhone == current.PatientPhone)
                .OrderByDescending(m => m.SentAt)
                .ToListAsync();

            return Ok(history);
        }

        [HttpGet("doctor/{doctorId}")]
        public async Task<IActionResult> GetByDoctor(int doctorId)
        {
                // Returns every appointment for the doctor with no date filter; dates here use
                // dd.MM.yyyy, unlike the single-appointment endpoint.
                var appointments = await _context.Appointments
                    .AsNoTracking()
                    .Include(a => a.Service) 
                    .Where(a => a.DoctorId == doctorId)
                    .Select(a => new { 
                        Id = a.Id,
                        PatientName = a.PatientName,
                        PatientPhone = a.PatientPhone,
                        OnlyDate = a.StartTime.ToString("dd.MM.yyyy"), 
                        OnlyTime = a.StartTime.ToString("HH:mm"),
                        ServiceName = a.Service != null ? a.Service.Name : "N/A" // Safety check
                    })
                    .ToListAsync();
                    
                return Ok(appointments);
        }

        /// <summary>
        /// Request body for add-note; Text defaults to empty so a missing field stores an empty
        /// note.
        /// </summary>
        public class NoteRequest
        {
            public string Text { get; set; } = string.Empty;
        }

        [HttpPost("{id}/add-note")]
        public async Task<IActionResult> AddManualNote(int id, [FromBody] NoteRequest request)
        {
            var appointment = await _context.Appointments.FindAsync(id);
            if (appointment == null) return NotFound();

            // Manual notes are stored as message logs, so they show up in the history endpoint
            // next to sent messages; SentAt uses server local time.
            _context.MessageLogs.Add(new MessageLog
            {
                AppointmentId = id,
                PatientPhone = appointment.PatientPhone,
                SentAt = DateTime.Now,
                MessageType = "Nota Medicala",
                Content = request.Text, // Textul pe care l-a scris medicul
                Status = "Manual"
            });

            // One save per note; returns a fixed success flag rather than the created log.
            await _context.SaveChangesAsync();
            return Ok(new { success = true });
        }
    }
}
