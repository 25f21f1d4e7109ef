/*
 * Runs the logging library end to end against a local SQLite file. It registers the services from
 * an in-memory configuration and creates the schema. It then records two events through
 * ILoggingService and reads, edits and deletes them through ILogService, printing each result as
 * JSON. Every step resolves its services from the one scope opened here.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging.Business;
using GALREVAN.Framework.Logging.Models;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.Framework.Logging.Providers.SqlServer;
using GALREVAN.Framework.Logging.Providers.SqlServer.DB;
using GALREVAN.Framework.Logging.Providers.SqlServer.Stubs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

var configuration = new ConfigurationBuilder()
  .AddInMemoryCollection(new Dictionary<string, string> { ["LoggingDbSettings:ConnectionString"] = "Data Source=logs.db" })
  .Build();
// UseSqliteInsteadOfSqlServer swaps the registered context options for SQLite options on the same
// connection string, so the data lands in logs.db in the working directory.
using var provider = new ServiceCollection()
  .AddHttpContextAccessor()
  .RegisterSqlServerLoggingComponents(configuration)
  .UseSqliteInsteadOfSqlServer()
  .BuildServiceProvider();
using var scope = provider.CreateScope();
// EnsureCreated builds the tables from the context's model when the file lacks them, and the
// tracking and query calls below need those tables.
scope.ServiceProvider.GetRequiredService<LoggingDbContext>().Database.EnsureCreated();

var applicationId = Guid.NewGuid();
var actor = new RequestUser { UserId = Guid.NewGuid(), UserName = "alice" };
var tracking = scope.ServiceProvider.GetRequiredService<ILoggingService>();
await tracking.TrackEventAsync(applicationId, actor, "Orders", ActionEvent.Create, "Order", "42", "127.0.0.1", "curl", "desktop",
  "Order 42 created", DateTime.Now, "{\"Id\":42}", null);
await tracking.TrackEventAsync(applicationId, actor, "Invoices", ActionEvent.Delete, "Invoice", "7", "127.0.0.1", "curl", "phone",
  "Invoice 7 deleted", DateTime.Now, null, "{\"Id\":7}");

var logs = scope.ServiceProvider.GetRequiredService<ILogService>();
void Print(string step, object result) => Console.WriteLine($"{step}: {JsonConvert.SerializeObject(result)}");

// Both events carry DateTime.Now, and a range of today on both ends covers the whole day, so the
// listing includes them.
var all = await logs.GetAllAsync(new LogQueryModel { DateFrom = DateTime.Today, DateTo = DateTime.Today }, actor);
Print("GetAllAsync", all);
var orders = await logs.FilterAsync(new LogQueryModel { Module = "Orders", DateFrom = DateTime.Today, DateTo = DateTime.Today }, actor);
Print("FilterAsync Module=Orders", orders);
// Single throws unless exactly one document matches. That holds here because only the first event
// names the Orders module.
var order = await logs.FindAsync(orders.Content.Single().Id, actor);
Print("FindAsync", order);
order.Message = "Order 42 created and paid";
Print("SaveAsync", await logs.SaveAsync(order, actor));
Print("DeleteAsync", await logs.DeleteAsync(applicationId, order.Id, actor));
// Deletes every listed document except the one already removed, which leaves only the invoice
// event's id.
Print("DeleteManyAsync", await logs.DeleteManyAsync(applicationId, all.Content.Select(x => x.Id).Where(x => x != order.Id), actor));
