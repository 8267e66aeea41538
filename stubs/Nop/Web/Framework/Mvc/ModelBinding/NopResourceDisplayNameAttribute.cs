// Stand-in for nopCommerce: a display name given as a locale resource key (the key is shown as is); written from the plugin's calls.
using System.ComponentModel;

namespace Nop.Web.Framework.Mvc.ModelBinding;

public sealed class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey);
