/*
 * Checks how RegisterSqlServerLoggingComponents picks its connection string and which services and
 * logger providers it registers, using in-memory configuration only. Test parallelization is off
 * for the assembly because one fact replaces the global Serilog Log.Logger.
 */
using GALREVAN.Framework.Logging.Business;
using GALREVAN.Framework.Logging.Providers.SqlServer;
using GALREVAN.Framework.Logging.Providers.SqlServer.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GALREVAN.Framework.Logging.Providers.SqlServer.Tests;

public class RegistrationTests
{
  /// <summary>
  /// Builds a provider from key and value pairs, where keys use the colon path separator of
  /// Microsoft configuration.
  /// </summary>
  private static ServiceProvider Register(params (string Key, string Value)[] settings)
  {
    var configuration = new ConfigurationBuilder()
      .AddInMemoryCollection(settings.ToDictionary(x => x.Key, x => x.Value))
      .Build();
    return new ServiceCollection()
      .AddHttpContextAccessor()
      .AddLogging(x => x.AddConsole())
      .RegisterSqlServerLoggingComponents(configuration)
      .BuildServiceProvider();
  }

  /// <summary>
  /// Reads back the connection string held in the registered context options, without opening any
  /// connection.
  /// </summary>
  private static string ConnectionString(IServiceProvider provider)
  {
    return RelationalOptionsExtension.Extract(provider.GetRequiredService<DbContextOptions<LoggingDbContext>>()).ConnectionString;
  }

  [Fact]
  public void ConnectionStringComesFromTheFirstSourceThatGivesOne()
  {
    // The top-level ConnectionString wins, then LoggingDbSettings, then DbSettings. A blank or
    // empty value counts as not given and falls through to the next source.
    Assert.Equal("Server=top", ConnectionString(Register(("ConnectionString", "Server=top"), ("LoggingDbSettings:ConnectionString", "Server=logging"), ("DbSettings:ConnectionString", "Server=db"))));
    Assert.Equal("Server=logging", ConnectionString(Register(("ConnectionString", " "), ("LoggingDbSettings:ConnectionString", "Server=logging"), ("DbSettings:ConnectionString", "Server=db"))));
    Assert.Equal("Server=db", ConnectionString(Register(("LoggingDbSettings:ConnectionString", ""), ("DbSettings:ConnectionString", "Server=db"))));
  }

  [Fact]
  public void ServicesResolveAndLogOnlyThroughSerilog()
  {
    var events = new EventSink();
    Log.Logger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();
    using var provider = Register(("DbSettings:ConnectionString", "Server=db"));

    Assert.IsType<SqlServerLogService>(provider.GetRequiredService<ILogService>());
    Assert.IsType<SqlServerLogService>(provider.GetRequiredService<ILoggingService>());
    // AddLogging added a console provider, yet exactly one provider, Serilog's, is left, so the
    // registration replaces the others.
    Assert.IsType<Serilog.Extensions.Logging.SerilogLoggerProvider>(Assert.Single(provider.GetServices<ILoggerProvider>()));

    provider.GetRequiredService<ILogger<RegistrationTests>>().LogWarning("Registered {Provider}", "SqlServer");
    // Serilog renders a string argument in quotes, so the message reads Registered "SqlServer".
    Assert.Contains(events.Events, x => x.RenderMessage() == "Registered \"SqlServer\"");
  }

  /// <summary>
  /// Sink that keeps every event Serilog emits so the test can inspect them.
  /// </summary>
  private class EventSink : ILogEventSink
  {
    public List<LogEvent> Events { get; } = new();

    public void Emit(LogEvent logEvent) => Events.Add(logEvent);
  }
}
