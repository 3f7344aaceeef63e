// Stand-in for the portal's framework: the settings, base classes and helpers that the Zalo module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Flurl.Http;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules.ViewModels;
using GALREVAN.PortalMng.Business.Models;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Weikio.PluginFramework.Abstractions;

namespace GALREVAN.Framework.Common
{
    public class TenantSettings
    {
        public Guid ApplicationId { get; set; }
    }

    public static class AutoMapExtensions
    {
        public static TDest AutoMap<TSource, TDest>(this TSource source) where TDest : new()
        {
            var dest = new TDest();
            foreach (var target in typeof(TDest).GetProperties().Where(p => p.CanWrite))
            {
                var property = typeof(TSource).GetProperty(target.Name);
                if (property != null && target.PropertyType.IsAssignableFrom(property.PropertyType))
                {
                    target.SetValue(dest, property.GetValue(source));
                }
            }
            return dest;
        }
    }
}

namespace GALREVAN.Framework.MvcModules.ViewModels
{
    public class ModuleViewModel
    {
    }
}

namespace GALREVAN.PortalMng.Business.Models
{
    public class WebPortalSetting
    {
        public string HomePageUrl { get; set; }
        public string NotificationPageUrl { get; set; }
        public string ZaloRegisterUrl { get; set; }
    }

    public interface IPortalSettingService
    {
        Task<WebPortalSetting> GetPortalSetting(Guid applicationId);
    }

    public class PortalSettingService : IPortalSettingService
    {
        private readonly IConfiguration _configuration;

        public PortalSettingService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public Task<WebPortalSetting> GetPortalSetting(Guid applicationId)
        {
            return Task.FromResult(_configuration.GetSection("PortalSetting").Get<WebPortalSetting>());
        }
    }
}

namespace GALREVAN.PortalMVC.Controller
{
    public abstract class BaseMvcController : Microsoft.AspNetCore.Mvc.Controller
    {
        private readonly TenantSettings _tenantSettings;

        protected BaseMvcController(TenantSettings tenantSettings)
        {
            _tenantSettings = tenantSettings;
        }

        protected Guid GetApplicationId()
        {
            return _tenantSettings.ApplicationId;
        }
    }
}

namespace GALREVAN.PortalMVC.ViewComponents
{
    public abstract class BaseModuleComponent : ViewComponent
    {
        private readonly IPortalSettingService _portalSettingService;
        private readonly TenantSettings _tenantSettings;

        protected BaseModuleComponent(IServiceProvider serviceProvider, IPluginCatalog pluginCatalog,
            IPortalSettingService portalSettingService, TenantSettings tenantSettings)
        {
            _portalSettingService = portalSettingService;
            _tenantSettings = tenantSettings;
        }

        public abstract Task<IViewComponentResult> InvokeAsync(string moduleViewModel);

        protected Task<ModuleViewModel> Process(string moduleViewModel)
        {
            return Task.FromResult(JsonConvert.DeserializeObject<ModuleViewModel>(moduleViewModel));
        }

        protected Task<WebPortalSetting> GetPortalSetting()
        {
            return _portalSettingService.GetPortalSetting(_tenantSettings.ApplicationId);
        }

        protected string GetViewPath(ModuleViewModel viewModel, string folder, string file)
        {
            return $"~/Views/{folder}/{file}";
        }
    }
}

namespace Weikio.PluginFramework.Abstractions
{
    /// <summary>
    /// This stub's interface is empty, whereas the plugin framework's catalog interface declares
    /// members to initialize the catalog and to list and get its plugins.
    /// </summary>
    public interface IPluginCatalog
    {
    }

    public class EmptyPluginCatalog : IPluginCatalog
    {
    }
}

namespace GALREVAN.PortalApisIntegrations.Common
{
    public static class FlurlRetry
    {
        public static async Task<T> ExecuteAsync<T>(Func<Task<T>> action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await action();
                }
                catch (FlurlHttpException ex) when (attempt < 3 && (ex.StatusCode == null || ex.StatusCode >= 500))
                {
                    await Task.Delay(200 * attempt);
                }
            }
        }
    }
}

namespace GALREVAN.PortalModules.Base.Helper
{
    public static class PortalHelper
    {
        public static bool IsValidEmail(string email)
        {
            return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }
    }

    public static class NotificationHelpers
    {
        public static string BuildNotificationUrl(string pageUrl, UiNotificationViewModel viewModel)
        {
            return QueryHelpers.AddQueryString(pageUrl, typeof(UiNotificationViewModel).GetProperties()
                .Select(p => new KeyValuePair<string, string>(p.Name, (string)p.GetValue(viewModel)))
                .Where(p => !string.IsNullOrEmpty(p.Value)));
        }
    }
}

namespace GALREVAN.PortalModules.UserAuth.Models.UserAuthentication
{
    public class UiNotificationViewModel
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string PrimaryLinkUrl { get; set; }
        public string PrimaryLinkText { get; set; }
        public string SecondaryLinkUrl { get; set; }
        public string SecondaryLinkText { get; set; }
    }
}
