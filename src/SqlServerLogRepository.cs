/*
 * Reads and writes LogDocument rows through LoggingDbContext. Queries are filtered, sorted and
 * paged. Saves insert documents that have no Id and replace stored ones that do. Deletes and
 * several filters match by substring on the serialized Fields text against one fixed JSON fragment
 * shape, {"StringField":"<key>","ObjectField":"<value>"}.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Framework.Logging.Models;
using GALREVAN.Framework.Logging.Providers.SqlServer.DB;
using GALREVAN.Framework.Logging.Providers.SqlServer.Entities;

namespace GALREVAN.Framework.Logging.Providers.SqlServer;

public class SqlServerLogRepository : ISqlServerLogRepository
{
  private readonly LoggingDbContext _dbContext;
  public SqlServerLogRepository(LoggingDbContext dbContext)
  {
    _dbContext = dbContext;
  }

  public async Task<Pagination<LogDocument>> GetAllAsync(LogQueryModel queryModel)
  {
    // When unset, the defaults give page 1 of 20 rows, and they are written back onto the caller's
    // query model.
    queryModel.PageSize ??= 20;
    queryModel.CurrentPage ??= 1;

    var query = BuildLoggingSqlServerQuery(queryModel);

    var sortBy = !string.IsNullOrWhiteSpace(queryModel.Sort) ? queryModel.Sort : "-Timestamp";
    return await query.GetPagedAsync(queryModel.CurrentPage.Value, queryModel.PageSize.Value, sortBy);
  }

  public async Task<LogDocument> FindAsync(string id)
  {
    return await _dbContext.LogDocuments.FirstOrDefaultAsync(x => x.Id == id);
  }

  public async Task<LogDocument> SaveAsync(LogDocument sqlServerLogging)
  {
    // Sends the document through the batch overload, so it follows the same insert and replace
    // rules and throws the same way when nothing is saved.
    return (await SaveAsync(new List<LogDocument> { sqlServerLogging })).FirstOrDefault();
  }

  public async Task<IEnumerable<LogDocument>> SaveAsync(IEnumerable<LogDocument> sqlServerLoggings)
  {
    var update = new List<LogDocument>();

    foreach (LogDocument sqlServerLogging in sqlServerLoggings)
    {
      LogDocument insertOrUpdate = null;
      // A missing Id marks a new row, which gets a fresh GUID string before it is added.
      if (string.IsNullOrEmpty(sqlServerLogging.Id))
      {
        sqlServerLogging.Id = Guid.NewGuid().ToString();
        _dbContext.LogDocuments.Add(sqlServerLogging);
        update.Add(sqlServerLogging);
      }
      else
      {
        // A document whose Id matches no stored row is skipped and left out of the returned list.
        insertOrUpdate = await FindAsync(sqlServerLogging.Id);
        if (insertOrUpdate != null)
        {
          // The copy that FindAsync tracked is detached before a mapped copy is attached with
          // Update, because EF Core refuses to track two instances with the same key.
          _dbContext.Entry(insertOrUpdate).State = EntityState.Detached;
          insertOrUpdate = sqlServerLogging.AutoMap<LogDocument, LogDocument>();
          _dbContext.LogDocuments.Update(insertOrUpdate);
          update.Add(insertOrUpdate);
        }
      }
    }

    // All changes commit in one call. Zero affected rows throws, for example when every Id in the
    // batch misses.
    int effectedRows = await _dbContext.SaveChangesAsync();
    if (effectedRows <= 0)
    {
      throw new Exception("SqlServerLogging updated failed.");
    }

    return update;
  }

  public async Task<LogDocument> DeleteAsync(Guid applicationId, string id)
  {
    return (await DeleteManyAsync(applicationId, new[] { id })).FirstOrDefault();
  }

  public async Task<IEnumerable<LogDocument>> DeleteManyAsync(Guid applicationId, IEnumerable<string> ids)
  {
    var deletes = new List<LogDocument>();

    try
    {
      // Only ids whose Fields text holds the exact applicationId fragment are removed, so the
      // result can be shorter than ids.
      deletes = await _dbContext.LogDocuments.Where(x => ids.Contains(x.Id) && x.Fields.Contains($"{{\"StringField\":\"applicationId\",\"ObjectField\":\"{applicationId}\"}}")).ToListAsync();
      _dbContext.LogDocuments.RemoveRange(deletes);
      await _dbContext.SaveChangesAsync();
    }
    catch (Exception ex)
    {
      throw ex;
    }

    return deletes;
  }

  #region private method

  private IQueryable<LogDocument> BuildLoggingSqlServerQuery(LogQueryModel queryModel)
  {
    // Results are read only, so tracking is off. Each filter below narrows the query with AND.
    var result = _dbContext.LogDocuments.AsNoTracking();

    if (queryModel.ListTextSearch != null && queryModel.ListTextSearch.Any())
    {
      // Search terms are ORed, so a row matches when its MessageTemplate contains any one term.
      var predicate = LinqKit.PredicateBuilder.New<LogDocument>();

      foreach (var textSearch in queryModel.ListTextSearch)
      {
        predicate = predicate.Or(q => q.MessageTemplate.Contains(textSearch));
      }
      result = result.Where(predicate);
    }

    if (!string.IsNullOrEmpty(queryModel.FullTextSearch))
    {
      result = result.Where(x => x.MessageTemplate.ToLower().Contains(queryModel.FullTextSearch.ToLower()));
    }

    if (!string.IsNullOrEmpty(queryModel.Action))
    {
      result = result.Where(x => x.Fields.Contains($"{{\"StringField\":\"action\",\"ObjectField\":\"{queryModel.Action}\"}}"));
    }

    if (!string.IsNullOrEmpty(queryModel.UserId))
    {
      result = result.Where(x => x.Fields.Contains($"{{\"StringField\":\"userId\",\"ObjectField\":\"{queryModel.UserId}\"}}"));
    }

    if (!string.IsNullOrEmpty(queryModel.UserDevice))
    {
      result = result.Where(x => x.Fields.Contains($"{{\"StringField\":\"userDevice\",\"ObjectField\":\"{queryModel.UserDevice}\"}}"));
    }

    if (!string.IsNullOrEmpty(queryModel.Module))
    {
      result = result.Where(x => x.Fields.Contains($"{{\"StringField\":\"module\",\"ObjectField\":\"{queryModel.Module}\"}}"));
    }

    if (!string.IsNullOrEmpty(queryModel.ObjectType))
    {
      result = result.Where(x => x.Fields.Contains($"{{\"StringField\":\"objectType\",\"ObjectField\":\"{queryModel.ObjectType}\"}}"));
    }

    // The date range is always applied and compares calendar dates only, so both ends are
    // inclusive. With a DateTo of March 5, an entry at 23:59 that day is kept.
    result = result.Where(x => x.Timestamp.Date >= queryModel.DateFrom.Date && x.Timestamp.Date <= queryModel.DateTo.Date);

    return result;
  }
  #endregion private method
}
