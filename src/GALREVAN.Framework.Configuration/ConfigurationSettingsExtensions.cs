using Microsoft.Extensions.Configuration;

namespace GALREVAN.Framework.Configuration;

public static class ConfigurationSettingsExtensions
{
  // The default setting is bound from the configuration's own top-level keys.
  public static T GetDefaultSetting<T>(this IConfiguration configuration)
  {
    return configuration.Get<T>();
  }
}
