/*
 * Carries the Zalo register form: the fields the user posts, the values the module fills in from
 * the Zalo profile, the error to show when a submission fails, and the portal settings.
 */
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels.UserInfo;
using GALREVAN.PortalMng.Business.Models;

namespace GALREVAN.PortalModules.UserAuth.Zalo.Models
{
    public class UserRegisterViewModel
    {
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        /// <summary>
        /// Left unset, this is Customer, which is the enum's default and, in the stub, its only
        /// member.
        /// </summary>
        public UserTypeEnum TypeObj { get; set; }
        public string ProviderKey { get; set; }
        public string AvatarUrl { get; set; }
        public string ReturnUrl { get; set; }
        public string ErrorMessage { get; set; }
        public UserProfile UserProfile { get; set; }
        public UserProfile2 UserProfile2 { get; set; }
        public UserDetail UserDetail { get; set; }
        public WebPortalSetting PortalSetting { get; set; }
    }
}
