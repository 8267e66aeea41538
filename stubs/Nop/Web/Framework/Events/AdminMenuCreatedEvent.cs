// Stand-in for nopCommerce: published after the admin menu is built so plugins can add nodes; written from the plugin's calls.
using Nop.Web.Framework.Menu;

namespace Nop.Web.Framework.Events;

public class AdminMenuCreatedEvent(AdminMenuItem rootMenuItem)
{
    public AdminMenuItem RootMenuItem { get; } = rootMenuItem;
}
