/*
 * Drives the appointments API over HTTP. One application and one database are shared by the whole
 * class, so each test books on its own future day with its own phone numbers to stay independent
 * of the others. Book posts a booking for doctor 1 at clinic 1, and Json checks for success and
 * parses the body.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace stomatologii.Tests
{
    public class AppointmentsTests : IClassFixture<AppFactory>
    {
        private readonly AppFactory _factory;
        private readonly HttpClient _client;

        public AppointmentsTests(AppFactory factory)
        {
            _factory = factory;
            _client = factory.CreateClient();
        }

        // Zile în viitor, ca sloturile să nu depindă de ora la care rulează testul
        private static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        /// <summary>
        /// startTime is sent as a local date-time without an offset, such as 2030-01-01T10:00:00;
        /// notes and X-ray are sent as null unless given.
        /// </summary>
        private Task<HttpResponseMessage> Book(string phone, string day, string time, int serviceId = 1, string? notes = null, string? xRay = null) =>
            _client.PostAsJsonAsync("/api/appointments", new
            {
                doctorId = 1, serviceId, clinicId = 1, patientName = "Ion Test", patientPhone = phone,
                startTime = $"{day}T{time}", clinicalNotes = notes, xRayPath = xRay
            });

        private static async Task<JsonElement> Json(HttpResponseMessage response)
        {
            // Throws on any non-success status, so a refused booking fails the test here instead
            // of at a later property lookup.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }

        [Fact]
        public async Task AvailableSlots_LeaveOutTheSlotsThatOverlapAnAppointment()
        {
            var day = Day(10);
            // Service 2 at 10:00 blocks 10:00 to 11:15, which is 60 minutes plus a 15-minute
            // break.
            await Json(await Book("0700000001", day, "10:00:00", serviceId: 2));

            var slots = await _client.GetFromJsonAsync<List<string>>($"/api/appointments/available-slots?doctorId=1&serviceId=1&date={day}");

            // For the 30-minute service 1, the starts 10:00, 10:30 and 11:00 all overlap that
            // span, since 11:00 is still before 11:15; 19 starts remain after those three are
            // removed.
            Assert.Equal(19, slots!.Count);
            Assert.DoesNotContain(slots, s => s is "10:00" or "10:30" or "11:00");

            // Serviciul 2 (75 min) nu încape înainte de 10:00 decât de la 08:30
            var longSlots = await _client.GetFromJsonAsync<List<string>>($"/api/appointments/available-slots?doctorId=1&serviceId=2&date={day}");
            // A 75-minute slot at 08:30 ends at 09:45, before the booking; 09:00 would end at
            // 10:15 and 09:30 at 10:45, both inside it.
            Assert.Contains("08:30", longSlots!);
            Assert.DoesNotContain(longSlots!, s => s is "09:00" or "09:30");
        }

        /// <summary>
        /// Text that is not a date, and a valid date paired with service 99, which is never seeded.
        /// </summary>
        [Theory]
        [InlineData("nu-e-data", 1)]
        [InlineData("2030-01-01", 99)]
        public async Task AvailableSlots_RefuseABadDateOrAnUnknownService(string date, int serviceId)
        {
            var response = await _client.GetAsync($"/api/appointments/available-slots?doctorId=1&serviceId={serviceId}&date={date}");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task Book_DropsSecondsAndEndsAfterDurationAndBreak()
        {
            var day = Day(11);

            var saved = await Json(await Book("0700000002", day, "10:00:45", serviceId: 2));

            // The 45 seconds are dropped, and the end is 10:00 + 60 + 15 minutes = 11:15.
            Assert.Equal(DateTime.Parse($"{day}T10:00:00"), saved.GetProperty("startTime").GetDateTime());
            Assert.Equal(DateTime.Parse($"{day}T11:15:00"), saved.GetProperty("endTime").GetDateTime());
        }

        [Fact]
        public async Task Book_RefusesASecondBookingOfAPhoneOnADayAnOverlapAndAnUnknownService()
        {
            var day = Day(12);
            await Json(await Book("0700000003", day, "09:00:00"));

            // Same phone on the same day, with no overlap with 09:00–09:30, so the phone rule
            // alone refuses it.
            Assert.Equal(HttpStatusCode.BadRequest, (await Book("0700000003", day, "15:00:00")).StatusCode);
            // A different phone at 09:15 falls inside the 30-minute booking at 09:00.
            Assert.Equal(HttpStatusCode.BadRequest, (await Book("0700000009", day, "09:15:00")).StatusCode);
            // A new phone at a free time leaves the unknown service as the only cause of the
            // refusal.
            Assert.Equal(HttpStatusCode.BadRequest, (await Book("0700000004", day, "15:00:00", serviceId: 99)).StatusCode);
        }

        [Fact]
        public async Task Book_SendsAnSmsToThePatientAndATelegramMessageToTheDoctor()
        {
            await Json(await Book("0700000005", Day(13), "13:00:00"));

            // Polls up to 100 times at 100 ms, about ten seconds, until two recorded requests
            // mention the phone, so the checks do not depend on both messages having arrived when
            // the booking response does.
            for (var i = 0; i < 100 && _factory.Received.Count(m => m.Contains("0700000005")) < 2; i++)
            {
                await Task.Delay(100);
            }

            Assert.Contains(_factory.Received, m => m.StartsWith("/sms ") && m.Contains("\"phone\":\"0700000005\"") && m.Contains("Ion Test"));
            // The path carries the token that AppFactory sets, and chat 123456789 is the seeded
            // Telegram chat of doctor 1.
            Assert.Contains(_factory.Received, m => m.StartsWith("/bottest-token/sendMessage ") && m.Contains("\"chat_id\":\"123456789\"") && m.Contains("0700000005"));
        }

        [Fact]
        public async Task GetAppointment_ShowsTheNewestNotesAndXRayOfThePhone()
        {
            var older = (await Json(await Book("0700000006", Day(14), "09:00:00", notes: "carie 36", xRay: "xray/a.png"))).GetProperty("id").GetInt32();
            await Json(await Book("0700000006", Day(15), "09:00:00", notes: "obturatie 36", xRay: "xray/b.png"));

            var shown = await Json(await _client.GetAsync($"/api/appointments/{older}"));

            // The date and time come from the requested appointment, the date in yyyy-MM-dd form.
            Assert.Equal(Day(14), shown.GetProperty("onlyDate").GetString());
            Assert.Equal("09:00", shown.GetProperty("onlyTime").GetString());
            // The notes and X-ray path come from the same phone's later booking on day 15, not
            // from the requested appointment.
            Assert.Equal("obturatie 36", shown.GetProperty("clinicalNotes").GetString());
            Assert.Equal("xray/b.png", shown.GetProperty("xRayPath").GetString());
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/appointments/999999")).StatusCode);
        }

        [Fact]
        public async Task AddNote_IsListedInThePhoneHistoryNewestFirst()
        {
            var first = (await Json(await Book("0700000007", Day(16), "09:00:00"))).GetProperty("id").GetInt32();
            var second = (await Json(await Book("0700000007", Day(17), "09:00:00"))).GetProperty("id").GetInt32();
            await Json(await _client.PostAsJsonAsync($"/api/appointments/{first}/add-note", new { text = "Nota 1" }));
            await Json(await _client.PostAsJsonAsync($"/api/appointments/{second}/add-note", new { text = "Nota 2" }));

            var history = await Json(await _client.GetAsync($"/api/appointments/{second}/history"));

            // The second appointment's history also holds the note added to the first appointment
            // of the same phone, with the later note listed first.
            Assert.Equal(new[] { "Nota 2", "Nota 1" }, history.EnumerateArray().Select(m => m.GetProperty("content").GetString()));
            Assert.All(history.EnumerateArray(), m => Assert.Equal("Nota Medicala", m.GetProperty("messageType").GetString()));
            Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync("/api/appointments/999999/add-note", new { text = "x" })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/appointments/999999/history")).StatusCode);
        }

        [Fact]
        public async Task GetByDoctor_ListsDateTimeAndServiceName()
        {
            var day = Day(18);
            await Json(await Book("0700000008", day, "12:00:00", serviceId: 2));

            // The doctor's list holds bookings from every test in the class, so the row is picked
            // out by this test's unique phone.
            var listed = (await Json(await _client.GetAsync("/api/appointments/doctor/1"))).EnumerateArray()
                .Single(a => a.GetProperty("patientPhone").GetString() == "0700000008");

            // Listings give the date as dd.MM.yyyy, unlike the yyyy-MM-dd date returned for a
            // single appointment.
            Assert.Equal(DateTime.Parse(day).ToString("dd.MM.yyyy"), listed.GetProperty("onlyDate").GetString());
            Assert.Equal("12:00", listed.GetProperty("onlyTime").GetString());
            Assert.Equal("Detartraj", listed.GetProperty("serviceName").GetString());
        }
    }
}
