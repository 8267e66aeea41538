// Stand-in for nopCommerce: the base view component; written from the plugin's calls.
using Microsoft.AspNetCore.Mvc;

namespace Nop.Web.Framework.Components;

public abstract class NopViewComponent : ViewComponent;
