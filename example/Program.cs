// The start: does the portal's part for the Zalo module, with Zalo's server stand-in under /zalo-stub.
using System.Net;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Business;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.PortalModules.UserAuth.Zalo.Controllers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Weikio.PluginFramework.Abstractions;
using Zalo.Stub;

var builder = WebApplication.CreateBuilder(args);
// Adds the Zalo module's assembly as an application part, so MVC finds its controllers, such as
// ZaloAuthenticationController, alongside this one.
builder.Services.AddControllersWithViews().AddApplicationPart(typeof(ZaloAuthenticationController).Assembly);
// CookieSignInManager calls SignInAsync with no scheme, so it relies on "Cookies" being the
// default scheme set here.
builder.Services.AddAuthentication("Cookies").AddCookie();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton(builder.Configuration.GetSection("Tenant").Get<TenantSettings>());
builder.Services.AddSingleton<IUserService, InMemoryUserService>();
builder.Services.AddSingleton<ISignInManager, CookieSignInManager>();
builder.Services.AddSingleton<IPortalSettingService, PortalSettingService>();
// BaseModuleComponent's constructor asks for an IPluginCatalog, and an empty one is enough for it
// to resolve.
builder.Services.AddSingleton<IPluginCatalog, EmptyPluginCatalog>();
var app = builder.Build();
// Runs ahead of the mapped endpoints, so User in every handler carries the sign-in cookie's
// identity.
app.UseAuthentication();
app.MapControllers();
// Zalo's endpoints are served by this same app under the prefix, which lets the tests run the
// whole login in process.
app.MapZaloServerStub("/zalo-stub");
app.Run();

public partial class Program
{
}

namespace Example
{
    public class PortalController : Controller
    {
        [HttpGet("/")]
        public IActionResult Home()
        {
            return Html(User.Identity.IsAuthenticated ? $"Xin chào {WebUtility.HtmlEncode(User.Identity.Name)}"
                : "<a href=\"/zalo-auth/login\">Đăng nhập bằng Zalo</a>");
        }

        [HttpGet("/notification")]
        public IActionResult Notification()
        {
            // Each query value is HTML-encoded, link URLs included, and a key that is absent
            // yields empty text.
            string Query(string key) => WebUtility.HtmlEncode(Request.Query[key]);
            return Html($"<h2>{Query("Title")}</h2><p>{Query("Content")}</p><a href=\"{Query("PrimaryLinkUrl")}\">{Query("PrimaryLinkText")}</a> "
                + $"<a href=\"{Query("SecondaryLinkUrl")}\">{Query("SecondaryLinkText")}</a>");
        }

        [HttpGet("/zalo-register")]
        public IActionResult ZaloRegister()
        {
            // BaseModuleComponent.Process deserializes the "{}" JSON into an empty
            // ModuleViewModel.
            return ViewComponent("ZaloUserRegister", new { moduleViewModel = "{}" });
        }

        private ContentResult Html(string body)
        {
            return Content(body, "text/html; charset=utf-8");
        }
    }
}
