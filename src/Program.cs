/*
 * Starts the web API on SQLite from the DefaultConnection string, with controllers and one
 * SmsService shared by all requests.
 */
using Microsoft.EntityFrameworkCore;
using stomatologii.Data;
using stomatologii.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));
builder.Services.AddSingleton<SmsService>();
builder.Services.AddControllers();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // Creates the schema and the seed rows if the database does not exist yet.
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();
}

app.MapControllers();
app.Run();
