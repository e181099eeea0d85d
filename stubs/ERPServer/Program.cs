// Stand-in for the ERP application server that UP_OnLine and the request service sign in to, used to run the project
// on this machine.
// Plain HTTP on the address given by --urls: form posts answered with an XML element whose result attribute says
// whether the call succeeded (message tells why not), and the UP_OnLine component's SOAP 1.1 endpoint.
//   POST /login      user, password (K2ServiceManager.EncryptConfigValue form), subscription, application, function -> token
//                    or with header AppKey: a producer of users.xml, no password; overwrite true replaces the producer's
//                    login of the user on the subscription, which is refused otherwise
//   POST /tb/create  header Authorization: login token; date (application date, ISO), subscription (of the login) and
//                    server (kept when given) optional -> token of the TB session, server
//   POST /tb/close   header Authorization; token of the TB session
//   POST /logout     header Authorization
//   POST /up/execute header Authorization; token of the TB session, user (of the login), guid, date, job, parameters
//                    (XML) -> status (1 executed, 2 failed), log
//   POST /UP_OnLineComponents  SOAP header TBHeaderInfo/AuthToken = TB token; UP_OnLineWeb_QueryView, UP_OnLineWeb_QueryFunction
// Users come from users.xml; every answer is computed from what is sent, the user, the subscription and the date.
// Usage: ERPServer --urls http://127.0.0.1:5090
using System.Collections.Concurrent;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using K2Service;

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ns = "http://www.erp.example/UP_OnLine";
var usersFile = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "users.xml")).Root!;
var users = usersFile.Elements("User").ToList();
var producers = usersFile.Elements("Producer").Select(p => (string)p.Attribute("name")!).ToList();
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
bool Logout(string token)
{
    foreach (var s in sessions.Where(s => s.Value.LoginToken == token)) sessions.TryRemove(s.Key, out _);
    return logins.TryRemove(token, out _);
}
decimal Sum(IEnumerable<XElement> parameters) => parameters.Sum(p => decimal.TryParse(p.Value, CultureInfo.InvariantCulture, out var d) ? d : 0);

app.MapPost("/login", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    string producer = r.Headers["AppKey"].ToString();
    string? password;
    try { password = K2ServiceManager.DecryptConfigValue(f["password"].ToString()); }
    catch (Exception) { password = null; }
    var user = users.FirstOrDefault(u => string.Equals((string?)u.Attribute("name"), f["user"], StringComparison.OrdinalIgnoreCase));
    if (producer.Length > 0 && !producers.Contains(producer, StringComparer.OrdinalIgnoreCase))
        return Answer("Login", $"unknown producer {producer}");
    if (user == null || producer.Length == 0 && password != (string?)user.Attribute("password"))
        return Answer("Login", "wrong user name or password");
    if (!((string?)user.Attribute("subscriptions") ?? "").Split(',').Contains(f["subscription"].ToString(), StringComparer.OrdinalIgnoreCase))
        return Answer("Login", $"user {f["user"]} has no access to subscription {f["subscription"]}");
    if (string.IsNullOrWhiteSpace(f["application"]) || string.IsNullOrWhiteSpace(f["function"]))
        return Answer("Login", "application and function are required");
    var login = new Login((string)user.Attribute("name")!, f["subscription"].ToString(), producer);
    var earlier = logins.Where(l => producer.Length > 0 && l.Value == login).Select(l => l.Key).ToList();
    if (earlier.Count > 0 && !(bool.TryParse(f["overwrite"], out var overwrite) && overwrite))
        return Answer("Login", $"user {login.User} is already signed in to {login.Subscription} by {producer}");
    earlier.ForEach(t => Logout(t));
    var token = Guid.NewGuid().ToString("N");
    logins[token] = login;
    return Answer("Login", null, ("token", token));
});

app.MapPost("/tb/create", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    if (!logins.TryGetValue(LoginToken(r), out var login)) return Answer("TB", "not signed in");
    if (!DateTime.TryParse(f["date"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return Answer("TB", "application date missing");
    if (f["subscription"].Count > 0 && !string.Equals(f["subscription"], login.Subscription, StringComparison.OrdinalIgnoreCase))
        return Answer("TB", $"signed in to subscription {login.Subscription}, not {f["subscription"]}");
    var token = Guid.NewGuid().ToString("N");
    sessions[token] = new Session(LoginToken(r), login, date.Date);
    return Answer("TB", null, ("token", token), ("date", date.ToString("yyyy-MM-dd")), ("server", string.IsNullOrEmpty(f["server"]) ? "TB-" + login.Subscription : f["server"].ToString()));
});

app.MapPost("/tb/close", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    return sessions.TryGetValue(f["token"].ToString(), out var s) && s.LoginToken == LoginToken(r) && sessions.TryRemove(f["token"].ToString(), out _)
        ? Answer("TB", null) : Answer("TB", "no such TB session");
});

app.MapPost("/logout", (HttpRequest r) => Logout(LoginToken(r)) ? Answer("Logout", null) : Answer("Logout", "not signed in"));

// Request execution: the log tells the job, the user, the session's date, the request and its parameters with their
// sum; parameters that are not XML fail the request.
app.MapPost("/up/execute", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    if (!sessions.TryGetValue(f["token"].ToString(), out var s) || s.LoginToken != LoginToken(r)) return Answer("Execute", "TB session not open");
    if (!string.Equals(f["user"], s.Login.User, StringComparison.OrdinalIgnoreCase)) return Answer("Execute", $"user {f["user"]} is not signed in");
    if (string.IsNullOrWhiteSpace(f["job"])) return Answer("Execute", "job missing");
    try
    {
        var parameters = XElement.Parse(string.IsNullOrEmpty(f["parameters"]) ? "<Parameters/>" : f["parameters"].ToString()).Elements().ToList();
        return Answer("Execute", null, ("status", "1"), ("log", $"job {f["job"]} of {s.Login.User} on {s.Date:yyyy-MM-dd} (request {f["guid"]} of {f["date"]}): " +
            string.Join(", ", parameters.Select(p => p.Name.LocalName + "=" + p.Value)) + $"; sum {Sum(parameters)}"));
    }
    catch (XmlException ex) { return Answer("Execute", null, ("status", "2"), ("log", "parameters are not XML: " + ex.Message)); }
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
            detail.Add(new XAttribute("sum", Sum(parameters)));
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

record Login(string User, string Subscription, string Producer);
record Session(string LoginToken, Login Login, DateTime Date);
