/*
 * Pair of a string and an object, serialized as one element of a log document's field list.
 */
namespace GALREVAN.Framework.Logging.Providers.SqlServer.Entities;

public class FieldObj
{
  public string StringField { get; set; }
  public object ObjectField { get; set; }
}
