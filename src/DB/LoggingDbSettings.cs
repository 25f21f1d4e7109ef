/*
 * Settings class that carries the database connection string bound from configuration.
 */
namespace GALREVAN.Framework.Logging.Providers.SqlServer.DB;

public class LoggingDbSettings
{
  public string ConnectionString { get; set; }
}
