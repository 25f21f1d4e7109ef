/*
 * One page of results together with its position, its size and the totals across all pages.
 * NumberOfRecords counts only the items in Content.
 */
namespace GALREVAN.Framework.Common;

public class Pagination<T>
{
  public int CurrentPage { get; set; }
  public int PageSize { get; set; }
  public int NumberOfRecords { get; set; }
  public int TotalRecords { get; set; }
  public int TotalPages { get; set; }
  public IEnumerable<T> Content { get; set; }
}
