/*
 * ILoggingService that stores nothing and returns an already completed task. The method is
 * virtual, so a subclass can override it.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging.Models.Enums;

namespace GALREVAN.Framework.Logging.Business;

public class NullLoggingService : ILoggingService
{
  public virtual Task TrackEventAsync(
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
    return Task.CompletedTask;
  }
}
