/*
 * Paging, sorting and filter options for listing logs. The tests show GetAllAsync filling a null
 * PageSize and CurrentPage with 20 and 1, and the date range covering whole days in either order.
 */
namespace GALREVAN.Framework.Logging.Models;

public class LogQueryModel
{
  public int? PageSize { get; set; }
  public int? CurrentPage { get; set; }
  public string Sort { get; set; }
  public string FullTextSearch { get; set; }
  public List<string> ListTextSearch { get; set; }
  public string Action { get; set; }
  public string UserId { get; set; }
  public string UserDevice { get; set; }
  public string Module { get; set; }
  public string ObjectType { get; set; }
  public DateTime DateFrom { get; set; }
  public DateTime DateTo { get; set; }
}
