// Stand-in for the portal's identity framework: users kept in memory, signed in with the cookie scheme.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.AuthUserRegister;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;

namespace GALREVAN.Identity.Entities.Enums
{
    public enum UserTypeEnum
    {
        Customer
    }
}

namespace GALREVAN.Identity.DB.Entities
{
    public class IdmUser
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string UserName { get; set; }
        public string LoginProvider { get; set; }
        public string ProviderKey { get; set; }
    }
}

namespace GALREVAN.Identity.Models.AuthUserRegister
{
    public class AspNetUserLoginRequestModel
    {
        public string LoginProvider { get; set; }
        public string ProviderDisplayName { get; set; }
        public string ProviderKey { get; set; }
    }
}

namespace GALREVAN.Identity.Models.UserModels
{
    public class UserCreateModel
    {
        public string UserName { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public UserTypeEnum TypeObj { get; set; }
        public bool IsActive { get; set; }
        public AspNetUserLoginRequestModel UserExternalLogin { get; set; }
    }
}

namespace GALREVAN.Identity.Models.UserModels.UserInfo
{
    public class UserProfile
    {
    }

    public class UserProfile2
    {
    }

    public class UserDetail
    {
        public int Gender { get; set; }
    }
}

namespace GALREVAN.Identity.Common
{
    public record RequestUser(Guid ApplicationId, Guid UserId);

    public static class RequestUserUtils
    {
        public static RequestUser CreateRequestUser(Guid applicationId, Guid userId)
        {
            return new RequestUser(applicationId, userId);
        }
    }
}

namespace GALREVAN.Identity.Business
{
    public interface IUserService
    {
        Task<IdmUser> FindUserByLoginProviderAndKeyAsync(Guid applicationId, string loginProvider, string providerKey);
        Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser requestUser);
    }

    public class InMemoryUserService : IUserService
    {
        private readonly List<IdmUser> _users = new List<IdmUser>();

        public Task<IdmUser> FindUserByLoginProviderAndKeyAsync(Guid applicationId, string loginProvider, string providerKey)
        {
            lock (_users)
            {
                return Task.FromResult(_users.FirstOrDefault(u => u.ApplicationId == applicationId
                    && u.LoginProvider == loginProvider && u.ProviderKey == providerKey));
            }
        }

        public Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser requestUser)
        {
            lock (_users)
            {
                if (_users.Any(u => u.ApplicationId == applicationId
                    && string.Equals(u.UserName, model.UserName, StringComparison.OrdinalIgnoreCase)))
                {
                    return Task.FromResult<IdmUser>(null);
                }
                var user = new IdmUser
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = applicationId,
                    UserName = model.UserName,
                    LoginProvider = model.UserExternalLogin?.LoginProvider,
                    ProviderKey = model.UserExternalLogin?.ProviderKey
                };
                _users.Add(user);
                return Task.FromResult(user);
            }
        }
    }
}

namespace GALREVAN.Identity.Authentication
{
    public interface ISignInManager
    {
        Task SignInWithClaimsAsync(IdmUser user, AuthenticationProperties authenticationProperties, IEnumerable<Claim> additionalClaims);
    }

    public class CookieSignInManager : ISignInManager
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CookieSignInManager(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public Task SignInWithClaimsAsync(IdmUser user, AuthenticationProperties authenticationProperties, IEnumerable<Claim> additionalClaims)
        {
            var identity = new ClaimsIdentity(additionalClaims, "Cookies");
            identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()));
            identity.AddClaim(new Claim(ClaimTypes.Name, user.UserName));
            return _httpContextAccessor.HttpContext.SignInAsync(new ClaimsPrincipal(identity), authenticationProperties);
        }
    }
}
