/*
 * Kind of action an event records, stored by name in the event's fields.
 */
namespace GALREVAN.Framework.Logging.Models.Enums;

public enum ActionEvent
{
  Create,
  Read,
  Update,
  Delete
}
