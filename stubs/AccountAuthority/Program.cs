// Stand-in for the outside account authority (the sign-in and licence service) that the
// collaboration server asks through --account-authority-origin / HttpAccountEntitlementValidator.
// It is not that service: it answers POST /v1/auth/introspect and ALWAYS refuses (an inactive
// account with no entitlement), so the server's refusal path can run on this machine. It issues no
// tokens and knows no accounts. Start: dotnet run --project stubs/AccountAuthority -- --urls http://127.0.0.1:32290

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:32290");
var app = builder.Build();

app.MapPost("/v1/auth/introspect", () => Results.Json(new
{
    active = false,
    userId = (string?)null,
    entitlementId = (string?)null,
    plan = (string?)null,
    unlimitedCollaboration = false,
    capabilities = Array.Empty<string>(),
    expiresAtUtc = (DateTimeOffset?)null,
}));

app.Run();
