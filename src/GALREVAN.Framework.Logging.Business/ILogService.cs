/*
 * Query and maintenance operations over stored log documents, each given the acting user. They
 * cover paged filtering and listing, lookup by id, saving, and single or bulk deletion scoped to
 * an application id.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Logging.Models;

namespace GALREVAN.Framework.Logging.Business;

public interface ILogService
{
  Task<Pagination<LogEventDocument>> FilterAsync(LogQueryModel model, RequestUser actor);
  Task<Pagination<LogEventDocument>> GetAllAsync(LogQueryModel model, RequestUser actor);
  Task<LogEventDocument> FindAsync(string id, RequestUser actor);
  Task<LogEventDocument> SaveAsync(LogEventDocument doc, RequestUser actor);
  Task<LogEventDocument> DeleteAsync(Guid applicationId, string id, RequestUser actor);
  Task<IEnumerable<LogEventDocument>> DeleteManyAsync(Guid applicationId, IEnumerable<string> ids, RequestUser actor);
}
