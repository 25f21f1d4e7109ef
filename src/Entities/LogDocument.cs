/*
 * Entity for a stored log row. The level is kept as text, and the extra fields are kept as one
 * JSON string that FieldObjs reads and writes.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace GALREVAN.Framework.Logging.Providers.SqlServer.Entities;

public class LogDocument
{
  public string Id { get; set; }
  public DateTime Timestamp { get; set; }
  public string Level { get; set; }
  public string Message { get; set; }
  public string MessageTemplate { get; set; }
  public string Fields { get; set; }

  // Stored in Fields as JSON without spaces, which the repository's field filters search.
  [NotMapped]
  public List<FieldObj> FieldObjs
  {
    // A null or empty column reads as an empty list. Each get deserializes afresh, so changing the
    // returned list leaves Fields alone until the list is assigned back.
    get => string.IsNullOrEmpty(Fields) ? new List<FieldObj>() : JsonConvert.DeserializeObject<List<FieldObj>>(Fields);
    set => Fields = JsonConvert.SerializeObject(value);
  }
}
