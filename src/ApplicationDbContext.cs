/*
 * Exposes the appointment, service, clinic, user and message-log tables to Entity Framework Core
 * and seeds fixed rows with explicit ids. The database receives these rows when the schema is
 * first created.
 */
using Microsoft.EntityFrameworkCore;
using stomatologii.Models;

namespace stomatologii.Data
{
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        public DbSet<Appointment> Appointments { get; set; }
        public DbSet<Service> Services { get; set; }
        public DbSet<Clinic> Clinics { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<MessageLog> MessageLogs { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Date inițiale: o clinică, două servicii și un medic
            modelBuilder.Entity<Clinic>().HasData(new Clinic { Id = 1, Name = "Clinica Zâmbet" });
            // Service 2 spans its duration plus its break, 60 + 15 = 75 minutes, so a 10:00
            // booking of it ends at 11:15, as the tests expect.
            modelBuilder.Entity<Service>().HasData(
                new Service { Id = 1, Name = "Consultație", DurationMinutes = 30, BreakMinutes = 0 },
                new Service { Id = 2, Name = "Detartraj", DurationMinutes = 60, BreakMinutes = 15 });
            modelBuilder.Entity<User>().HasData(new User { Id = 1, Username = "dr.popescu", TelegramChatId = "123456789" });
        }
    }
}
