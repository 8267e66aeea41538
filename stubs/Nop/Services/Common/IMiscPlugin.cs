// Stand-in for nopCommerce: a miscellaneous plugin; written for the plugin class.
using Nop.Services.Plugins;

namespace Nop.Services.Common;

public interface IMiscPlugin : IPlugin
{
}
