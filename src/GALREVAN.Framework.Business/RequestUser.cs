/*
 * Identity of the user on whose behalf a logging or query call runs.
 */
namespace GALREVAN.Framework.Business;

public class RequestUser
{
  public Guid UserId { get; set; }
  public string UserName { get; set; }
}
