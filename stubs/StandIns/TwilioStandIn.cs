/*
 * Accepts any Account SID and auth token of the right shape without checking them, unlike Twilio,
 * which refuses credentials it did not issue.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Selrilix.StandIns;

/// <summary>
/// Stand-in for the Twilio REST calls (api.twilio.com/2010-04-01) of TwilioSetupService and
/// TwilioVoiceProvider. An Account SID of Twilio's form ("AC" and 32 hex digits) with an auth
/// token of 32 hex digits is an account of its own, kept in memory, that owns one number,
/// +15005550006; other credentials are refused (20003). It reaches no telephone network: a call
/// placed from the account's number rings out unanswered, reported to its StatusCallback as
/// "no-answer", and stays in the account's call history. Its callbacks are signed as Twilio signs
/// them (<see cref="Signature"/>).
/// </summary>
public static partial class TwilioStandIn
{
    public const string OwnedNumber = "+15005550006";

    private sealed class Account
    {
        public string AuthToken = "";
        public readonly ConcurrentQueue<Dictionary<string, object?>> Calls = new();
        public string VoiceUrl = "";
        public string StatusCallback = "";
    }

    private static readonly ConcurrentDictionary<string, Account> Accounts = new();
    private static readonly HttpClient Callbacks = new();

    [GeneratedRegex("^AC[0-9a-f]{32}$")]
    private static partial Regex SidRule();

    [GeneratedRegex("^[0-9a-f]{32}$")]
    private static partial Regex TokenRule();

    [GeneratedRegex(@"^\+[1-9]\d{6,14}$")]
    private static partial Regex E164Rule();

    public static void Map(WebApplication app)
    {
        var accounts = app.MapGroup("/2010-04-01/Accounts/{sid}");

        app.MapGet("/2010-04-01/Accounts/{sid}.json", (HttpContext ctx, string sid) => WithAccount(ctx, sid, _ =>
            Results.Json(new { sid, friendly_name = $"Account {sid[^6..]}", status = "active" })));

        accounts.MapGet("/IncomingPhoneNumbers.json", (HttpContext ctx, string sid, string? phoneNumber) => WithAccount(ctx, sid, account =>
            Results.Json(new
            {
                incoming_phone_numbers = phoneNumber is null || phoneNumber == OwnedNumber ? new[] { Number(sid, account) } : [],
            })));

        accounts.MapPost("/IncomingPhoneNumbers/{numberSid}.json", async (HttpContext ctx, string sid, string numberSid) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            return WithAccount(ctx, sid, account =>
            {
                if (numberSid != NumberSid(sid))
                    return TwilioError(20404, "The requested resource was not found", 404);
                // Only VoiceUrl and StatusCallback are kept and any other field of the update is
                // ignored, where Twilio applies each writable number property.
                account.VoiceUrl = form["VoiceUrl"].ToString() is { Length: > 0 } url ? url : account.VoiceUrl;
                account.StatusCallback = form["StatusCallback"].ToString() is { Length: > 0 } callback ? callback : account.StatusCallback;
                return Results.Json(Number(sid, account));
            });
        });

        accounts.MapPost("/Calls.json", async (HttpContext ctx, string sid) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            return WithAccount(ctx, sid, account =>
            {
                // No Url, Twiml or ApplicationSid is required or fetched, though Twilio refuses to
                // place a call without one of them.
                var to = form["To"].ToString();
                if (!E164Rule().IsMatch(to))
                    return TwilioError(21211, $"Invalid 'To' Phone Number: {to}", 400);
                if (form["From"].ToString() != OwnedNumber)
                    return TwilioError(21210, $"'From' phone number not verified: {form["From"]}", 400);
                var callSid = "CA" + Guid.NewGuid().ToString("N");
                var call = new Dictionary<string, object?>
                {
                    ["sid"] = callSid,
                    ["from"] = OwnedNumber,
                    ["to"] = to,
                    ["from_formatted"] = OwnedNumber,
                    ["to_formatted"] = to,
                    ["direction"] = "outbound-api",
                    ["status"] = "queued",
                    ["duration"] = "0",
                    ["date_created"] = DateTimeOffset.UtcNow.ToString("R"),
                };
                account.Calls.Enqueue(call);
                _ = RingOutAsync(call, callSid, form["StatusCallback"].ToString(), account.AuthToken);
                return Results.Json(call, statusCode: 201);
            });
        });

        accounts.MapPost("/Calls/{callSid}.json", async (HttpContext ctx, string sid, string callSid) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            return WithAccount(ctx, sid, account =>
            {
                var call = account.Calls.FirstOrDefault(c => (string?)c["sid"] == callSid);
                if (call is null)
                    return TwilioError(20404, "The requested resource was not found", 404);
                if (form["Status"].ToString() is "completed" or "canceled")
                    call["status"] = form["Status"].ToString();
                return Results.Json(call);
            });
        });

        // The list carries no paging fields such as next_page_uri, which Twilio includes with each
        // page.
        accounts.MapGet("/Calls.json", (HttpContext ctx, string sid, string? direction, int? pageSize) => WithAccount(ctx, sid, account =>
            Results.Json(new
            {
                calls = account.Calls.Reverse()
                    .Where(c => direction is null || (string?)c["direction"] == direction)
                    .Take(pageSize ?? 50),
            })));
    }

    /// <summary>Nobody answers: after a short ring the call ends as "no-answer".</summary>
    private static async Task RingOutAsync(Dictionary<string, object?> call, string callSid, string statusCallback, string authToken)
    {
        await Task.Delay(500);
        call["status"] = "no-answer";
        if (Uri.TryCreate(statusCallback, UriKind.Absolute, out var callback))
        {
            try
            {
                // The callback carries only CallSid and CallStatus; Twilio also sends fields such
                // as AccountSid, From, To and Direction.
                var fields = new Dictionary<string, string> { ["CallSid"] = callSid, ["CallStatus"] = "no-answer" };
                using var request = new HttpRequestMessage(HttpMethod.Post, callback) { Content = new FormUrlEncodedContent(fields) };
                request.Headers.Add("X-Twilio-Signature", Signature(authToken, statusCallback, fields));
                await Callbacks.SendAsync(request);
            }
            catch (HttpRequestException) { }
        }
    }

    /// <summary>
    /// X-Twilio-Signature: the base64 HMAC-SHA1, keyed with the auth token, of the address called
    /// followed by each form field's name and value, sorted by name.
    /// </summary>
    public static string Signature(string authToken, string url, IDictionary<string, string> fields) =>
        Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(authToken), Encoding.UTF8.GetBytes(
            url + string.Concat(fields.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + f.Value)))));

    private static object Number(string sid, Account account) => new
    {
        sid = NumberSid(sid),
        phone_number = OwnedNumber,
        friendly_name = "(500) 555-0006",
        voice_url = account.VoiceUrl,
        status_callback = account.StatusCallback,
    };

    private static string NumberSid(string sid) => "PN" + sid[2..];

    /// <summary>Basic authentication with the SID as user name and the auth token as password.</summary>
    private static IResult WithAccount(HttpContext ctx, string sid, Func<Account, IResult> handle)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        string[] credentials = [];
        if (auth.StartsWith("Basic ", StringComparison.Ordinal))
        {
            try { credentials = Encoding.ASCII.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2); }
            catch (FormatException) { }
        }
        if (credentials.Length != 2 || credentials[0] != sid || !SidRule().IsMatch(sid) || !TokenRule().IsMatch(credentials[1]))
            return TwilioError(20003, "Authenticate", 401);
        return handle(Accounts.GetOrAdd($"{sid}:{credentials[1]}", _ => new Account { AuthToken = credentials[1] }));
    }

    private static IResult TwilioError(int code, string message, int status) =>
        Results.Json(new { code, message, more_info = $"https://www.twilio.com/docs/errors/{code}", status }, statusCode: status);
}
