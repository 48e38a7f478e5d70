// Stand-in for the SharePoint site that AddAttachments uploads to (the host is not rebuilt): one
// site at /sites/hp with the attachment list, the client object model's query endpoint (as the
// stand-in in stubs/SilverlightClient asks it), the hpdb.svc service and the upload page of its
// version. Folders and files are kept on disk under the data folder.
// Options: --urls http://127.0.0.1:PORT [--version 14] [--folderonly true] [--data FOLDER]
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();
const string Site = "/sites/hp";
const string ListTitle = "HPDiscussionBoardAttachStore";
string root = Site + "/" + ListTitle;
string listId = Guid.NewGuid().ToString();
string version = app.Configuration["version"] ?? "15";
bool folderOnly = app.Configuration.GetValue<bool>("folderonly");
string data = app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
string Disk(string url) => Path.Combine(data, url.TrimStart('/'));
Directory.CreateDirectory(Disk(root));

string NewFolder(string url)
{
    if (!Directory.Exists(Disk(url[..url.LastIndexOf('/')])))
    {
        throw new BadHttpRequestException("Folder " + url + " has no parent", 404);
    }
    Directory.CreateDirectory(Disk(url));
    return url;
}

async Task Save(string folder, string fileName, Stream content)
{
    using (var file = File.Create(Path.Combine(Disk(folder), fileName)))
    {
        await content.CopyToAsync(file);
    }
}

app.Use(async (context, next) =>
{
    context.Response.Headers["MicrosoftSharePointTeamServices"] = version + ".0.0.0";
    try
    {
        await next();
    }
    catch (BadHttpRequestException ex)
    {
        context.Response.StatusCode = ex.StatusCode;
        await context.Response.WriteAsync(ex.Message);
    }
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} {context.Response.StatusCode}");
});

// The client object model's batch: one line a client object, answered line for line.
app.MapPost(Site + "/_vti_bin/client.svc/ProcessQuery", async (HttpRequest request) =>
{
    var lines = (await new StreamReader(request.Body).ReadToEndAsync()).Split('\n');
    return string.Join("\n", lines.Select(line => line.Split('\t') switch
    {
        ["web"] => "",
        ["list", ListTitle] => listId + "\t" + root,
        ["folder", var url] => NewFolder(url),
        _ => throw new BadHttpRequestException("Cannot do " + line, 404),
    }));
});

app.MapPost(Site + "/_vti_bin/hpdb/hpdb.svc/GetDestinationUrl", () =>
{
    string folder = NewFolder(root + "/" + Guid.NewGuid());
    return folderOnly ? Results.Json(folder) : Results.Json(new { destinationUrl = folder, uploadUrl = listId });
});

app.MapPost(Site + "/_vti_bin/hpdb/hpdb.svc/UploadFile", async (HttpRequest request, string fileName, string folder) =>
{
    if (!Directory.Exists(Disk(folder)))
    {
        return Results.NotFound();
    }
    await Save(folder, fileName, request.Body);
    return Results.Json(new[] { folder + "/" + fileName });
});

app.MapPost(Site + (version == "14" ? "/_layouts/HPDiscussionBoard/upload.aspx" : "/_layouts/15/upload.aspx"), async (HttpRequest request, string List, string RootFolder) =>
{
    if (string.IsNullOrEmpty(request.Headers["X-RequestDigest"]))
    {
        return Results.StatusCode(403);
    }
    if (List != "{" + listId + "}" || !Directory.Exists(Disk(RootFolder)))
    {
        return Results.NotFound();
    }
    var saved = new List<string>();
    foreach (var part in (await request.ReadFormAsync()).Files)
    {
        await Save(RootFolder, part.FileName, part.OpenReadStream());
        saved.Add("1");
    }
    return Results.Json(saved);
});

app.Start();
Console.WriteLine($"list {listId} in {data}, version {version}");
app.WaitForShutdown();
