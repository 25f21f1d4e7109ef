/*
 * EF Core context whose only set, LogDocuments, holds the stored log rows. Its options come from
 * dependency injection.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Logging.Providers.SqlServer.Entities;

namespace GALREVAN.Framework.Logging.Providers.SqlServer.DB;

public class LoggingDbContext : DbContext
{
  public LoggingDbContext(DbContextOptions<LoggingDbContext> options) : base(options)
  {
  }

  public DbSet<LogDocument> LogDocuments { get; set; }
}
