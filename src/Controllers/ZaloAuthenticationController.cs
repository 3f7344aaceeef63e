/*
 * Handles Zalo sign-in for the portal in steps that must run in order in one browser. The login
 * action creates a PKCE verifier, keeps it in a cookie and redirects to Zalo's permission page
 * with the matching challenge. The callback trades the returned code plus that cookie for an
 * access token and reads the Zalo profile. It then either signs in the account linked to that Zalo
 * id, or stores the id in TempData and sends the visitor to the registration page. Register
 * validates the posted form, creates a customer account linked to the stored id, and redirects to
 * a notification page or back to the form with an error.
 */
using System;
using Flurl;
using Flurl.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.MvcModules;
using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.PortalMVC.Controller;
using GALREVAN.PortalModules.UserAuth.Models.UserAuthentication;
using GALREVAN.PortalModules.Base.Helper;
using System.Net.Http;
using System.Security.Claims;
using GALREVAN.Identity.Models.AuthUserRegister;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using GALREVAN.PortalModules.UserAuth.Zalo.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.PortalApisIntegrations.Common;
using System.Web;
using Microsoft.AspNetCore.Authorization;
using GALREVAN.PortalMng.Business.Models;


namespace GALREVAN.PortalModules.UserAuth.Zalo.Controllers
{
    [Route("zalo-auth")]
    [AllowAnonymous]
    public class ZaloAuthenticationController : BaseMvcController
    {
        private readonly ILogger<ZaloAuthenticationController> _logger;
        private readonly IPortalSettingService _portalSettingService;
        private readonly ISignInManager _signInManager;
        private readonly IUserService _userService;
        /// <summary>
        /// All Zalo settings this controller reads sit under the Authentication:ZaloAuth
        /// configuration section: AppId, PermissionUrl, AccessTokenUrl, ProfileUrl and SecretKey.
        /// </summary>
        private readonly IConfiguration _configuration;

        public ZaloAuthenticationController(ISignInManager signInManager, IUserService userService,                  IPortalSettingService portalSettingService, TenantSettings tenantSetting,
            IConfiguration configuration, 
            ILogger<ZaloAuthenticationController> logger) : base(tenantSetting)
        {
            _portalSettingService = portalSettingService;
            _signInManager = signInManager;
            _userService = userService;
            _configuration = configuration;
            _logger = logger;
        }

        [HttpGet]
        [Route("login")]
        public IActionResult LoginWithZalo(string returnUrl = "/")
        {
            string zaloAppId = _configuration["Authentication:ZaloAuth:AppId"];
            if (string.IsNullOrEmpty(zaloAppId))
            {
                return null;
            }
            string zaloLoginPermissionUrl = _configuration["Authentication:ZaloAuth:PermissionUrl"];
            // Built from the current request's scheme and host, so Zalo returns to this same host
            // at the callback route declared below.
            string redirectUri =
                 $"{HttpContext.Request.Scheme}://{HttpContext.Request.Host}/zalo-auth/callback";
            string state = "GalrevanVip";

            var codeVerifier = ZaloHelper.GenerateCodeVerifier(); // Generate code_verifier
            var codeChallenge = ZaloHelper.GenerateCodeChallenge(codeVerifier); // Generate code_challenge from code_verifier

            // Lưu giá trị codeVerifier vào Cookie
            Response.Cookies.Append("CodeVerifier", codeVerifier, new CookieOptions
            {
                Expires = DateTime.Now.AddDays(1)
            });

            _logger.LogInformation($"ZaloLogin call with param: app_id={zaloAppId}, redirect_uri={redirectUri}, code_challenge={codeChallenge}, state={state}");
            // Only the challenge goes to Zalo; the verifier stays in the one-day cookie. The
            // callback must therefore arrive from the same browser within that day, because the
            // token request reads the verifier back from the cookie.
            return Redirect($"{zaloLoginPermissionUrl}?app_id={zaloAppId}&redirect_uri={redirectUri}&code_challenge={codeChallenge}&state={state}");
        }

        [HttpGet]
        [Route("callback")]
        public async Task<IActionResult> ZaloCallback(
            string code = "", string state = "", string code_challenge = "")
        {
            string zaloAppId = _configuration["Authentication:ZaloAuth:AppId"];
            _logger.LogInformation($"ZaloLoginCallback call with param: app_id={zaloAppId}, state={state}, code_challenge={code_challenge}");

            // Exchanges the authorization code for an access token. The app secret travels in a
            // secret_key header. The form body carries the code, app id, grant type and the
            // verifier from the cookie set at login, so Zalo can match it against the challenge it
            // received.
            var accessTokenResponseModel = await FlurlRetry.ExecuteAsync(async () =>
                await (_configuration["Authentication:ZaloAuth:AccessTokenUrl"])
                    .WithHeader("secret_key", _configuration["Authentication:ZaloAuth:SecretKey"])
                        .PostUrlEncodedAsync(
                            new
                            Dictionary<string, string>
                            {
                                { "code", code },
                                { "app_id",  zaloAppId },
                                { "grant_type", "authorization_code" },
                                { "code_verifier", Request.Cookies["CodeVerifier"] },

                            }
                        ).ReceiveJson<ZaloAccessTokenResponseModel>()
                );
            // A missing response or an empty token ends the flow with 401 before any profile
            // request is made.
            if (string.IsNullOrEmpty(accessTokenResponseModel?.AccessToken)) { return Unauthorized(); }
            _logger.LogInformation($"ZaloLoginGetAccessToken return value: expiresIn={accessTokenResponseModel.ExpiresIn}");

            // Asks only for id, name and picture, passing the token in an access_token header.
            var userProfileResponseModel = await FlurlRetry.ExecuteAsync(
                async () =>
                    await (_configuration["Authentication:ZaloAuth:ProfileUrl"])
                        .WithHeader("access_token", accessTokenResponseModel.AccessToken)
                            .SetQueryParam("fields", "id,name,picture")
                            .GetJsonAsync<ZaloUserProfileResponseModel>());
            // The profile is accepted only when Error is 0; any other value, or no body at all,
            // returns 401.
            if (userProfileResponseModel == null || userProfileResponseModel.Error != 0) { return Unauthorized(); }
            _logger.LogInformation($"ZaloUserProfile return value: error={userProfileResponseModel.Error}, message={userProfileResponseModel.Message}, userId={userProfileResponseModel.Id}, name={userProfileResponseModel.Name}, picture={userProfileResponseModel.Picture?.Data?.Url}");

            #region Kiem tra thong tin user
            // Looks up the account linked under provider name Zalo with this Zalo id. Register
            // stores that same provider name, so an account created there is found here on the
            // next login.
            var appId = GetApplicationId();
            IdmUser existUser = await _userService.FindUserByLoginProviderAndKeyAsync(appId,
                "Zalo", userProfileResponseModel.Id);

            var portalSetting = await _portalSettingService.GetPortalSetting(appId) as WebPortalSetting;

            if (existUser == null)
            {
                // Register binds the Zalo account proven here, not a posted one
                TempData["ZaloUserId"] = userProfileResponseModel.Id;
                // Example: with ZaloRegisterUrl /zalo-register, the user goes to
                // /zalo-register?name=...&userId=...&avatar=... with each value URL-encoded. A
                // missing picture yields an empty avatar value. The view component reads these
                // three parameters to prefill the form.
                string callBackReturnUrl = portalSetting.ZaloRegisterUrl;
                if (!string.IsNullOrEmpty(callBackReturnUrl))
                {
                    if (!callBackReturnUrl.EndsWith('?')) { callBackReturnUrl += "?"; }
                    callBackReturnUrl += "name=" + HttpUtility.UrlEncode(userProfileResponseModel.Name);
                    callBackReturnUrl += "&userId=" + HttpUtility.UrlEncode(userProfileResponseModel.Id);
                    callBackReturnUrl += "&avatar=" + HttpUtility.UrlEncode(userProfileResponseModel.Picture?.Data?.Url);
                }

                // LocalRedirect throws for a URL outside this site, so ZaloRegisterUrl must be a
                // local path.
                return LocalRedirect(callBackReturnUrl);
            }
            #endregion

            var claims = new List<Claim>();
            // Signs in the linked account with an empty claim list.
            await _signInManager.SignInWithClaimsAsync(existUser, null, claims);

            // Example: a HomePageUrl of /home becomes /home?login=true. An empty HomePageUrl stays
            // empty.
            string notificationReturnUrl = portalSetting.HomePageUrl;
            if (!string.IsNullOrEmpty(notificationReturnUrl))
            {
                if (!notificationReturnUrl.EndsWith('?')) { notificationReturnUrl += "?"; }
                notificationReturnUrl += "login=true";
            }
            var notificationViewModel = new UiNotificationViewModel()
            {
                Title = "Đăng nhập thành công!",
                Content = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                PrimaryLinkUrl = notificationReturnUrl,
                PrimaryLinkText = "Tiếp tục"
            };
            // The success title, text and continue link are packed into the notification page URL,
            // and the browser is sent there.
            var notificationCallBackUrl = NotificationHelpers
                .BuildNotificationUrl(portalSetting.NotificationPageUrl, notificationViewModel);
            return LocalRedirect(notificationCallBackUrl);
        }

        /// <summary>
        /// Handles the posted registration form. The Zalo id comes from TempData set by the
        /// callback, not from the form. Peek leaves it in TempData, so the user can resubmit after
        /// a failed attempt.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Register(UserRegisterViewModel viewModel)
        {
            var appId = GetApplicationId();
            var portalSetting = await _portalSettingService.GetPortalSetting(appId) as WebPortalSetting;

            try
            {
                // The checks run in sequence and each failure overwrites msg, so only the last
                // failing check is reported. For example, with an empty user name and an empty
                // phone number the user sees only the phone message. An empty msg after all checks
                // means the input passed.
                var msg = "";
                viewModel.ProviderKey = TempData.Peek("ZaloUserId") as string;
                if (string.IsNullOrEmpty(viewModel.ProviderKey))
                {
                    msg = "Vui lòng đăng nhập bằng Zalo trước khi đăng ký!";
                }
                // Validate du lieu 
                if (string.IsNullOrEmpty(viewModel.UserName))
                {
                    msg = "Tên tài khoản không được để trống!";
                }
                else if (viewModel.UserName.Length < 5)
                {
                    msg = "Tên tài khoản tối thiểu 5 ký tự!";
                }

                if (string.IsNullOrEmpty(viewModel.Name))
                {
                    msg = "Họ tên không được để trống!";
                }

                if (string.IsNullOrEmpty(viewModel.Email))
                {
                    msg = "Email không được để trống!";
                }
                else if (!PortalHelper.IsValidEmail(viewModel.Email))
                {
                    msg = "Vui lòng nhập đúng định dạng email: abc@xyz.com";
                }

                if (string.IsNullOrEmpty(viewModel.PhoneNumber))
                {
                    msg = "Số điện thoại không được để trống!";
                }

                if (string.IsNullOrEmpty(msg))
                {
                    viewModel.TypeObj = UserTypeEnum.Customer;
                    // ReturnUrl normally holds the registration URL plus the Zalo query set by the
                    // view component. If it is empty, the bare registration URL is used instead.
                    if (string.IsNullOrEmpty(viewModel.ReturnUrl))
                    {
                        viewModel.ReturnUrl = Url.Content(portalSetting.ZaloRegisterUrl);
                    }
                    // The mapped account is active immediately and carries an external login with
                    // provider Zalo and the TempData id. The callback's lookup matches on exactly
                    // these values at later logins.
                    UserCreateModel newUser = viewModel.AutoMap<UserRegisterViewModel, UserCreateModel>();
                    newUser.IsActive = true;
                    newUser.UserExternalLogin = new AspNetUserLoginRequestModel()
                    {
                        LoginProvider = "Zalo",
                        ProviderDisplayName = "Zalo",
                        ProviderKey = viewModel.ProviderKey
                    };

                    var entityAccount =
                        await _userService.CreateAsync(appId, newUser, 
                            RequestUserUtils.CreateRequestUser(appId, Guid.Empty));

                    // A null result from CreateAsync counts as a rejected registration and falls
                    // through to the error redirect below.
                    if (entityAccount is not null)
                    {
                        var notificationViewModel = new UiNotificationViewModel()
                        {
                            Title = "Đăng ký thành công!",
                            Content = "(Click vào tiếp tục nếu không muốn đợi lâu)",
                            PrimaryLinkUrl = portalSetting.HomePageUrl,
                            PrimaryLinkText = "Tiếp tục",
                            SecondaryLinkUrl = portalSetting.HomePageUrl,
                            SecondaryLinkText = "Hủy bỏ"
                        };
                        var notificationCallBackUrl = NotificationHelpers
                            .BuildNotificationUrl(portalSetting.NotificationPageUrl, notificationViewModel);
                        return LocalRedirect(notificationCallBackUrl);
                    }
                    else
                    {
                        msg = "Thông tin đăng ký chưa chính xác!";
                    }
                }

                // Failures go back to ReturnUrl with an error query parameter, which the view
                // component displays above the form.
                var callBackUrl = QueryHelpers.AddQueryString(viewModel.ReturnUrl, "error", msg);
                return LocalRedirect(callBackUrl);
            }
            catch (Exception ex)
            {
                // An unexpected exception is logged, and its message is appended to the error
                // shown on the registration page.
                _logger.LogError(ex, "");
                var callBackUrl = QueryHelpers.AddQueryString(viewModel.ReturnUrl, "error", "Có lỗi xảy ra: " + ex.Message);
                return LocalRedirect(callBackUrl);
            }
        }
    }
}
