// Stand-in for nopCommerce: marks a model property whose bound value must not be trimmed; written from the plugin's calls.
namespace Nop.Web.Framework.Mvc;

/// <summary>
/// The stand-in binder never trims, so this is a marker only.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NoTrimAttribute : Attribute;
