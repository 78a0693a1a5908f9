// Stand-in for the patch server (https://patch-server.example), which can't be had here.
// Serves /api/{product}/patch/... from the folder {root}/{product}/ (start it with
// --root DIR --urls http://127.0.0.1:PORT): lists, dates and hashes its files, and builds each
// delta from an uploaded signature (block size, then an MD5 per block) and its own file.
using System.Security.Cryptography;

var app = WebApplication.Create(args);
string root = Path.GetFullPath(app.Configuration["root"] ?? "samples");

string Folder(string product) => Path.Combine(root, product);
string[] Files(string product) => Directory.GetFiles(Folder(product), "*", SearchOption.AllDirectories);
string Find(string product, string name) => Files(product).FirstOrDefault(f => Path.GetFileName(f) == name);

app.MapGet("/api/{product}/patch/last-date", (string product) =>
    Files(product).Select(File.GetLastWriteTime).DefaultIfEmpty().Max().Ticks.ToString());

app.MapGet("/api/{product}/patch/get-file-list", (string product) =>
    Files(product).Select(f => Path.GetRelativePath(Folder(product), f).Replace('\\', '/')));

app.MapGet("/api/{product}/patch/last-hash", (string product, string targetFileName) =>
    Find(product, targetFileName) is string path
        ? Results.Text(Convert.ToHexString(MD5.HashData(File.ReadAllBytes(path))))
        : Results.NotFound());

app.MapPost("/api/{product}/patch/upload-signature-get-delta", async (string product, string targetFileName, HttpRequest request) =>
{
    if (Find(product, targetFileName) is not string path)
        return Results.NotFound();
    var form = await request.ReadFormAsync();
    using var signature = new BinaryReader(form.Files["file"].OpenReadStream());
    return Results.Bytes(BuildDelta(signature, await File.ReadAllBytesAsync(path)));
});

app.Run();

// Each block of the new file becomes "copy old block i" (record 0) where the signature holds its
// MD5, else "these bytes" (record 1).
static byte[] BuildDelta(BinaryReader signature, byte[] target)
{
    int blockSize = signature.ReadInt32();
    var blocks = new Dictionary<string, int>();
    byte[] hash;
    for (int i = 0; (hash = signature.ReadBytes(16)).Length == 16; i++)
        blocks.TryAdd(Convert.ToHexString(hash), i);

    using var delta = new MemoryStream();
    using var writer = new BinaryWriter(delta);
    for (int offset = 0; offset < target.Length; offset += blockSize)
    {
        var block = target.AsSpan(offset, Math.Min(blockSize, target.Length - offset));
        if (blocks.TryGetValue(Convert.ToHexString(MD5.HashData(block)), out int index))
        {
            writer.Write((byte)0);
            writer.Write(index);
        }
        else
        {
            writer.Write((byte)1);
            writer.Write(block.Length);
            writer.Write(block);
        }
    }
    writer.Flush();
    return delta.ToArray();
}
