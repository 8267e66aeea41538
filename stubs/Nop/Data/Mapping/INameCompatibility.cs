// Stand-in for nopCommerce: table and column names that differ from the entity and property names; written from the plugin's calls.
namespace Nop.Data.Mapping;

public interface INameCompatibility
{
    /// <summary>Entity type → table name.</summary>
    Dictionary<Type, string> TableNames { get; }

    /// <summary>(entity type, property name) → column name.</summary>
    Dictionary<(Type, string), string> ColumnName { get; }
}
