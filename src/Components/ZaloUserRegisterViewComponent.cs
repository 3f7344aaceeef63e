/*
 * Renders the Zalo registration form that the authentication callback sends new users to. It maps
 * the module view model to a UserRegisterViewModel and fills the display name, Zalo user id and
 * avatar from the query string the callback built. It also shows any error message the Register
 * action appended after a failed attempt. The return URL it sets points back to this same page
 * with the same query, so Register can send the user back here with the form's Zalo values intact.
 */
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.PortalMng.Business.Models;
using System;
using System.Linq;
using GALREVAN.Framework.MvcModules.ViewModels;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.Models;
using GALREVAN.Identity.Models.UserModels.UserInfo;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using GALREVAN.PortalModules.Base.Helper;
using GALREVAN.PortalMVC.ViewComponents;
using System.Net.Http;
using System.Web;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using GALREVAN.PortalModules.UserAuth.Zalo.Models;
using Weikio.PluginFramework.Abstractions;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Primitives;

namespace GALREVAN.PortalModules.UserAuth.Zalo.Components
{
    public class ZaloUserRegisterViewComponent : BaseModuleComponent
    {
        public ZaloUserRegisterViewComponent(IServiceProvider serviceProvider, IPluginCatalog pluginCatalog,
            IPortalSettingService portalSettingService, TenantSettings tenantSetting)
            : base(serviceProvider, pluginCatalog, portalSettingService, tenantSetting)
        {
        }

        public override async Task<IViewComponentResult> InvokeAsync(string moduleViewModel)
        {
            StringValues errorMessage = HttpContext.Request.Query["error"];
            var viewModel = await Process(moduleViewModel);
            var portalSetting = await GetPortalSetting() as WebPortalSetting;
            var temp = viewModel.AutoMap<ModuleViewModel, UserRegisterViewModel>();
            temp.ErrorMessage = errorMessage;
            // Example: with ZaloRegisterUrl /zalo-register and query name=A&userId=7&error=x,
            // ReturnUrl becomes /zalo-register?name=A&userId=7. Dropping the old error key means
            // each failed submission carries only its newest error.
            temp.ReturnUrl = $"{portalSetting.ZaloRegisterUrl}{QueryString.Create(Request.Query.Where(q => q.Key != "error"))}";
            temp.UserProfile2 = new UserProfile2();
            temp.UserProfile = new UserProfile();
            temp.UserDetail = new UserDetail() { Gender = 1 };
            temp.TypeObj = UserTypeEnum.Customer; 

            temp.Name = HttpContext.Request.Query["name"];
            // ProviderKey here only fills the form; Register replaces it with the Zalo id kept in
            // TempData.
            temp.ProviderKey = HttpContext.Request.Query["userId"];
            temp.AvatarUrl = HttpContext.Request.Query["avatar"];
            temp.PortalSetting = portalSetting;
            var viewPath = GetViewPath(viewModel, "ZaloUserRegister", "ZaloUserRegister.cshtml");
            return View(viewPath, temp);
        }
    }


}
