// Stand-in for Zalo's OAuth v4 server: permission form, access token for a code and its PKCE verifier, profile, avatar.
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Zalo.Stub
{
    public static class ZaloServerStub
    {
        private static readonly ConcurrentDictionary<string, (string Id, string Name, string Challenge)> _codes = new(), _tokens = new();

        public static void MapZaloServerStub(this IEndpointRouteBuilder endpoints, string prefix)
        {
            var zalo = endpoints.MapGroup(prefix);
            zalo.MapGet("/permission", () => Results.Content("<form method=\"post\">Zalo ID <input name=\"id\"> Tên <input name=\"name\">"
                + " <button>Cho phép</button></form>", "text/html; charset=utf-8"));
            // Any redirect_uri is accepted and followed, while Zalo only redirects to the callback
            // registered for the app.
            zalo.MapPost("/permission", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var code = Guid.NewGuid().ToString("N");
                _codes[code] = (form["id"], form["name"], request.Query["code_challenge"]);
                return Results.Redirect($"{request.Query["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(request.Query["state"].ToString())}");
            });
            // The stub checks only the code and its PKCE verifier. Zalo also requires the app's id
            // and secret key, and its reply adds a refresh token.
            zalo.MapPost("/access_token", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                if (!_codes.TryRemove(form["code"].ToString(), out var grant)
                    || grant.Challenge != Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString()))))
                {
                    return Results.Json(new { error = -14019, message = "Invalid code" });
                }
                var token = Guid.NewGuid().ToString("N");
                _tokens[token] = grant;
                return Results.Json(new { access_token = token, expires_in = "3600" });
            });
            zalo.MapGet("/me", (HttpRequest request) => _tokens.TryGetValue(request.Headers["access_token"].ToString(), out var person)
                ? Results.Json(new
                {
                    id = person.Id,
                    name = person.Name,
                    picture = new { data = new { url = $"{request.Scheme}://{request.Host}{prefix}/avatar/{Uri.EscapeDataString(person.Id)}" } },
                    error = 0,
                    message = "Success"
                })
                : Results.Json(new { error = -216, message = "Invalid access token" }));
            zalo.MapGet("/avatar/{id}", (string id) => Results.Content("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 64 64\">"
                + "<circle cx=\"32\" cy=\"32\" r=\"32\" fill=\"#0068ff\"/><text x=\"32\" y=\"37\" fill=\"#fff\" font-size=\"14\" text-anchor=\"middle\">"
                + $"{WebUtility.HtmlEncode(id)}</text></svg>", "image/svg+xml"));
        }
    }
}
