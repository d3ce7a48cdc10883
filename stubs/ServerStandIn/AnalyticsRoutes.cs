// Part of the server stand-in (stubs/ServerStandIn): the analytics API, not the real service.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace ServerStandIn
{
    /// <summary>
    /// The analytics API: POST {server}/collect/{launch|crash|active}, a signed form body.
    /// Settings: AnalyticsHashKey (the key the signature is checked with; the client's own
    /// placeholder when unset) and AnalyticsCountdown (seconds to the next active report).
    /// </summary>
    public static class AnalyticsRoutes
    {
        private static readonly string[] Endpoints = { "launch", "crash", "active" };

        public static void Map(WebApplication app)
        {
            var hashKey = app.Configuration["AnalyticsHashKey"] ?? "YOUR_AUTH_HASH_KEY";
            var countdown = app.Configuration.GetValue("AnalyticsCountdown", 2700);

            app.MapPost("{prefix}/collect/{endpoint}", (HttpContext context, string endpoint) => Collect(context, endpoint, hashKey, countdown));
            app.MapPost("collect/{endpoint}", (HttpContext context, string endpoint) => Collect(context, endpoint, hashKey, countdown));
        }

        /// <summary>
        /// JSON with the property names as written ("Code", "description", "Countdown").
        /// </summary>
        private static IResult Reply(object body, int statusCode = 200)
        {
            return Results.Json(body, new JsonSerializerOptions(), statusCode: statusCode);
        }

        private static IResult Collect(HttpContext context, string endpoint, string hashKey, int countdown)
        {
            if (!Endpoints.Contains(endpoint))
            {
                return Reply(new { Code = 404, description = $"no endpoint '{endpoint}'" }, statusCode: 404);
            }

            var form = context.Request.HasFormContentType ? context.Request.Form : null;
            if (form == null || string.IsNullOrEmpty(form["app_name"]) || string.IsNullOrEmpty(form["app_version"]))
            {
                return Reply(new { Code = 400, description = "app_name and app_version are required" }, statusCode: 400);
            }

            // The client signs the unencoded "name=value&..." string, names in ordinal order.
            var signed = string.Join("&", form.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + "=" + f.Value));
            string expected;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(hashKey)))
            {
                expected = Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));
            }

            if (!string.Equals(expected, context.Request.Headers["Authorization"].ToString(), StringComparison.Ordinal))
            {
                return Reply(new { Code = 1001, description = "signature does not match" });
            }

            if (string.IsNullOrEmpty(context.Request.Headers["UserID"]))
            {
                return Reply(new { Code = 1002, description = "UserID header is missing" });
            }

            if (endpoint == "active")
            {
                return Reply(new { Code = 1, description = "ok", Countdown = countdown });
            }

            return Reply(new { Code = 1, description = "ok" });
        }
    }
}
