/*
 * Orders a query by a property named at run time, then returns one page of it together with the
 * count of all matching rows.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;

namespace GALREVAN.Framework.DB.Extensions;

public static class QueryableExtensions
{
  public static async Task<Pagination<T>> GetPagedAsync<T>(this IQueryable<T> query, int currentPage, int pageSize, string sortBy)
  {
    // A leading minus sorts descending by the property it names.
    var parameter = Expression.Parameter(typeof(T));
    // Expression.Property throws when T has no property of that name, and a null sortBy fails here
    // on TrimStart.
    var property = Expression.Property(parameter, sortBy.TrimStart('-'));
    var orderBy = Expression.Call(typeof(Queryable), sortBy.StartsWith('-') ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy),
      new[] { typeof(T), property.Type }, query.Expression, Expression.Quote(Expression.Lambda(property, parameter)));

    // The count runs on the unsorted, unpaged query, so TotalRecords covers every match.
    var totalRecords = await query.CountAsync();
    // Pages are 1-based. For example, page 2 of size 2 skips 2 rows, so with 3 rows it yields 1,
    // and TotalPages is Ceiling(3 / 2.0) = 2.
    var content = await query.Provider.CreateQuery<T>(orderBy).Skip((currentPage - 1) * pageSize).Take(pageSize).ToListAsync();
    return new Pagination<T>
    {
      CurrentPage = currentPage,
      PageSize = pageSize,
      NumberOfRecords = content.Count,
      TotalRecords = totalRecords,
      TotalPages = (int)Math.Ceiling(totalRecords / (double)pageSize),
      Content = content
    };
  }
}
