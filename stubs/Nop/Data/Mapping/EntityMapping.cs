// Stand-in for nopCommerce: which entity properties are table columns; shared by Create.TableFor and the repository mapping.
using System.Reflection;
using Nop.Core;

namespace Nop.Data.Mapping;

public static class EntityMapping
{
    private static readonly HashSet<Type> ColumnTypes =
    [
        typeof(string), typeof(bool), typeof(byte), typeof(short), typeof(int), typeof(long), typeof(decimal),
        typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(byte[])
    ];

    /// <summary>
    /// The properties stored as columns: public, read-write, of a plain value type or string (nullable too).
    /// Enum-typed properties are not columns: they wrap a stored int "*Id" property.
    /// </summary>
    public static IEnumerable<PropertyInfo> GetColumnProperties(Type entityType)
        => entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(IsColumn)
            .OrderBy(property => property.Name == nameof(BaseEntity.Id) ? 0 : 1);

    public static bool IsColumn(PropertyInfo property)
        => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0
           && ColumnTypes.Contains(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);

    /// <summary>The types of the assembly that could be loaded.</summary>
    public static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.Where(type => type != null);
        }
    }
}
