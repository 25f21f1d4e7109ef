/*
 * Registers SQL Server log storage for dependency injection. It picks a connection string from up
 * to three configuration sources and pools a LoggingDbContext on it. It then replaces every
 * logging provider with Serilog and binds the repository and log service as scoped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Configuration;
using GALREVAN.Framework.Logging.Business;
using GALREVAN.Framework.Logging.Providers.SqlServer.DB;
using Serilog;

namespace GALREVAN.Framework.Logging.Providers.SqlServer;

public static class ServiceConfigurationExtensions
{
  public static IServiceCollection RegisterSqlServerLoggingComponents(this IServiceCollection services, IConfiguration configuration)
  {
    var loggingDB = configuration.GetDefaultSetting<LoggingDbSettings>();
    // Each fallback runs only when the source before it gave no settings or a blank connection
    // string: default setting first, then LoggingDbSettings, then DbSettings.
    if (loggingDB == null || string.IsNullOrWhiteSpace(loggingDB.ConnectionString))
    {
      loggingDB = configuration.GetSection("LoggingDbSettings").Get<LoggingDbSettings>();
    }

    if (loggingDB == null || string.IsNullOrWhiteSpace(loggingDB.ConnectionString))
    {
      loggingDB = configuration.GetSection("DbSettings").Get<LoggingDbSettings>();
    }
    services.AddDbContextPool<LoggingDbContext>((x) =>
    {
      x.UseSqlServer(loggingDB.ConnectionString);
    });
    services.AddLogging(loggingBuilder =>
    {
      loggingBuilder.ClearProviders().AddSerilog(logger: null, dispose: true);
    });


    services.AddScoped<ISqlServerLogRepository, SqlServerLogRepository>();
    services.AddScoped<ILoggingService, SqlServerLogService>();
    // These are two separate registrations, so within one scope each interface resolves its own
    // SqlServerLogService instance.
    services.AddScoped<ILogService, SqlServerLogService>();

    return services;
  }
}
