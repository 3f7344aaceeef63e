using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.PortalModules.UserAuth.Zalo.Models
{
    public static class ZaloHelper
    {
        // PKCE (RFC 7636): 32 random bytes give a 43-character base64url verifier
        public static string GenerateCodeVerifier()
        {
            return Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        }

        // S256: base64url, without padding, of the SHA-256 of the verifier's ASCII bytes
        public static string GenerateCodeChallenge(string codeVerifier)
        {
            return Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)));
        }
    }
}
