/*
 * Declares the storage contract behind the SQL Server log service: paged querying, lookup by id,
 * saving, and single or batch deletion scoped by an application id, all over LogDocument entities.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Logging.Models;
using GALREVAN.Framework.Logging.Providers.SqlServer.Entities;

namespace GALREVAN.Framework.Logging.Providers.SqlServer
{
    public interface ISqlServerLogRepository
    {
        Task<Pagination<LogDocument>> GetAllAsync(LogQueryModel queryModel);
        Task<LogDocument> FindAsync(string id);
        Task<LogDocument> SaveAsync(LogDocument loggingSqlServer);
        Task<LogDocument> DeleteAsync(Guid applicationId, string id);
        Task<IEnumerable<LogDocument>> DeleteManyAsync(Guid applicationId, IEnumerable<string> ids);
    }
}
