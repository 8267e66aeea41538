/*
 * Maps each plugin entity type to its database table name, built from the shared plugin prefix
 * plus a fixed suffix, and supplies no column renames.
 */
using MelveVo.Plugin.Marketplace.Skroutz.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Marketplace.Skroutz.Data;
public class BaseNameCompatibility : INameCompatibility
{
  /// <summary>
  /// The property is expression-bodied, so every read builds a new dictionary.
  /// </summary>
  public Dictionary<Type, string> TableNames => new()
  {
    { typeof(SkroutzAccount), $"{SkroutzConstants.PluginTableNamePrefix}Account" },
    { typeof(SkroutzProduct), $"{SkroutzConstants.PluginTableNamePrefix}Product" },
    { typeof(SkroutzOrder), $"{SkroutzConstants.PluginTableNamePrefix}Order" },
    { typeof(SkroutzOrderItem), $"{SkroutzConstants.PluginTableNamePrefix}OrderItem" },
    { typeof(SkroutzWebhookEvent), $"{SkroutzConstants.PluginTableNamePrefix}WebhookEvent" },
    { typeof(SkroutzLog), $"{SkroutzConstants.PluginTableNamePrefix}Log" }
  };

  /// <summary>
  /// Empty, so columns keep their property names.
  /// </summary>
  public Dictionary<(Type, string), string> ColumnName => new();
}
