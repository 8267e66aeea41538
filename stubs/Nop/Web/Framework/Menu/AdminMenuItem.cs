// Stand-in for nopCommerce: a node of the admin menu; written from the plugin's calls.
namespace Nop.Web.Framework.Menu;

public class AdminMenuItem
{
    public string SystemName { get; set; }

    public string Title { get; set; }

    public string Url { get; set; }

    public string IconClass { get; set; }

    public bool Visible { get; set; }

    /// <summary>Permissions of which the current user needs one to see the node (none: everyone).</summary>
    public IList<string> PermissionNames { get; set; } = new List<string>();

    public IList<AdminMenuItem> ChildNodes { get; set; } = new List<AdminMenuItem>();

    /// <summary>
    /// Inserts the item after the node with the given system name, searching this node's subtree.
    /// </summary>
    /// <returns>false when no such node exists</returns>
    public bool InsertAfter(string systemName, AdminMenuItem menuItem)
    {
        var index = ChildNodes.Select(node => node.SystemName).ToList().IndexOf(systemName);
        if (index < 0)
            return ChildNodes.Any(node => node.InsertAfter(systemName, menuItem));

        ChildNodes.Insert(index + 1, menuItem);
        return true;
    }
}
