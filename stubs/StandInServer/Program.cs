// 替身服务器（stand-in）：代替各部分访问的、在此无法获得的服务器——ICP 平台的登录（简化）与附件服务、
// 上传后台（getOssInfo / getSignature / batchGetSignature）以及 OSS 的 bucket 主机。
// 启动：dotnet StandInServer.dll --urls http://localhost:PORT --root FOLDER；对象存为 FOLDER/bucket/key。
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

// Sends requests whose host ends in .localhost to an OSS-like object store kept as files under
// root, and sends all other requests to the mapped endpoints. OAuth codes, refresh tokens and the
// part ETags of open multipart uploads live only in in-memory dictionaries, so they are lost when
// the process stops.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();

string root = Path.GetFullPath(app.Configuration["root"] ?? "standin-data");
const string accessKeyId = "STANDINKEYID";
byte[] secret = Encoding.UTF8.GetBytes("stand-in-secret");
string[] buckets = { "dsyun" };
var codes = new ConcurrentDictionary<string, string>();        // code → scope
var refreshTokens = new ConcurrentDictionary<string, string>(); // refresh_token → scope
var uploads = new ConcurrentDictionary<string, ConcurrentDictionary<int, string>>();

string NewId() => Guid.NewGuid().ToString("N");
string Sign(string content) => Convert.ToBase64String(new HMACSHA1(secret).ComputeHash(Encoding.UTF8.GetBytes(content)));
string Md5Of(string file) { using var fs = File.OpenRead(file); return Convert.ToHexString(MD5.HashData(fs)).ToLowerInvariant(); }

async Task<byte[]> ReadBody(HttpRequest request)
{
    var ms = new MemoryStream();
    await request.Body.CopyToAsync(ms);
    return ms.ToArray();
}

async Task<Dictionary<string, string>> Parameters(HttpRequest request)
{
    var values = request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
    if (request.HasFormContentType)
        foreach (var f in await request.ReadFormAsync())
            values[f.Key] = f.Value.ToString();
    return values;
}

Dictionary<string, string> Tokens(string scope)
{
    string refresh = NewId();
    refreshTokens[refresh] = scope ?? "";
    return new Dictionary<string, string> { ["access_token"] = NewId(), ["expires_in"] = "3600", ["refresh_token"] = refresh, ["scope"] = scope ?? "" };
}

// 所有经 bucket 主机（Host: <bucket>.localhost:PORT）的请求
app.Use(async (context, next) =>
{
    string host = context.Request.Host.Host;
    if (!host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
    {
        await next();
        return;
    }
    var request = context.Request;
    var response = context.Response;
    string bucket = host.Substring(0, host.IndexOf('.'));
    string key = Uri.UnescapeDataString(request.Path.Value.TrimStart('/'));
    if (!buckets.Contains(bucket) || key.Length == 0)
    {
        response.StatusCode = 404;
        return;
    }
    string file = Path.Combine(root, bucket, key);
    if (HttpMethods.IsGet(request.Method))
    {
        await (File.Exists(file)
            ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
            : Results.NotFound()).ExecuteAsync(context);
        return;
    }
    // Only the prefix "OSS <key id>:" is checked and the signature after the colon is never
    // verified, whereas OSS recomputes the signature and compares it.
    if (!request.Headers.Authorization.ToString().StartsWith("OSS " + accessKeyId + ":"))
    {
        response.StatusCode = 403;
        return;
    }
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    string uploadId = request.Query["uploadId"];
    if (HttpMethods.IsPut(request.Method))
    {
        ConcurrentDictionary<int, string> parts = null;
        if (uploadId != null && !uploads.TryGetValue(uploadId, out parts))
        {
            response.StatusCode = 404;
            return;
        }
        string target = parts == null ? file : Path.Combine(root, ".parts", uploadId + "." + request.Query["partNumber"]);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        File.WriteAllBytes(target, await ReadBody(request));
        string etag = "\"" + Md5Of(target) + "\"";
        if (parts != null)
            parts[int.Parse(request.Query["partNumber"])] = etag;
        response.Headers.ETag = etag;
        return;
    }
    if (request.Query.ContainsKey("uploads"))
    {
        string id = NewId();
        uploads[id] = new ConcurrentDictionary<int, string>();
        await response.WriteAsync("<InitiateMultipartUploadResult><Bucket>" + bucket + "</Bucket><Key>" + SecurityElement.Escape(key)
            + "</Key><UploadId>" + id + "</UploadId></InitiateMultipartUploadResult>");
        return;
    }
    if (uploadId == null || !uploads.TryGetValue(uploadId, out var stored))
    {
        response.StatusCode = 404;
        return;
    }
    var xml = new XmlDocument();
    xml.LoadXml(Encoding.UTF8.GetString(await ReadBody(request)));
    var listed = new List<int>();
    foreach (XmlNode part in xml.SelectNodes("//Part"))
    {
        int number = int.Parse(part.SelectSingleNode("PartNumber").InnerText);
        if (!stored.TryGetValue(number, out var etag) || etag.Trim('"') != part.SelectSingleNode("ETag").InnerText.Trim().Trim('"'))
        {
            response.StatusCode = 400;
            return;
        }
        listed.Add(number);
    }
    using (var output = File.Create(file))
        foreach (int number in listed)
            using (var input = File.OpenRead(Path.Combine(root, ".parts", uploadId + "." + number)))
                await input.CopyToAsync(output);
    uploads.TryRemove(uploadId, out _);
    // The ETag returned here is the MD5 of the joined file, whereas OSS gives multipart objects an
    // ETag that is not the MD5 of their content.
    await response.WriteAsync("<CompleteMultipartUploadResult><Bucket>" + bucket + "</Bucket><Key>" + SecurityElement.Escape(key)
        + "</Key><ETag>\"" + Md5Of(file) + "\"</ETag></CompleteMultipartUploadResult>");
});

// ICP 平台登录（简化：只发放并认可自己发出的 code 和 token，不校验 client_secret）
app.MapGet("/OAuth/Authorize", (HttpRequest request) =>
{
    string clientId = request.Query["client_id"], redirect = request.Query["redirect_uri"], state = request.Query["state"];
    if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(redirect))
        return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_request" }, statusCode: 400);
    if (request.Query["response_type"] == "token")
        return Results.Redirect(redirect + "#" + string.Join("&", Tokens(request.Query["scope"]).Select(t => t.Key + "=" + Uri.EscapeDataString(t.Value)))
            + "&state=" + Uri.EscapeDataString(state ?? ""));
    string code = NewId();
    codes[code] = request.Query["scope"].ToString();
    return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(state ?? ""));
});

app.MapPost("/OAuth/Token", async (HttpRequest request) =>
{
    var p = await Parameters(request);
    p.TryGetValue("grant_type", out var grant);
    string scope = null;
    bool valid = grant == "authorization_code" && p.TryGetValue("code", out var code) && codes.TryRemove(code, out scope)
        || grant == "refresh_token" && p.TryGetValue("refresh_token", out var refresh) && refreshTokens.TryGetValue(refresh, out scope);
    if (!valid)
        return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_grant" }, statusCode: 400);
    return Results.Json(Tokens(scope));
});

// 附件服务：空请求体返回已存字节数，否则追加到该 FileGuid 的文件
app.MapPost("/Attach/{**rest}", async (HttpRequest request) =>
{
    string fileGuid = request.Headers["FileGuid"];
    if (string.IsNullOrEmpty(fileGuid) || fileGuid.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        return Results.BadRequest();
    string file = Path.Combine(root, ".attach", fileGuid);
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    byte[] body = await ReadBody(request);
    if (body.Length > 0)
    {
        if (string.IsNullOrEmpty(request.Headers["Token"]))
            return Results.Unauthorized();
        using var fs = new FileStream(file, FileMode.Append);
        fs.Write(body);
    }
    return Results.Text((File.Exists(file) ? new FileInfo(file).Length : 0).ToString());
});

// 上传后台
app.MapGet("/evredor_yy/ypt/uploadres/getOssInfo", (HttpResponse response) =>
{
    response.Headers["ID"] = accessKeyId;
    response.Headers["bucket"] = string.Join(",", buckets);
    return Results.Ok();
});

app.MapPost("/evredor_yy/ypt/uploadres/getSignature", async (HttpRequest request, HttpResponse response) =>
{
    var p = await Parameters(request);
    string now = DateTime.UtcNow.ToString("R");
    response.Headers["DateTime"] = now;
    response.Headers["Signature"] = Sign(p.GetValueOrDefault("policy_pre") + now + p.GetValueOrDefault("policy_next"));
    return Results.Ok();
});

app.MapPost("/evredor_yy/ypt/uploadres/batchGetSignature", async (HttpRequest request) =>
{
    if (request.HasFormContentType)
    {
        var p = await Parameters(request);
        if (p.ContainsKey("policy_pre"))
            return Results.Content("<?xml version=\"1.0\" encoding=\"utf-8\"?><SignatureInfo><Success>true</Success><TimeLimit>3600</TimeLimit><SignatureContent>"
                + Sign(p["policy_pre"] + p.GetValueOrDefault("policy_next")) + "</SignatureContent></SignatureInfo>", "text/xml");
    }
    byte[] body = await ReadBody(request);
    if (request.Headers.ContentEncoding.ToString().Contains("gzip"))
        using (var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
        {
            var ms = new MemoryStream();
            gzip.CopyTo(ms);
            body = ms.ToArray();
        }
    string content = Encoding.UTF8.GetString(body);
    if (content.StartsWith("sign_json="))
        content = Encoding.UTF8.GetString(Convert.FromBase64String(content.Substring("sign_json=".Length)));
    return Results.Text(Sign(content));
});

app.Run();
