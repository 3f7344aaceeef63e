/*
 * Runs the Zalo login end to end against the example app in memory, with the stub acting as Zalo.
 * Redirects are not followed, so each helper reads a Location header and requests it next, while
 * the client's cookies carry state within one test. The factory and its in-memory users are shared
 * by the whole class, so each test uses its own Zalo id and user name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Flurl.Http;
using Flurl.Http.Configuration;
using GALREVAN.PortalModules.UserAuth.Zalo.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace GALREVAN.PortalModules.UserAuth.Zalo.Tests
{
    // Each test is also Flurl's client factory, so that the module's calls to Zalo reach the in-process server.
    public class ZaloTests : DefaultHttpClientFactory, IClassFixture<WebApplicationFactory<Program>>
    {
        private readonly WebApplicationFactory<Program> _factory;
        private readonly HttpClient _client;

        public ZaloTests(WebApplicationFactory<Program> factory)
        {
            _factory = factory;
            // FlurlHttp.Configure changes global settings, so every test instance sets the factory
            // again; all of them hand out handlers of the one shared server.
            FlurlHttp.Configure(settings => settings.HttpClientFactory = this);
            _client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        }

        public override HttpMessageHandler CreateMessageHandler()
        {
            return _factory.Server.CreateHandler();
        }

        [Fact]
        public void PkceFollowsRfc7636()
        {
            Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
                ZaloHelper.GenerateCodeChallenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));
            // 32 bytes encode to exactly 43 characters, the shortest length the pattern accepts.
            Assert.Matches("^[A-Za-z0-9._~-]{43,128}$", ZaloHelper.GenerateCodeVerifier());
        }

        [Fact]
        public async Task LoginSendsTheChallengeOfTheCookieVerifier()
        {
            var response = await _client.GetAsync("/zalo-auth/login");
            // Keeps the value of the only Set-Cookie header: for "v=abc; path=/" this gives "abc".
            // A base64url verifier holds no '='.
            var verifier = response.Headers.GetValues("Set-Cookie").Single().Split(';')[0].Split('=')[1];
            // The '&' on each side makes the match cover the whole value, not just a prefix of it.
            Assert.Contains("&code_challenge=" + ZaloHelper.GenerateCodeChallenge(verifier) + "&", response.Headers.Location.Query);
        }

        [Fact]
        public async Task NewZaloAccountRegistersThenSignsIn()
        {
            var form = await SignInWithZalo("84901");
            var page = await Page(form);
            Assert.Contains("value=\"Nguyễn Văn A\"", page);
            Assert.Contains("value=\"84901\"", page);
            Assert.Contains("/zalo-stub/avatar/84901\"", page);
            Assert.Contains("Đăng ký thành công!", await Page(await Register("nguyenvana", "a@zalo.vn", form)));
            // The same Zalo id now finds the user registered above, so the callback leads to the
            // success notice instead of the form.
            var notification = await Page(await SignInWithZalo("84901"));
            Assert.Contains("Đăng nhập thành công!", notification);
            Assert.Contains("href=\"/?login=true\"", notification);
            Assert.Contains("nguyenvana", await Page("/"));
        }

        [Fact]
        public async Task RegisterSendsBadFieldsBackToTheForm()
        {
            var form = await SignInWithZalo("84902");
            Assert.Contains("Email không được để trống!", await Page(await Register("tranthib", "", form)));
            // This registration succeeds, so the next attempt reuses a taken user name, which the
            // in-memory store refuses, ignoring case, by returning null.
            await Register("tranthib", "b@zalo.vn", form);
            Assert.Contains("Thông tin đăng ký chưa chính xác!", await Page(await Register("tranthib", "c@zalo.vn", form)));
        }

        private async Task<string> SignInWithZalo(string zaloId)
        {
            var permission = (await _client.GetAsync("/zalo-auth/login")).Headers.Location;
            var person = new Dictionary<string, string> { ["id"] = zaloId, ["name"] = "Nguyễn Văn A" };
            // Posting to the permission URL keeps its query string, where the stub reads
            // redirect_uri, state and code_challenge.
            var callback = (await _client.PostAsync(permission, new FormUrlEncodedContent(person))).Headers.Location;
            return (await _client.GetAsync(callback)).Headers.Location.OriginalString;
        }

        private async Task<string> Register(string userName, string email, string returnUrl)
        {
            var fields = new Dictionary<string, string> { ["UserName"] = userName, ["Name"] = "A",
                ["Email"] = email, ["PhoneNumber"] = "0901234567", ["ReturnUrl"] = returnUrl };
            return (await _client.PostAsync("/zalo-auth", new FormUrlEncodedContent(fields))).Headers.Location.OriginalString;
        }

        private async Task<string> Page(string url)
        {
            return WebUtility.HtmlDecode(await _client.GetStringAsync(url));
        }
    }
}
