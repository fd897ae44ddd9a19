// Stand-in for the real upload server that WPFUpload posts its files to (outside code, not part
// of this project). POST /api/autosynch/ takes one multipart/form-data request whose parts named
// "file" are the files, checks the header named by the User setting against the Password setting,
// stores the files in the UploadFolder setting and replies with a JSON array of { name, size }.
// Settings (defaults as the program's): --UploadFolder=uploads --User=user --Password=password
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

string uploadFolder = Path.GetFullPath(app.Configuration["UploadFolder"] ?? "uploads");
string user = app.Configuration["User"] ?? "user";
string password = app.Configuration["Password"] ?? "password";

app.MapPost("/api/autosynch/", async (HttpRequest request) =>
{
    if (request.Headers[user] != password)
        return Results.Unauthorized();
    if (!request.HasFormContentType)
        return Results.BadRequest();

    var files = (await request.ReadFormAsync()).Files.GetFiles("file");
    if (files.Count == 0)
        return Results.BadRequest();

    Directory.CreateDirectory(uploadFolder);
    var reply = new List<object>();
    foreach (var file in files)
    {
        // Only the name part is used for the stored copy, so it stays inside the upload folder.
        using (var stream = File.Create(Path.Combine(uploadFolder, Path.GetFileName(file.FileName))))
            await file.CopyToAsync(stream);
        reply.Add(new { name = file.FileName, size = (file.Length + 1023) / 1024 });
    }
    return Results.Ok(reply);
});

app.Run();
