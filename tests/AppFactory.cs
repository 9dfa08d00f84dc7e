/*
 * Boots the real application for tests, with its database on a fresh temporary file and its
 * outgoing posts sent to an in-process listener that queues what it receives. The listener has to
 * be started first, because the Telegram variables and the SMS URL both take its bound address.
 * Disposal stops the listener and then removes the file.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

namespace stomatologii.Tests
{
    // Programul real pe un fișier SQLite temporar; SMS-urile și mesajele Telegram ajung la un ascultător local
    public class AppFactory : WebApplicationFactory<Program>
    {
        public ConcurrentQueue<string> Received { get; } = new ConcurrentQueue<string>();
        private readonly WebApplication _gateway = WebApplication.Create();
        private readonly string _databasePath = Path.Combine(Path.GetTempPath(), $"stomatologii-{Guid.NewGuid()}.db");

        public AppFactory()
        {
            // Port 0 lets the system choose a free port; after StartAsync, the Urls list holds the
            // address that was actually bound.
            _gateway.Urls.Add("http://127.0.0.1:0");
            _gateway.MapPost("/{**path}", async (HttpRequest request) =>
            {
                // Each entry is the request path, a space, then the raw JSON body, which is the
                // form the tests match against.
                Received.Enqueue(request.Path + " " + await new StreamReader(request.Body).ReadToEndAsync());
                return Results.Json(new { ok = true });
            });
            _gateway.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("TELEGRAM_API_URL", _gateway.Urls.First());
            Environment.SetEnvironmentVariable("TELEGRAM_BOT_TOKEN", "test-token");
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.UseSetting("ConnectionStrings:DefaultConnection", $"Data Source={_databasePath}");
            builder.UseSetting("Sms:ApiUrl", _gateway.Urls.First() + "/sms");
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            _gateway.StopAsync().GetAwaiter().GetResult();
            // Pooled connections keep the file open, so they are cleared before the delete.
            SqliteConnection.ClearAllPools();
            File.Delete(_databasePath);
        }
    }
}
