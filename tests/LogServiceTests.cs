/*
 * Exercises the log service end to end against a fresh SQLite file per test instance. The
 * constructor registers the services and creates the schema, and the helpers record events and run
 * queries, each in a DI scope of its own. The facts check what tracking stores, how listing pages,
 * sorts and filters, and how find, save and delete behave on present and missing ids. Every
 * listing is pinned to one fixed day, so the results depend only on the events each test records.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging.Business;
using GALREVAN.Framework.Logging.Models;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.Framework.Logging.Providers.SqlServer.DB;
using GALREVAN.Framework.Logging.Providers.SqlServer.Stubs;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog.Events;
using Xunit;

namespace GALREVAN.Framework.Logging.Providers.SqlServer.Tests;

public class LogServiceTests : IDisposable
{
  /// <summary>
  /// Fixed day for every event, so results never depend on the clock. The date filters are checked
  /// against its edges.
  /// </summary>
  private static readonly DateTime Day = new(2026, 3, 5);
  private readonly Guid _applicationId = Guid.NewGuid();
  private readonly RequestUser _actor = new() { UserId = Guid.NewGuid(), UserName = "alice" };
  private readonly ServiceProvider _provider;

  public LogServiceTests()
  {
    // xUnit builds a new instance per test, so each test gets its own file under the temp folder
    // and never sees another test's rows.
    var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
    {
      ["LoggingDbSettings:ConnectionString"] = $"Data Source={Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db")}"
    }).Build();
    _provider = new ServiceCollection()
      .AddHttpContextAccessor()
      .RegisterSqlServerLoggingComponents(configuration)
      .UseSqliteInsteadOfSqlServer()
      .BuildServiceProvider();
    // The schema is created once in its own scope before any helper opens a new scope and context.
    using var scope = _provider.CreateScope();
    scope.ServiceProvider.GetRequiredService<LoggingDbContext>().Database.EnsureCreated();
  }

  public void Dispose() => _provider.Dispose();

  // Each call runs in a scope of its own, as each request of an app does.
  private async Task<T> Logs<T>(Func<ILogService, Task<T>> call)
  {
    using var scope = _provider.CreateScope();
    return await call(scope.ServiceProvider.GetRequiredService<ILogService>());
  }

  /// <summary>
  /// Records one event in a fresh scope. Parameters left out reach the service as null, and the
  /// first fact shows that their field keys are then omitted.
  /// </summary>
  private async Task Track(string message, DateTime date, ActionEvent action = ActionEvent.Create, string module = null,
    string objectType = null, string userDevice = null, RequestUser actor = null)
  {
    using var scope = _provider.CreateScope();
    await scope.ServiceProvider.GetRequiredService<ILoggingService>().TrackEventAsync(
      _applicationId, actor ?? _actor, module, action, objectType, null, null, null, userDevice, message, date, null, null);
  }

  /// <summary>
  /// Sets both ends of the range to Day, which the listing treats as the whole day. It changes the
  /// given model and returns that same model.
  /// </summary>
  private static LogQueryModel OnDay(LogQueryModel model = null)
  {
    model ??= new LogQueryModel();
    model.DateFrom = model.DateTo = Day;
    return model;
  }

  /// <summary>
  /// Messages, in listed order, of the day's events that pass the filter.
  /// </summary>
  private async Task<string[]> Messages(LogQueryModel model)
  {
    var page = await Logs(x => x.FilterAsync(OnDay(model), _actor));
    return page.Content.Select(x => x.Message).ToArray();
  }

  /// <summary>
  /// Unsaved Orders document for this test's application. A null id makes SaveAsync insert and
  /// assign one, and a given id makes it update.
  /// </summary>
  private LogEventDocument Document(string message, string id = null) =>
    new() { Id = id, Timestamp = Day, Message = message, MessageTemplate = message, Fields = new Dictionary<string, object> { ["module"] = "Orders", ["applicationId"] = _applicationId } };

  [Fact]
  public async Task TrackEventStoresTheEventWithTheGivenAndRequestFields()
  {
    var accessor = _provider.GetRequiredService<IHttpContextAccessor>();
    // Setting HttpContext makes this request's path and method visible to the tracking call below,
    // which stores them as fields.
    accessor.HttpContext = new DefaultHttpContext { Request = { Path = "/orders", Method = "POST" } };
    using (var scope = _provider.CreateScope())
    {
      await scope.ServiceProvider.GetRequiredService<ILoggingService>().TrackEventAsync(_applicationId, _actor, "Orders",
        ActionEvent.Update, "Order", "42", "127.0.0.1", "curl", "phone", "Order 42 paid", Day.AddHours(1), "{}", null);
    }
    // Cleared so the second event has no request; its path and method are then stored as empty
    // strings.
    accessor.HttpContext = null;
    await Track("Order 42 read", Day.AddHours(2), ActionEvent.Read);

    var content = (await Logs(x => x.GetAllAsync(OnDay(), _actor))).Content.ToList();
    // The default order is newest first, so the later Read event comes before the Update event.
    var (read, paid) = (content[0], content[1]);
    Assert.Equal(("Order 42 paid", "Order 42 paid", LogEventLevel.Information), (paid.Message, paid.MessageTemplate, paid.Level));
    // Every field comes back as a string: the action by enum name, the GUIDs in default format,
    // and the current request's path and method.
    Assert.Equal(new object[] { "Update", _actor.UserId.ToString(), _applicationId.ToString(), "Orders", "Order", "42", "127.0.0.1", "curl", "phone", "/orders", "POST" },
      new[] { "action", "userId", "applicationId", "module", "objectType", "objectId", "ipAddress", "userAgent", "userDevice", "path", "method" }.Select(x => paid.Fields[x]));
    Assert.Equal("Read", read.Fields["action"]);
    // Null arguments leave their keys out entirely rather than storing null.
    Assert.DoesNotContain(read.Fields.Keys, x => x is "module" or "objectType" or "objectId" or "ipAddress" or "userAgent" or "userDevice");
    Assert.Equal(new object[] { "", "" }, new[] { read.Fields["path"], read.Fields["method"] });
  }

  [Fact]
  public async Task ListingPagesAndSorts()
  {
    // The events are stored out of time order, so the sort assertions cannot pass on insertion
    // order alone.
    foreach (var hour in new[] { 1, 3, 2 })
    {
      await Track($"at {hour}", Day.AddHours(hour));
    }

    var model = OnDay();
    var page = await Logs(x => x.GetAllAsync(model, _actor));
    // GetAllAsync writes its defaults back into the model it was given: 20 per page, starting at
    // page 1.
    Assert.Equal((20, 1), (model.PageSize, model.CurrentPage));
    Assert.Equal(new[] { "at 3", "at 2", "at 1" }, page.Content.Select(x => x.Message));
    // Sort names the property to order by, and without a leading minus it sorts ascending.
    Assert.Equal(new[] { "at 1", "at 2", "at 3" }, await Messages(new LogQueryModel { Sort = "Timestamp" }));

    page = await Logs(x => x.GetAllAsync(OnDay(new LogQueryModel { PageSize = 2, CurrentPage = 2 }), _actor));
    // Page 2 of size 2 over 3 events: CurrentPage 2, PageSize 2, one record on the page, 3 in
    // total, 2 pages.
    Assert.Equal((2, 2, 1, 3, 2), (page.CurrentPage, page.PageSize, page.NumberOfRecords, page.TotalRecords, page.TotalPages));
    // Newest-first order puts the oldest event, "at 1", alone on the second page.
    Assert.Equal("at 1", Assert.Single(page.Content).Message);
  }

  [Fact]
  public async Task ListingFilters()
  {
    var bob = new RequestUser { UserId = Guid.NewGuid(), UserName = "bob" };
    await Track("Order created", Day.AddHours(1), ActionEvent.Create, "Orders", "Order", "desktop");
    await Track("Invoice deleted", Day.AddHours(2), ActionEvent.Delete, "Invoices", "Invoice", "phone", bob);
    // These three probe the day's bounds. One tick before Day and the first tick of the next day
    // fall outside, while the last tick of Day falls inside.
    await Track("Day before", Day.AddTicks(-1));
    await Track("Day after", Day.AddDays(1));
    await Track("End of day", Day.AddDays(1).AddTicks(-1));

    // A document matches when any term in the list matches. "missing" finds nothing and "Invoice"
    // finds the second event.
    Assert.Equal(new[] { "Invoice deleted" }, await Messages(new LogQueryModel { ListTextSearch = new List<string> { "missing", "Invoice" } }));
    // The full-text search ignores case, so "ORDER" finds "Order created".
    Assert.Equal(new[] { "Order created" }, await Messages(new LogQueryModel { FullTextSearch = "ORDER" }));
    Assert.Equal(new[] { "Invoice deleted" }, await Messages(new LogQueryModel { Action = "Delete" }));
    Assert.Equal(new[] { "Invoice deleted" }, await Messages(new LogQueryModel { UserId = bob.UserId.ToString() }));
    Assert.Equal(new[] { "Order created" }, await Messages(new LogQueryModel { UserDevice = "desktop" }));
    Assert.Equal(new[] { "Invoice deleted" }, await Messages(new LogQueryModel { Module = "Invoices" }));
    Assert.Equal(new[] { "Order created" }, await Messages(new LogQueryModel { ObjectType = "Order" }));

    // With DateFrom later than DateTo, both on Day, the range still covers the whole day, and
    // GetAllAsync applies no other filter here.
    var page = await Logs(x => x.GetAllAsync(new LogQueryModel { DateFrom = Day.AddHours(12), DateTo = Day.AddHours(6) }, _actor));
    // Newest first, "End of day" leads, and the three out-of-day events are left out.
    Assert.Equal(new[] { "End of day", "Invoice deleted", "Order created" }, page.Content.Select(x => x.Message));
  }

  [Fact]
  public async Task FindGivesTheStoredDocumentOrNull()
  {
    var saved = await Logs(x => x.SaveAsync(Document("Order created"), _actor));

    var found = await Logs(x => x.FindAsync(saved.Id, _actor));
    Assert.Equal(("Order created", "Orders"), (found.Message, found.Fields["module"]));
    Assert.Null(await Logs(x => x.FindAsync("missing", _actor)));
  }

  [Fact]
  public async Task SaveInsertsUpdatesOrThrows()
  {
    var saved = await Logs(x => x.SaveAsync(Document("Order created"), _actor));
    Assert.False(string.IsNullOrEmpty(saved.Id));
    // A document saved without a level reads back as Information.
    Assert.Equal(LogEventLevel.Information, (await Logs(x => x.FindAsync(saved.Id, _actor))).Level);

    await Logs(x => x.SaveAsync(Document("Order paid", saved.Id), _actor));
    Assert.Equal("Order paid", (await Logs(x => x.FindAsync(saved.Id, _actor))).Message);

    // Saving with an id that is not stored throws a plain Exception instead of inserting.
    var error = await Assert.ThrowsAsync<Exception>(() => Logs(x => x.SaveAsync(Document("Unknown", "missing"), _actor)));
    Assert.Equal("SqlServerLogging updated failed.", error.Message);
  }

  [Fact]
  public async Task DeleteRemovesTheDocumentOrGivesNull()
  {
    var saved = await Logs(x => x.SaveAsync(Document("Order created"), _actor));

    Assert.Equal(saved.Id, (await Logs(x => x.DeleteAsync(_applicationId, saved.Id, _actor))).Id);
    Assert.Null(await Logs(x => x.FindAsync(saved.Id, _actor)));
    // Deleting a missing id gives null instead of throwing.
    Assert.Null(await Logs(x => x.DeleteAsync(_applicationId, "missing", _actor)));
  }

  [Fact]
  public async Task DeleteManyRemovesOnlyTheListedDocuments()
  {
    var ids = new List<string>();
    foreach (var message in new[] { "first", "second", "third" })
    {
      ids.Add((await Logs(x => x.SaveAsync(Document(message), _actor))).Id);
    }

    // An application id other than the documents' own deletes none of them and returns an empty
    // list.
    Assert.Empty(await Logs(x => x.DeleteManyAsync(Guid.NewGuid(), ids, _actor)));
    var deleted = await Logs(x => x.DeleteManyAsync(_applicationId, ids.Take(2), _actor));
    // The deleted documents come back in no set order, so the messages are sorted before
    // comparing.
    Assert.Equal(new[] { "first", "second" }, deleted.Select(x => x.Message).Order());
    // Only the third document remains, and Document stamps each one with Day, so the day's listing
    // shows it alone.
    Assert.Equal(new[] { "third" }, await Messages(new LogQueryModel()));
  }
}
