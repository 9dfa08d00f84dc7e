// Stand-in for the SMS gateway and the Telegram Bot API, for local runs only (the real ones can't be reached here).
// It prints each message it receives and answers as they do: 200 for an SMS, {"ok":true} for sendMessage.
// Start: dotnet run stubs/gateway.cs --urls http://localhost:5090
#:sdk Microsoft.NET.Sdk.Web
#:property PublishAot=false

using System.Text.Json;

var app = WebApplication.Create(args);

app.MapPost("/sms", (JsonElement sms) =>
{
    Console.WriteLine($"SMS către {sms.GetProperty("phone")}: {sms.GetProperty("text")}");
    return Results.Ok(new { status = "sent" });
});

app.MapPost("/bot{token}/sendMessage", (JsonElement message) =>
{
    Console.WriteLine($"Telegram către {message.GetProperty("chat_id")}: {message.GetProperty("text")}");
    return Results.Ok(new { ok = true });
});

app.Run();
