// Stand-in for nopCommerce: a plugin that renders widgets; written for the plugin class.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

public interface IWidgetPlugin : IPlugin
{
    bool HideInWidgetList { get; }

    Task<IList<string>> GetWidgetZonesAsync();

    /// <summary>The view component type that renders the widget zone.</summary>
    Type GetWidgetViewComponent(string widgetZone);
}
