// The replacement back office (README, "Stand-ins"): it stands in for the ERP's IDO web service
// (MGRestService.svc, JSON) that RestService talks to, under the plain path and the ION API path
// ({tenant}/CSI/...), with the ION API's OAuth token and user detail routes. It serves https on
// 127.0.0.1 with a self-signed certificate for localhost and 127.0.0.1 that it writes, with its
// database and an .ionapi file, into its data folder; the client trusts that certificate through
// SSL_CERT_FILE.
//   dotnet run --project stubs/IdoServer -- <port> [<data folder>]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using IdoServer;

// Serves, over HTTPS on the loopback address, IDO-style JSON routes under a plain prefix and a
// tenant-prefixed one, backed by a Store database in the data folder and by the seed.json shipped
// beside the program. At startup it parses the port, creates the folder, reuses or generates a
// certificate there, and writes an .ionapi file that points at this server's token route with the
// seed's tenant and client credentials. A user gets a security token from the token route after
// Store.CheckUser, or an access token from the OAuth route by password or refresh grant. Caller
// maps either kind of Authorization header back to a user name through Store.FindSession, and the
// item, method and file routes refuse a request that yields none. Inserts, updates and deletes
// hold store.Gate, so each row lookup and the write that depends on it happen together. After each
// request completes, its method, path, query and status are printed.
if (args.Length < 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: IdoServer <port> [<data folder>]");
    return 2;
}
string folder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "IdoServer-" + port));
Directory.CreateDirectory(folder);
JsonObject seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
var store = new Store(Path.Combine(folder, "idoserver.db"), seed);
X509Certificate2 certificate = Certificate(folder);
JsonObject ion = seed["IonApi"]!.AsObject();
string baseUrl = "https://127.0.0.1:" + port;
File.WriteAllText(Path.Combine(folder, "zenlatix.ionapi"), new JsonObject
{
    ["ti"] = (string?)ion["Tenant"],
    ["cn"] = "ZenlaTix",
    ["ci"] = (string?)ion["ClientId"],
    ["cs"] = (string?)ion["ClientSecret"],
    ["iu"] = baseUrl,
    ["pu"] = $"{baseUrl}/{ion["Tenant"]}/as/",
    ["oa"] = "authorization.oauth2",
    ["ot"] = "token.oauth2",
    ["or"] = "revoke_token.oauth2",
    ["ru"] = "zenlatix://oauth2redirect",
}.ToJsonString());

WebApplicationBuilder builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.PropertyNamingPolicy = null);
WebApplication app = builder.Build();
app.Use(async (http, next) =>
{
    await next();
    Console.WriteLine($"{http.Request.Method} {http.Request.Path}{http.Request.QueryString} -> {http.Response.StatusCode}");
});

foreach (string prefix in new[] { "/IDORequestService/MGRestService.svc", "/{tenant}/CSI/IDORequestService/MGRestService.svc" })
{
    RouteGroupBuilder service = app.MapGroup(prefix);

    service.MapGet("/json/configurations", (string? configgroup) =>
        Results.Json(seed["Configurations"]!.AsArray().Where(config => string.IsNullOrEmpty(configgroup) || (string?)config!["Group"] == configgroup).Select(config => (string?)config!["Name"])));

    service.MapGet("/json/token/{config}", (HttpContext http, string config) =>
    {
        if (!seed["Configurations"]!.AsArray().Any(known => (string?)known!["Name"] == config))
            return Results.Json(new { Message = $"Configuration {config} does not exist.", Token = (string?)null }, statusCode: 404);
        string? user = store.CheckUser(http.Request.Headers["userid"], http.Request.Headers["password"]);
        if (user == null)
            return Results.Json(new { Message = "The user ID or password is not valid.", Token = (string?)null }, statusCode: 401);
        return Results.Json(new { Message = "Success", Token = store.Issue(user, "mongoose", null).Token });
    });

    service.MapGet("/json/{ido}/{properties}/adv", (HttpContext http, string ido, string properties, string? filter, int? rowcap, string? bookmark, string? loadtype) =>
    {
        if (Caller(http) == null)
            return Refused();
        Filter where;
        try
        {
            where = Filter.Parse(filter);
        }
        catch (FormatException ex)
        {
            return Reply(400, ex.Message);
        }
        long after = string.Equals(loadtype, "NEXT", StringComparison.OrdinalIgnoreCase) && long.TryParse(bookmark, out long mark) ? mark : 0;
        // A cap of 0 asks for the service's page size; the client pages on by bookmark.
        List<Row> rows = store.Load(ido, where, rowcap > 0 ? rowcap.Value : 200, after);
        string[] names = properties.Split(',');
        var items = rows.Select(row =>
        {
            var item = names.Select(name => new { Name = name, Value = name == "_ItemId" ? Store.ItemId(row) : row.Get(name) }).ToList();
            if (!names.Contains("_ItemId"))
                item.Add(new { Name = "_ItemId", Value = (string?)Store.ItemId(row) });
            return item;
        });
        return Results.Json(new { Items = items, Bookmark = rows.Count > 0 ? rows[rows.Count - 1].Id.ToString() : bookmark, Message = (string?)null, MessageCode = 0 });
    });

    service.MapPost("/json/{ido}/additem", async (HttpContext http, string ido) =>
    {
        if (Caller(http) == null)
            return Refused();
        Upload item = (await http.Request.ReadFromJsonAsync<Upload>())!;
        string? rowPointer = item.Properties?.FirstOrDefault(property => property.Name == "RowPointer")?.Value;
        lock (store.Gate)
        {
            if (!string.IsNullOrEmpty(rowPointer) && store.Find(ido, rowPointer) != null)
                return Reply(409, $"The {ido} row with RowPointer {rowPointer} already exists.");
            store.Insert(ido, rowPointer, item.Values(false));
        }
        return Reply(200, "Insert successful.");
    });

    service.MapPost("/json/{ido}/updateitem", async (HttpContext http, string ido) =>
    {
        if (Caller(http) == null)
            return Refused();
        Upload item = (await http.Request.ReadFromJsonAsync<Upload>())!;
        lock (store.Gate)
        {
            Row? row = store.ByItemId(ido, item.ItemId);
            if (row == null)
                return Stale(ido);
            store.Update(row, item.Values(true));
        }
        return Reply(200, "Update successful.");
    });

    service.MapDelete("/json/{ido}/deleteitems", async (HttpContext http, string ido) =>
    {
        if (Caller(http) == null)
            return Refused();
        List<Upload> items = (await http.Request.ReadFromJsonAsync<List<Upload>>())!;
        lock (store.Gate)
        {
            List<Row?> rows = items.Select(item => store.ByItemId(ido, item.ItemId)).ToList();
            if (rows.Contains(null))
                return Stale(ido);
            rows.ForEach(row => store.Delete(row!));
        }
        return Reply(202, "Delete successful.");
    });

    service.MapGet("/json/method/{ido}/{method}", (HttpContext http, string ido, string method, string? parms) =>
    {
        string? user = Caller(http);
        if (user == null)
            return Refused();
        // The client joins the values with commas and writes a comma inside a value as \x2c.
        string[] values = (parms ?? "").Split(',').Select(value => value.Replace(@"\x2c", ",")).ToArray();
        return Methods.Invoke(store, seed, user, ido, method, values);
    });

    service.MapGet("/io/json/downloadfile", (HttpContext http) =>
    {
        if (Caller(http) == null)
            return Refused();
        string ido = http.Request.Headers["X-IdoName"].ToString(), property = http.Request.Headers["X-Property"].ToString(), rowPointer = http.Request.Headers["X-RowPointer"].ToString();
        // The device names its local table; its custom records are stored under their own IDO.
        Row? row = store.Find(ido, rowPointer) ?? store.FindAny(rowPointer);
        string? value = row?.Get(property);
        if (string.IsNullOrEmpty(value))
            return Results.Json(new { Message = $"{ido} row {rowPointer} has no {property}." }, statusCode: 404);
        return Results.Bytes(Convert.FromBase64String(value), "application/octet-stream");
    });
}

// ION API: the OAuth token route that the .ionapi file names, and the user detail service.
app.MapPost("/{tenant}/as/token.oauth2", async (HttpContext http) =>
{
    IFormCollection form = await http.Request.ReadFormAsync();
    if (form["client_id"] != (string?)ion["ClientId"] || form["client_secret"] != (string?)ion["ClientSecret"])
        return Results.Json(new { error = "invalid_client", error_description = "The client is not known." }, statusCode: 401);
    string? user = form["grant_type"] == "password" ? store.CheckUser(form["username"], form["password"])
        : form["grant_type"] == "refresh_token" ? store.FindSession(form["refresh_token"], "refresh")?.UserName : null;
    if (user == null)
        return Results.Json(new { error = "invalid_grant", error_description = "The user name, password or refresh token is not valid." }, statusCode: 400);
    string refresh = form["grant_type"] == "refresh_token" ? form["refresh_token"].ToString() : store.Issue(user, "refresh", null).Token;
    return Results.Json(new { access_token = store.Issue(user, "access", TimeSpan.FromHours(1)).Token, token_type = "Bearer", expires_in = 3600, refresh_token = refresh });
});

app.MapGet("/{tenant}/Mingle/SocialService.Svc/User/Detail", (HttpContext http) =>
{
    string? user = Caller(http);
    return user == null ? Refused() : Results.Json(new { UserDetailList = new[] { new { UserName = user } } });
});

Console.WriteLine($"IdoServer: {baseUrl}, data in {folder}");
Console.WriteLine($"  client: gServer 127.0.0.1:{port}, SSL_CERT_FILE={Path.Combine(folder, "cert.pem")}");
app.Run();
return 0;

// The signed-in user of a request: a security token in Authorization, or an ION API bearer token.
string? Caller(HttpContext http)
{
    string authorization = http.Request.Headers.Authorization.ToString();
    return authorization.StartsWith("Bearer ") ? store.FindSession(authorization.Substring(7), "access")?.UserName : store.FindSession(authorization, "mongoose")?.UserName;
}

static IResult Reply(int code, string message)
{
    return Results.Json(new { Message = message, MessageCode = code }, statusCode: code);
}

static IResult Refused()
{
    return Reply(401, "The session is not valid: sign in again for a new token.");
}

static IResult Stale(string ido)
{
    return Reply(472, $"The {ido} row was changed or deleted since it was read; load it again.");
}

// The certificate of the data folder, made (self-signed, for localhost and 127.0.0.1) when it has none.
static X509Certificate2 Certificate(string folder)
{
    string certFile = Path.Combine(folder, "cert.pem"), keyFile = Path.Combine(folder, "key.pem");
    if (!File.Exists(certFile) || !File.Exists(keyFile))
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        File.WriteAllText(keyFile, key.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(certFile, created.ExportCertificatePem());
    }
    return X509Certificate2.CreateFromPemFile(certFile, keyFile);
}

/// <summary>
/// One item of an insert, update or delete, as RESTIntegration serialises DataUpload: all strings.
/// </summary>
record Upload(string? ItemId, List<UploadProperty>? Properties)
{
    /// <summary>
    /// The values to store: every property, or only the modified ones; not the RowPointer (kept
    /// apart) nor _ItemId.
    /// </summary>
    public JsonObject Values(bool modifiedOnly)
    {
        var values = new JsonObject();
        foreach (UploadProperty property in Properties ?? new List<UploadProperty>())
        {
            if (property.Name == "RowPointer" || property.Name.StartsWith("_") || (modifiedOnly && property.Modified != "true"))
                continue;
            values[property.Name] = property.IsNull == "true" ? null : property.Value;
        }
        return values;
    }
}

record UploadProperty(string Name, string? Value, string? IsNull, string? Modified);
