// Stand-in for the TelroZo account, billing and licence service, for tries and tests on this
// machine: `--port N --account email:password` (repeatable), JSON over HTTP on 127.0.0.1, a bearer
// token after sign-in. Billing answers unpaid, and the licence service refuses every activation:
// no vendor key exists here, so no entitlement is ever issued. Errors are {"error": code}.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

int port = 8787;
var accounts = new Dictionary<string, (string Password, string Id)>();
for (int index = 0; index + 1 < args.Length; index += 2) {
    if (args[index] == "--port") port = int.Parse(args[index + 1]);
    else if (args[index] == "--account" && args[index + 1].Split(':', 2) is [var email, var password])
        accounts[email] = (password, "user-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(email)))[..12].ToLowerInvariant());
}
var tokens = new ConcurrentDictionary<string, string>();
var codes = new ConcurrentDictionary<string, string>();
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
var app = builder.Build();

IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);
string Random() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
string? Email(HttpContext context) {
    string header = context.Request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var email) ? email : null;
}
IResult SignedIn(string email) {
    string token = Random();
    tokens[token] = email;
    return Results.Json(new { token, user = new { id = accounts[email].Id, email } });
}
IResult Login(string? email, string? password) =>
    string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) ? Error(400, "missing_credentials")
    : accounts.TryGetValue(email, out var account) && account.Password == password ? SignedIn(email) : Error(401, "invalid_credentials");
bool Loopback(string? uri) => Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme == "http" && IPAddress.TryParse(parsed.Host, out var address) && IPAddress.IsLoopback(address);

app.MapPost("/auth/login", (Credentials body) => Login(body.email, body.password));
app.MapGet("/auth/browser", (string? redirect_uri, string? state) => !Loopback(redirect_uri) ? Error(400, "invalid_redirect") : Results.Content(
    $"""<html><body><form method="post" action="browser"><input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect_uri)}"><input type="hidden" name="state" value="{WebUtility.HtmlEncode(state)}"><input name="email"><input name="password" type="password"><button>Sign in</button></form></body></html>""", "text/html"));
app.MapPost("/auth/browser", async (HttpContext context) => {
    var form = await context.Request.ReadFormAsync();
    string email = form["email"].ToString(), redirect = form["redirect_uri"].ToString();
    if (!Loopback(redirect)) return Error(400, "invalid_redirect");
    if (!accounts.TryGetValue(email, out var account) || account.Password != form["password"].ToString()) return Error(401, "invalid_credentials");
    string code = Random();
    codes[code] = email;
    return Results.Redirect(redirect + "?code=" + code + "&state=" + Uri.EscapeDataString(form["state"].ToString()));
}).DisableAntiforgery();
app.MapPost("/auth/token", (CodeRequest body) => body.code is not null && codes.TryRemove(body.code, out var email) ? SignedIn(email) : Error(401, "invalid_code"));
app.MapGet("/auth/me", (HttpContext context) => Email(context) is { } email ? Results.Json(new { id = accounts[email].Id, email }) : Error(401, "unauthorized"));
app.MapPost("/auth/logout", (HttpContext context) => {
    tokens.TryRemove(context.Request.Headers.Authorization.ToString().Replace("Bearer ", ""), out _);
    return Results.Json(new { status = "signed_out" });
});
app.MapGet("/billing/status", (HttpContext context) => Email(context) is null ? Error(401, "unauthorized") : Results.Json(new { subscriptions = Array.Empty<object>() }));
app.MapPost("/billing/portal", (HttpContext context) => Email(context) is null ? Error(401, "unauthorized") : Results.Json(new { url = "https://billing.stripe.com/p/session/" + Random() }));
app.MapPost("/billing/checkout", (HttpContext context) => Email(context) is null ? Error(401, "unauthorized") : Results.Json(new { url = "https://checkout.stripe.com/c/pay/" + Random() }));
app.MapGet("/entitlements/devices", (HttpContext context) => Email(context) is null ? Error(401, "unauthorized") : Results.Json(new { devices = Array.Empty<object>(), activation_limit = 5 }));
app.MapGet("/entitlements/license", (HttpContext context) => Email(context) is null ? Error(401, "unauthorized") : Error(404, "not_found"));
foreach (string action in new[] { "activate", "refresh" })
    app.MapPost("/entitlements/" + action, (HttpContext context) => Email(context) is null ? Error(401, "unauthorized") : Error(403, "license_required"));
app.MapPost("/entitlements/deactivate", (HttpContext context) => Email(context) is null ? Error(401, "unauthorized") : Results.Json(new { status = "noLicense" }));
app.Run();

record Credentials(string? email, string? password);
record CodeRequest(string? code);
