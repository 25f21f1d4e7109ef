/*
 * Translates log events between the framework's LogEventDocument model and the SQL Server
 * LogDocument entity, and hands all storage to the injected repository. Each public data method
 * converts its input, awaits one repository call and converts the result back, so callers never
 * handle the entity type. TrackEventAsync builds an Information-level event from its arguments
 * plus request, thread and process details, then stores it through SaveAsync. Fields travel as a
 * dictionary on the event side and as a list of key/value FieldObj rows on the entity side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Logging.Business;
using GALREVAN.Framework.Logging.Models;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.Framework.Logging.Providers.SqlServer.Entities;

namespace GALREVAN.Framework.Logging.Providers.SqlServer
{
    /// <summary>
    /// Inherits from NullLoggingService and overrides its TrackEventAsync so that tracked events
    /// are written to the repository.
    /// </summary>
    public class SqlServerLogService : NullLoggingService, ILogService, ILoggingService
    {
        private readonly ISqlServerLogRepository _sqlServerLogRepository;
        private readonly IHttpContextAccessor _httpContextAccessor;
        public SqlServerLogService(ISqlServerLogRepository sqlServerLogRepository, IHttpContextAccessor httpContextAccessor)
        {
            _sqlServerLogRepository = sqlServerLogRepository;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Does no filtering of its own: it returns exactly what GetAllAsync returns for the same
        /// model and actor.
        /// </summary>
        public async Task<Pagination<LogEventDocument>> FilterAsync(LogQueryModel model, RequestUser actor)
        {
            return await GetAllAsync(model, actor);
        }

        public async Task<Pagination<LogEventDocument>> GetAllAsync(LogQueryModel model, RequestUser actor)
        {
            // Defaults are written into the caller's model, so the repository always gets paging
            // values; a model with neither set is queried as page 1 with 20 records, and the
            // caller's model keeps those values after the call.
            model.PageSize ??= 20;
            model.CurrentPage ??= 1;

            var loggingReports = await _sqlServerLogRepository.GetAllAsync(model);
            // Paging metadata is copied unchanged; Content is a deferred Select, so each entity is
            // converted only when the caller enumerates it, and again on each enumeration.
            return new Pagination<LogEventDocument>
            {
                CurrentPage = loggingReports.CurrentPage,
                PageSize = loggingReports.PageSize,
                NumberOfRecords = loggingReports.NumberOfRecords,
                TotalRecords = loggingReports.TotalRecords,
                TotalPages = loggingReports.TotalPages,
                Content = loggingReports.Content.Select(x => ConvertToResponseModel(x))
            };
        }

        public async Task<LogEventDocument> FindAsync(string id, RequestUser actor)
        {
            var loggingSqlServer = await _sqlServerLogRepository.FindAsync(id);
            // A null entity from the repository gives a null result, because
            // ConvertToResponseModel passes null through.
            return ConvertToResponseModel(loggingSqlServer);
        }

        public async Task<LogEventDocument> SaveAsync(LogEventDocument doc, RequestUser actor)
        {
            // ConvertToEntity casts Fields to Dictionary<string, object>, so the document's Fields
            // must be that concrete type or the cast throws.
            var logDocument = ConvertToEntity(doc);
            // The entity returned by the repository, not the one sent in, is converted back, so
            // the result shows what the repository returned.
            var entity = await _sqlServerLogRepository.SaveAsync(logDocument);
            return ConvertToResponseModel(entity);
        }

        public async Task<LogEventDocument> DeleteAsync(Guid applicationId, string id, RequestUser actor)
        {
            // The deleted entity is converted and returned; null stays null.
            var loggingEntity = await _sqlServerLogRepository.DeleteAsync(applicationId, id);
            return ConvertToResponseModel(loggingEntity);
        }

        public async Task<IEnumerable<LogEventDocument>> DeleteManyAsync(Guid applicationId, IEnumerable<string> ids,
            RequestUser actor)
        {
            var loggingEntities = await _sqlServerLogRepository.DeleteManyAsync(applicationId, ids);
            // Uses the collection overload, which converts eagerly into a list instead of a
            // deferred sequence.
            return ConvertToResponseModel(loggingEntities);
        }

        public override async Task TrackEventAsync(
            Guid applicationId,
            RequestUser actor,
            string moduleName,
            ActionEvent? action,
            string objectType,
            string objectId,
            string ipAddress,
            string userAgent,
            string userDevice,
            string message,
            DateTime creationDate,
            string newEntity,
            string oldEntity)
        {
            // Disposed when the method ends; the handle is needed only to read the private memory
            // size for MemoryUsage.
            using var process = Process.GetCurrentProcess();
            // Every HTTP-derived value uses null-conditional access with an empty-string fallback,
            // so an event built with no HttpContext still gets every key, holding empty strings;
            // applicationId, ThreadId and MemoryUsage keep their non-string types.
            var logEventDocument = new LogEventDocument
            {
                Message = message,
                MessageTemplate = message,
                Level = Serilog.Events.LogEventLevel.Information,
                Timestamp = creationDate,
                Fields = new Dictionary<string, object>
                {
                    {"action",  action?.ToString() ?? string.Empty},
                    {"username",  actor?.UserName ?? string.Empty},
                    {"userId",  actor?.UserId.ToString() ?? string.Empty},
                    {"applicationId",  applicationId},
                    {"ActionId", _httpContextAccessor?.HttpContext?.Items["ActionId"]?.ToString() ?? string.Empty},
                    {"ActionName", _httpContextAccessor?.HttpContext?.Items["ActionName"]?.ToString() ?? string.Empty},
                    {"RequestId", _httpContextAccessor?.HttpContext?.TraceIdentifier ?? string.Empty},
                    { "RequestPath", _httpContextAccessor?.HttpContext?.Request?.Path.ToString() ?? string.Empty },
                    {"ConnectionId", _httpContextAccessor?.HttpContext?.Connection?.Id ?? string.Empty},
                    {"ThreadId", Thread.CurrentThread.ManagedThreadId},
                    {"ThreadName", Thread.CurrentThread.Name ?? string.Empty},
                    {"MemoryUsage", process.PrivateMemorySize64},
                    {"MachineName", Environment.MachineName ?? string.Empty},
                    { "host", _httpContextAccessor?.HttpContext?.Request?.Host.Host ?? string.Empty },
                    { "method", _httpContextAccessor?.HttpContext?.Request?.Method ?? string.Empty },
                    { "path", _httpContextAccessor?.HttpContext?.Request?.Path.ToString() ?? string.Empty },
                    { "queryString", _httpContextAccessor?.HttpContext?.Request?.QueryString.ToString() ?? string.Empty },
                    { "clientId", _httpContextAccessor?.HttpContext?.Request?.Headers["ClientId"].ToString() ?? string.Empty },
                    { "HttpResponseStatusCode", _httpContextAccessor?.HttpContext?.Response?.StatusCode.ToString() ?? string.Empty },
                    { "newEntity", newEntity ?? string.Empty },
                    { "oldEntity", oldEntity ?? string.Empty }
                }
            };
            // Optional descriptors are added only when non-empty, so a missing key means no value
            // was given; Add cannot collide because none of these keys appear in the initializer
            // above.
            if (!string.IsNullOrEmpty(moduleName))
                logEventDocument.Fields.Add("module", moduleName);
            if (!string.IsNullOrEmpty(objectType))
                logEventDocument.Fields.Add("objectType", objectType);
            if (!string.IsNullOrEmpty(objectId))
                logEventDocument.Fields.Add("objectId", objectId);
            if (!string.IsNullOrEmpty(ipAddress))
                logEventDocument.Fields.Add("ipAddress", ipAddress);
            if (!string.IsNullOrEmpty(userAgent))
                logEventDocument.Fields.Add("userAgent", userAgent);
            if (!string.IsNullOrEmpty(userDevice))
                logEventDocument.Fields.Add("userDevice", userDevice);

            // Going through SaveAsync gives the event the same conversion and repository path as
            // any other saved document; the returned copy is discarded.
            await SaveAsync(logEventDocument, actor);
        }

        /// <summary>
        /// Maps an event to its storage entity, returning null for null input.
        /// </summary>
        private static LogDocument ConvertToEntity(LogEventDocument logEventDocument)
        {
            if (logEventDocument == null)
            {
                return null;
            }

            // Each dictionary entry becomes one FieldObj row, key in StringField and value in
            // ObjectField, for example ("module", "Orders") becomes StringField "module" with
            // ObjectField "Orders".
            var fieldObjs = ((Dictionary<string, object>)logEventDocument.Fields).Select(x => new FieldObj
            {
                StringField = x.Key,
                ObjectField = x.Value
            }).ToList();

            // Timestamp.DateTime stores the clock value without its offset, and Level is stored as
            // the enum's name, for example "Information".
            return new LogDocument
            {
                Id = logEventDocument.Id,
                Timestamp = logEventDocument.Timestamp.DateTime,
                Level = string.IsNullOrEmpty(logEventDocument.Level.ToString()) ? Serilog.Events.LogEventLevel.Information.ToString() : logEventDocument.Level.ToString(),
                Message = logEventDocument.Message,
                MessageTemplate = logEventDocument.MessageTemplate,
                FieldObjs = fieldObjs
            };
        }

        private static LogEventDocument ConvertToResponseModel(LogDocument sqlServerLogging)
        {
            if (sqlServerLogging == null) return null;

            // If the stored string does not parse, TryParse leaves the default value Verbose (0),
            // so an unrecognized level reads back as Verbose.
            Enum.TryParse(sqlServerLogging.Level, out Serilog.Events.LogEventLevel logEventEnum);
            // FieldObjs must be non-null, and ToDictionary throws if two rows share the same
            // StringField.
            return new LogEventDocument
            {
                Id = sqlServerLogging.Id,
                Timestamp = sqlServerLogging.Timestamp,
                Level = logEventEnum,
                Message = sqlServerLogging.Message,
                MessageTemplate = sqlServerLogging.MessageTemplate,
                Fields = sqlServerLogging.FieldObjs.ToDictionary(fieldObj => fieldObj.StringField, fieldObj => fieldObj.ObjectField)
            };
        }

        /// <summary>
        /// Applies the same mapping as the single-entity overload to each element and collects the
        /// results into a list at once; each element must be non-null.
        /// </summary>
        private static IEnumerable<LogEventDocument> ConvertToResponseModel(
            IEnumerable<LogDocument> sqlServerLoggings)
        {
            if (sqlServerLoggings == null) return null;

            var logEventDocuments = new List<LogEventDocument>();
            foreach (var log in sqlServerLoggings)
            {
                Enum.TryParse(log.Level, out Serilog.Events.LogEventLevel logEventEnum);
                var loggingDocument = new LogEventDocument
                {
                    Id = log.Id,
                    Timestamp = log.Timestamp,
                    Level = logEventEnum,
                    Message = log.Message,
                    MessageTemplate = log.MessageTemplate,
                    Fields = log.FieldObjs.ToDictionary(fieldObj => fieldObj.StringField, fieldObj => fieldObj.ObjectField)
                };

                logEventDocuments.Add(loggingDocument);
            }

            return logEventDocuments;
        }
    }
}
