using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlsaFen.Stubs;

/// <summary>
/// Stand-in of the outside server the program names with <c>VIBEDAW_LICENSE_SERVER</c>, listening on
/// 127.0.0.1 only: the licence routes always refuse (no licence is issued, no code accepted), the
/// update appcast is the file <c>appcast.xml</c> in its folder, each accepted crash report is stored as
/// a file in <c>crash-reports/</c> there, and the collaboration rooms live in memory (<see cref="CollabRooms"/>).
/// </summary>
public static class ServerStandIn
{
    /// <summary>The licence routes of <c>LicenseClient</c>; every one is refused.</summary>
    private static readonly string[] LicenceRoutes =
        ["auth/login", "auth/verify", "auth/refresh", "licenses/activate", "licenses/unbind", "auth/logout"];

    public static string AppcastPath(string folder) => Path.Combine(folder, "appcast.xml");
    public static string CrashFolder(string folder) => Path.Combine(folder, "crash-reports");

    /// <summary>Builds the server on 127.0.0.1:<paramref name="port"/> (0: a free port, read from <c>Urls</c> once started).</summary>
    public static WebApplication Create(int port, string folder)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = folder });
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        foreach (var route in LicenceRoutes)
            app.MapPost("/api/v1/" + route, () => Error(HttpStatusCode.Forbidden, "ACTIVATION_CLOSED",
                "This server issues no licences and accepts no codes."));

        app.MapGet("/api/v1/updates/appcast", () => File.Exists(AppcastPath(folder))
            ? Results.Text(File.ReadAllText(AppcastPath(folder)), "application/xml")
            : Error(HttpStatusCode.NotFound, "no_appcast", "The server has no appcast file."));

        app.MapPost("/api/v1/crashes", async (HttpRequest request) =>
        {
            var report = await BodyAsync(request);
            var id = Str(report, "id");
            if (id is not { Length: > 0 and <= 100 } || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
                || Str(report, "text") is null)
                return Error(HttpStatusCode.BadRequest, "invalid_report", "A crash report needs an id (letters, digits, '-', '_') and a text.");
            Directory.CreateDirectory(CrashFolder(folder));
            await File.WriteAllTextAsync(Path.Combine(CrashFolder(folder), id + ".json"),
                report!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return Json(new JsonObject { ["id"] = id }, HttpStatusCode.Created);
        });

        new CollabRooms().Map(app);
        return app;
    }

    internal static IResult Json(JsonObject body, HttpStatusCode status = HttpStatusCode.OK) =>
        Results.Text(body.ToJsonString(), "application/json", statusCode: (int)status);

    /// <summary>The error body the program's clients read: <c>{"error":{"code","message"}}</c>.</summary>
    internal static IResult Error(HttpStatusCode status, string code, string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, status);

    /// <summary>The request's JSON object, or null when the body is not one.</summary>
    internal static async Task<JsonObject?> BodyAsync(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    internal static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
