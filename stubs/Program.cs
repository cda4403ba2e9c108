// Stand-in host, not part of the program: it serves Evretix and answers in place of Google. The
// Drive v3 calls that Index and gapi.js make are done for real on files kept in the folder that the
// setting Drive:Folder names; /gapi.json points GAPI at this host and at the stand-in google.js
// for Google's sign-in and picker.
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Net.Http.Headers;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
var app = builder.Build();

var folder = Directory.CreateDirectory(app.Configuration["Drive:Folder"]).FullName;

string MetadataPath(string id) => Path.Combine(folder, id + ".json");
string ContentPath(string id) => Path.Combine(folder, id);
DriveFile Find(string id) => id.All(char.IsLetterOrDigit) && File.Exists(MetadataPath(id)) ? JsonSerializer.Deserialize<DriveFile>(File.ReadAllText(MetadataPath(id))) : null;
void Save(DriveFile file) => File.WriteAllText(MetadataPath(file.id), JsonSerializer.Serialize(file));

if (Find("root") == null)
    Save(new DriveFile("root", "マイドライブ", DriveFile.Folder, []));

app.Use(async (context, next) =>
{
    var request = context.Request;
    if (request.Path == "/gapi.json")
        await context.Response.WriteAsJsonAsync(new
        {
            apiBaseUrl = $"{request.Scheme}://{request.Host}",
            clientId = "stand-in",
            apiKey = "stand-in",
            signInScript = "google.js",
            pickerScript = "google.js",
        });
    else
        await next();
});

app.UseBlazorFrameworkFiles();
app.UseStaticFiles();
app.MapFallbackToFile("index.html");

// This stub accepts any Authorization value that starts with "Bearer " without checking the token,
// whereas Google's Drive API answers 401 to a token it does not accept.
var drive = app.MapGroup("").AddEndpointFilter(async (context, next) =>
    context.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer ") ? await next(context) : Results.Unauthorized());

// The listing that the stand-in picker shows.
drive.MapGet("/drive/v3/files", () => Results.Json(new
{
    files = Directory.GetFiles(folder, "*.json").Select(x => Find(Path.GetFileNameWithoutExtension(x))),
}));

drive.MapGet("/drive/v3/files/{id}", (string id, string alt) =>
    Find(id) is not DriveFile file ? Results.NotFound()
    : alt == "media" ? Results.File(ContentPath(id), "application/octet-stream")
    : Results.Json(file));

drive.MapMethods("/drive/v3/files/{id}", ["PATCH"], async (string id, HttpRequest request) =>
{
    if (Find(id) is not DriveFile file)
        return Results.NotFound();

    var metadata = await JsonDocument.ParseAsync(request.Body);
    // Only name is read from the PATCH body in this stub; Drive applies the other writable fields
    // it is sent as well.
    Save(file = file with { name = metadata.RootElement.GetProperty("name").GetString() });
    return Results.Json(file);
});

// A multipart/related upload: JSON metadata with name and parents, then the bytes.
drive.MapPost("/upload/drive/v3/files", async (HttpRequest request) =>
{
    var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
    var reader = new MultipartReader(boundary, request.Body);
    var metadata = (await JsonDocument.ParseAsync((await reader.ReadNextSectionAsync()).Body)).RootElement;
    // The stored mimeType is fixed to application/octet-stream whatever the metadata says, unlike
    // Drive, which keeps a mimeType given in the metadata.
    var file = new DriveFile(Guid.NewGuid().ToString("N"), metadata.GetProperty("name").GetString(), "application/octet-stream", metadata.GetProperty("parents").Deserialize<string[]>());

    using (var stream = File.Create(ContentPath(file.id)))
        await (await reader.ReadNextSectionAsync()).Body.CopyToAsync(stream);

    Save(file);
    return Results.Json(new { id = file.id });
});

drive.MapMethods("/upload/drive/v3/files/{id}", ["PATCH"], async (string id, HttpRequest request) =>
{
    if (Find(id) is not DriveFile file)
        return Results.NotFound();

    using (var stream = File.Create(ContentPath(id)))
        await request.Body.CopyToAsync(stream);

    return Results.Json(file);
});

app.Run();

record DriveFile(string id, string name, string mimeType, string[] parents)
{
    public const string Folder = "application/vnd.google-apps.folder";
}
