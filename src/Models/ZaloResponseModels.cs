/*
 * Targets for Newtonsoft when it reads Zalo's token and profile replies. The snake_case token
 * fields need JsonProperty, while the profile names match case-insensitively.
 */
using Newtonsoft.Json;

namespace GALREVAN.PortalModules.UserAuth.Zalo.Models
{
    public class ZaloAccessTokenResponseModel
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// This is a string because the reply sends the value quoted, as the stub's "3600" shows.
        /// </summary>
        [JsonProperty("expires_in")]
        public string ExpiresIn { get; set; }
    }

    public class ZaloUserProfileResponseModel
    {
        public int Error { get; set; }
        public string Message { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public ZaloPictureModel Picture { get; set; }
    }

    public class ZaloPictureModel
    {
        public ZaloPictureDataModel Data { get; set; }
    }

    public class ZaloPictureDataModel
    {
        public string Url { get; set; }
    }
}
