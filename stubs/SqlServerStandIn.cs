// Stand-in for the SQL Server, which cannot run on these machines: it hands the registered
// LoggingDbContext to SQLite on the connection string that the registration resolved. Used only
// by the example and the tests; the library keeps the real SQL Server provider.
using GALREVAN.Framework.Logging.Providers.SqlServer.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Logging.Providers.SqlServer.Stubs;

public static class SqlServerStandIn
{
  public static IServiceCollection UseSqliteInsteadOfSqlServer(this IServiceCollection services)
  {
    var registered = services.Single(x => x.ServiceType == typeof(DbContextOptions<LoggingDbContext>));
    services.Remove(registered);
    services.AddSingleton(provider =>
    {
      var options = (DbContextOptions)registered.ImplementationFactory(provider);
      return new DbContextOptionsBuilder<LoggingDbContext>()
        .UseSqlite(RelationalOptionsExtension.Extract(options).ConnectionString)
        .UseApplicationServiceProvider(provider)
        .Options;
    });
    return services;
  }
}
