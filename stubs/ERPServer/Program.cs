// Stand-in for the ERP application server that UP_OnLine signs in to, used to run the project on this machine.
// Plain HTTP on the address given by --urls: form posts answered with an XML element whose result attribute says
// whether the call succeeded (message tells why not), and the UP_OnLine component's SOAP 1.1 endpoint.
//   POST /login      user, password (K2ServiceManager.EncryptConfigValue form), subscription, application, function -> token
//   POST /tb/create  header Authorization: login token; date (application date, ISO) -> token of the TB session
//   POST /tb/close   header Authorization; token of the TB session
//   POST /logout     header Authorization
//   POST /UP_OnLineComponents  SOAP header TBHeaderInfo/AuthToken = TB token; UP_OnLineWeb_QueryView, UP_OnLineWeb_QueryFunction
// Users come from users.xml; every answer is computed from what is sent, the user, the subscription and the date.
// Usage: ERPServer --urls http://127.0.0.1:5090
using System.Collections.Concurrent;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using K2Service;

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ns = "http://www.erp.example/UP_OnLine";
var users = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "users.xml")).Root!.Elements("User").ToList();
var logins = new ConcurrentDictionary<string, Login>();
var sessions = new ConcurrentDictionary<string, Session>();
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

IResult Answer(string name, string? message, params (string Name, string Value)[] values)
{
    var e = new XElement(name, new XAttribute("result", message == null));
    if (message != null) e.Add(new XAttribute("message", message));
    foreach (var (n, v) in values) e.Add(new XAttribute(n, v));
    Console.WriteLine($"{name}: {message ?? "ok"}");
    return Results.Content(e.ToString(), "text/xml");
}
string LoginToken(HttpRequest r) => r.Headers.Authorization.ToString();

app.MapPost("/login", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    string? password;
    try { password = K2ServiceManager.DecryptConfigValue(f["password"].ToString()); }
    catch (Exception) { password = null; }
    var user = users.FirstOrDefault(u => string.Equals((string?)u.Attribute("name"), f["user"], StringComparison.OrdinalIgnoreCase));
    if (user == null || password != (string?)user.Attribute("password"))
        return Answer("Login", "wrong user name or password");
    if (!((string?)user.Attribute("subscriptions") ?? "").Split(',').Contains(f["subscription"].ToString(), StringComparer.OrdinalIgnoreCase))
        return Answer("Login", $"user {f["user"]} has no access to subscription {f["subscription"]}");
    if (string.IsNullOrWhiteSpace(f["application"]) || string.IsNullOrWhiteSpace(f["function"]))
        return Answer("Login", "application and function are required");
    var token = Guid.NewGuid().ToString("N");
    logins[token] = new Login((string)user.Attribute("name")!, f["subscription"].ToString());
    return Answer("Login", null, ("token", token));
});

app.MapPost("/tb/create", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    if (!logins.TryGetValue(LoginToken(r), out var login)) return Answer("TB", "not signed in");
    if (!DateTime.TryParse(f["date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return Answer("TB", "application date missing");
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = new Session(LoginToken(r), login, date.Date);
    return Answer("TB", null, ("token", token), ("date", date.ToString("yyyy-MM-dd")));
});

app.MapPost("/tb/close", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    return sessions.TryGetValue(f["token"].ToString(), out var s) && s.LoginToken == LoginToken(r) && sessions.TryRemove(f["token"].ToString(), out _)
        ? Answer("TB", null) : Answer("TB", "no such TB session");
});

app.MapPost("/logout", (HttpRequest r) =>
{
    if (!logins.TryRemove(LoginToken(r), out _)) return Answer("Logout", "not signed in");
    foreach (var s in sessions.Where(s => s.Value.LoginToken == LoginToken(r))) sessions.TryRemove(s.Key, out _);
    return Answer("Logout", null);
});

// UP_OnLine component. A view answers its code, the subscription, the user and the date; a function also lists its
// parameters with their sum. A code beginning with "Malformed" gets the same detail with its last character cut off.
app.MapPost("/UP_OnLineComponents", async (HttpRequest r) =>
{
    var env = await XDocument.LoadAsync(r.Body, LoadOptions.None, default);
    var header = env.Root!.Element(soap + "Header")?.Element(ns + "TBHeaderInfo");
    var call = env.Root.Element(soap + "Body")!.Elements().First();
    if (!sessions.TryGetValue((string?)header?.Element(ns + "AuthToken") ?? "", out var s))
        return Fault("TB session not open");
    string code = (string?)call.Element(ns + "Code") ?? "", op = call.Name.LocalName;
    string? error = null;
    var detail = new XElement(op == "UP_OnLineWeb_QueryView" ? "View" : "Function", new XAttribute("code", code), new XAttribute("subscription", s.Login.Subscription),
        new XAttribute("user", s.Login.User), new XAttribute("date", s.Date.ToString("yyyy-MM-dd")));
    if (op == "UP_OnLineWeb_QueryFunction")
    {
        try
        {
            var parameters = XElement.Parse((string?)call.Element(ns + "XmlParameters") ?? "<Parameters/>").Elements().ToList();
            detail.Add(parameters.Select(p => new XElement("Parameter", new XAttribute("name", p.Name.LocalName), p.Value)));
            detail.Add(new XAttribute("sum", parameters.Sum(p => decimal.TryParse(p.Value, CultureInfo.InvariantCulture, out var d) ? d : 0)));
        }
        catch (XmlException ex) { error = "parameters are not XML: " + ex.Message; }
    }
    else if (op != "UP_OnLineWeb_QueryView")
        return Fault("unknown operation " + op);
    if (code.Length == 0) error = "code missing";
    string data = error != null ? "" : detail.ToString(SaveOptions.DisableFormatting);
    if (error == null && code.StartsWith("Malformed", StringComparison.OrdinalIgnoreCase)) data = data[..^1];
    Console.WriteLine($"{op} {code}: {error ?? "ok"}");
    return Envelope(new XElement(soap + "Header", header), new XElement(ns + (op + "Response"),
        new XElement(ns + "return", error == null), new XElement(ns + "XmlData", data), new XElement(ns + "ErrorMessage", error ?? "")), 200);
});

IResult Fault(string message)
{
    Console.WriteLine("fault: " + message);
    return Envelope(null, new XElement(soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", message),
        new XElement("detail", new XElement(ns + "TBSoapFault", new XElement(ns + "Message", message)))), 500);
}

IResult Envelope(XElement? header, XElement body, int status) =>
    Results.Content(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), header, new XElement(soap + "Body", body)).ToString(SaveOptions.DisableFormatting),
        "text/xml; charset=utf-8", null, status);

app.Run();

record Login(string User, string Subscription);
record Session(string LoginToken, Login Login, DateTime Date);
