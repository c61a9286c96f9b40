// Stand-in for the back end's REST server, for the example and the tests; not the real server.
// It issues client-credentials tokens and serves the projects, quotes and tags of data.json, keeping
// tokens and submitted tags in memory. Start it with: dotnet run --project stubs/BackEndStub -- --urls URL
using System.Globalization;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
var tokens = new HashSet<string>();
var lastTagId = 1000;
var app = WebApplication.Create(args);

app.MapPost("/authorizationserver/oauth/token", async (HttpRequest request) =>
{
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    if (form == null || form["grant_type"] != "client_credentials"
        || form["client_id"] != data.ClientId || form["client_secret"] != data.ClientSecret)
        return Results.Json(new { error = "invalid_client" }, statusCode: 401);
    var token = Guid.NewGuid().ToString("N");
    lock (tokens) tokens.Add(token);
    return Results.Json(new { access_token = token });
});

// Every crmwebservices call needs a known token, then a known user with the right pass phrase.
app.Use(async (context, next) =>
{
    var request = context.Request;
    string token = request.Query["access_token"], user = request.Headers["ECATUSER"];
    if (!request.Path.StartsWithSegments("/crmwebservices"))
        await next();
    else if (!KnownToken(token))
        await Error(401, "InvalidTokenError", "The access token is not valid.").ExecuteAsync(context);
    else if (user == null || !data.Users.TryGetValue(user, out var passPhrase) || passPhrase != request.Headers["PASSPHRASE"])
        await Results.Json(new { errors = new[] { new { message = "User '" + user + "' or its pass phrase was refused." } } },
            statusCode: 403).ExecuteAsync(context);
    else
        await next();
});

app.MapGet("/crmwebservices/projects", (string after, string before) => ListProjects("", after, before));
app.MapGet("/crmwebservices/projects/search/{name}", (string name, string after, string before) =>
    ListProjects(name.Replace('+', ' '), after, before));

app.MapGet("/crmwebservices/projects/{id}/quotes", (string id) =>
    data.Projects.FirstOrDefault(p => p.Id == id) is { } project
        ? Xml(new XElement("quotes", project.Quotes.Select(q =>
            new XElement("quote", new XElement("uid", q.Uid), new XElement("name", q.Name)))))
        : UnknownId("project", id));

app.MapGet("/crmwebservices/projects/{id}/quotes/{uid}/tags", (string id, string uid) =>
{
    var quote = FindQuote(id, uid);
    if (quote == null) return UnknownId("quote", uid);
    lock (quote.Tags) return Xml(new XElement("tags", quote.Tags.Select(t => TagXml(id, uid, t))));
});

app.MapGet("/crmwebservices/projects/{id}/quotes/{uid}/tags/{tagId}", (string id, string uid, string tagId) =>
{
    var quote = FindQuote(id, uid);
    if (quote == null) return UnknownId("quote", uid);
    lock (quote.Tags)
        return quote.Tags.FirstOrDefault(t => t.Id == tagId) is { } tag ? Xml(TagXml(id, uid, tag)) : UnknownId("tag", tagId);
});

app.MapPost("/crmwebservices/projects/submit-tag", async (HttpRequest request) =>
{
    XElement posted;
    try { posted = XElement.Parse(await new StreamReader(request.Body).ReadToEndAsync()); }
    catch (XmlException) { return Error(400, "ValidationError", "The posted body is not XML."); }
    string id = (string)posted.Element("projectId"), uid = (string)posted.Element("quoteUid"), name = (string)posted.Element("name");
    if (posted.Name != "tag" || string.IsNullOrEmpty(name))
        return Error(400, "ValidationError", "The posted body is not a tag with a name.");
    var quote = FindQuote(id, uid);
    if (quote == null) return UnknownId("quote", uid);
    var tag = new Tag("T" + Interlocked.Increment(ref lastTagId), name);
    lock (quote.Tags) quote.Tags.Add(tag);
    return Xml(TagXml(id, uid, tag));
});

app.Run();

IResult ListProjects(string name, string after, string before)
{
    DateTime from = DateTime.MinValue, to = DateTime.MaxValue;
    if (!string.IsNullOrEmpty(after) && !DateTime.TryParse(after, CultureInfo.InvariantCulture, out from)
        || !string.IsNullOrEmpty(before) && !DateTime.TryParse(before, CultureInfo.InvariantCulture, out to))
        return Error(400, "ValidationError", "The dates must read as yyyy-MM-dd.");
    return Xml(new XElement("projects", data.Projects
        .Where(p => p.Name.Contains(name, StringComparison.OrdinalIgnoreCase) && p.Date >= from && p.Date <= to)
        .Select(p => new XElement("project", new XElement("id", p.Id), new XElement("name", p.Name),
            new XElement("date", p.Date.ToString("yyyy-MM-dd"))))));
}

bool KnownToken(string token)
{
    lock (tokens) return token != null && tokens.Contains(token);
}

Quote FindQuote(string id, string uid) =>
    data.Projects.FirstOrDefault(p => p.Id == id)?.Quotes.FirstOrDefault(q => q.Uid == uid);

XElement TagXml(string id, string uid, Tag tag) => new("tag", new XElement("id", tag.Id),
    new XElement("projectId", id), new XElement("quoteUid", uid), new XElement("name", tag.Name));

IResult Xml(XElement reply) => Results.Content(reply.ToString(), "application/xml");

IResult UnknownId(string kind, string id) => Error(400, "UnknownIdentifierError", "No " + kind + " with id '" + id + "'.");

IResult Error(int status, string type, string message) => Results.Content(new XElement("errorList",
    new XElement("errors", new XElement("type", type), new XElement("message", message))).ToString(), "application/xml",
    statusCode: status);

record Data(string ClientId, string ClientSecret, Dictionary<string, string> Users, List<Project> Projects);
record Project(string Id, string Name, DateTime Date, List<Quote> Quotes);
record Quote(string Uid, string Name, List<Tag> Tags);
record Tag(string Id, string Name);
