// Stand-in for the PostHog analytics server: a small HTTP listener on 127.0.0.1 that accepts the
// plug-in's POST to /i/v0/e/ and prints each event's name and properties, one line an event.
// Usage: dotnet PostHog.dll PORT
using System.Net;
using System.Text;
using System.Text.Json;

int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"PostHog stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = listener.GetContext();
    var request = context.Request;
    int status = 404;
    if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/i/v0/e/")
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        status = Capture(reader.ReadToEnd()) ? 200 : 400;
    }
    context.Response.StatusCode = status;
    context.Response.Close();
}

// An event needs an api_key and an event name; its properties are printed as name=value pairs.
static bool Capture(string body)
{
    try
    {
        using var json = JsonDocument.Parse(body);
        var root = json.RootElement;
        if (!root.TryGetProperty("api_key", out _) || !root.TryGetProperty("event", out var name)) return false;
        var parts = new List<string>();
        if (root.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
            foreach (var p in properties.EnumerateObject())
                if (!p.Name.StartsWith("$")) parts.Add($"{p.Name}={p.Value}");
        Console.WriteLine($"event \"{name.GetString()}\" {string.Join(" ", parts)}");
        return true;
    }
    catch (JsonException)
    {
        return false;
    }
}
