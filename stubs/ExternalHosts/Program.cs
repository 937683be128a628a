// Stand-in for the outside HTTP servers the API calls by URL (not rebuilt): the CRM API, the account
// service, the MTI tracking page and the geo-IP service. It answers from what it is sent.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;

namespace ExternalHosts;

public static class Program
{
    public static readonly ConcurrentQueue<string> CrmCalls = new ConcurrentQueue<string>();
    private static readonly ConcurrentDictionary<string, string> Passwords = new ConcurrentDictionary<string, string>();

    // A small range table: the first three octets of an address and its country.
    private static readonly Dictionary<string, string> Countries = new Dictionary<string, string>
    {
        ["203.0.113"] = "India",
        ["198.51.100"] = "United States",
        ["192.0.2"] = "Australia"
    };

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();

        app.MapGet("/api/Public/DownloadDummyTicket/{id:int}", (int id) =>
            Results.Content($"<html><body><h1>Dummy ticket</h1><p>Ticket number: {id}</p><p>This itinerary is a reservation held for visa purposes.</p></body></html>", "text/html"));

        app.MapPost("/api/Account/AddPassword", (JsonElement body) =>
        {
            var email = body.TryGetProperty("email", out var e) ? e.GetString() : null;
            var password = body.TryGetProperty("password", out var p) ? p.GetString() : null;
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                return Results.Json(new { success = false, message = "Email and password are required." });
            }
            Passwords[email] = password;
            return Results.Json(new { success = true, message = $"Password set for {email}." });
        });

        app.MapPost("/front-end/themes/tickets/ajax.php", (JsonElement body) =>
            body.ValueKind == JsonValueKind.Object && body.EnumerateObject().Any(x => x.Value.ValueKind != JsonValueKind.Null) ? Results.Ok() : Results.BadRequest());

        app.MapGet("/crm/api.php", (HttpRequest request) =>
        {
            CrmCalls.Enqueue(WebUtility.UrlDecode(request.QueryString.Value));
            app.Logger.LogInformation("CRM call {Query}", WebUtility.UrlDecode(request.QueryString.Value));
            return Results.Text("1");
        });

        app.MapGet("/geoip/{ip}", (string ip) =>
        {
            var prefix = string.Join(".", ip.Split('.').Take(3));
            return Countries.TryGetValue(prefix, out var country) ? Results.Json(new { country }) : Results.NotFound();
        });

        return app;
    }
}
