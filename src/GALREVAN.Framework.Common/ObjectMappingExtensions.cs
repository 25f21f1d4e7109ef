/*
 * Creates a new TDest and copies each readable source property into the writable destination
 * property of the same name. Destination properties with no match keep their defaults.
 */
namespace GALREVAN.Framework.Common;

public static class ObjectMappingExtensions
{
  public static TDest AutoMap<TSource, TDest>(this TSource source) where TDest : new()
  {
    var dest = new TDest();
    foreach (var destProperty in typeof(TDest).GetProperties().Where(x => x.CanWrite))
    {
      var sourceProperty = typeof(TSource).GetProperty(destProperty.Name);
      if (sourceProperty != null && sourceProperty.CanRead)
      {
        // The value is assigned as it is, so a reference-typed property ends up shared by source
        // and destination.
        destProperty.SetValue(dest, sourceProperty.GetValue(source));
      }
    }
    return dest;
  }
}
