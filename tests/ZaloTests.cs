using System.Linq;
using GALREVAN.PortalModules.UserAuth.Zalo.Models;
using Xunit;

namespace GALREVAN.PortalModules.UserAuth.Zalo.Tests
{
    public class ZaloTests
    {
        [Fact]
        public void PkceFollowsRfc7636()
        {
            Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
                ZaloHelper.GenerateCodeChallenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
            var verifier = ZaloHelper.GenerateCodeVerifier();
            Assert.InRange(verifier.Length, 43, 128);
            Assert.All(verifier, c => Assert.True(char.IsAsciiLetterOrDigit(c) || "-._~".Contains(c)));
            Assert.NotEqual(verifier, ZaloHelper.GenerateCodeVerifier());
        }
    }
}
