// Stand-in for nopCommerce: resolves table and column names; used by Create.TableFor and the repository mapping alike.
using System.Collections.Concurrent;
using System.Reflection;

namespace Nop.Data.Mapping;

/// <summary>
/// Names come from the INameCompatibility classes of the entity's own assembly (found and created once per
/// assembly); without an entry the table is named after the entity type and the column after the property.
/// </summary>
public static class NameCompatibilityManager
{
    private static readonly ConcurrentDictionary<Assembly, INameCompatibility[]> Compatibilities = new();

    public static string GetTableName(Type type)
        => For(type).Select(item => item.TableNames.GetValueOrDefault(type)).FirstOrDefault(name => name != null) ?? type.Name;

    public static string GetColumnName(Type type, string propertyName)
        => For(type).Select(item => item.ColumnName.GetValueOrDefault((type, propertyName))).FirstOrDefault(name => name != null) ?? propertyName;

    private static INameCompatibility[] For(Type type) => Compatibilities.GetOrAdd(type.Assembly, assembly =>
        EntityMapping.GetLoadableTypes(assembly)
            .Where(item => typeof(INameCompatibility).IsAssignableFrom(item) && item.IsClass && !item.IsAbstract)
            .Select(item => (INameCompatibility)Activator.CreateInstance(item))
            .ToArray());
}
