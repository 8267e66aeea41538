// Stand-in for nopCommerce: the base controller of the admin area; written from the plugin's calls.
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers;

[Area(AreaNames.ADMIN)]
public abstract class BaseAdminController : Controller;
