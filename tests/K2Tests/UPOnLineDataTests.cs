/*
 * Calls the hosted UP_OnLine web services with hand-built SOAP 1.1 envelopes and checks the
 * UP_OnLine element each method answers. UPOnLine.Call wraps the parameters in a method element
 * under the service namespace, posts it with the matching SOAPAction header, and unwraps the
 * method's Result element. Failures are expected as texts in the answer's WebLog rather than as
 * SOAP faults. Each data test runs as a theory against two application paths, the root and /sync,
 * so both builds must answer alike.
 */
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace K2Tests
{
    /// <summary>
    /// The hosted UP_OnLine (nginx on 127.0.0.1:8082): "" is 004_UPOnLine, "/sync" the same build with UPOnLineAsync False
    /// </summary>
    internal static class UPOnLine
    {
        /// <summary>
        /// Falls back to the loopback host when UPONLINE_URL is unset. App paths are appended as
        /// they stand, so each one is empty or starts with a slash.
        /// </summary>
        private static readonly string Host = Environment.GetEnvironmentVariable("UPONLINE_URL") ?? "http://127.0.0.1:8082";
        private static readonly XNamespace Ns = "http://www.vendor.example/SpeedUP";

        // Calls the web method over SOAP and answers the document it returns
        internal static XElement Call(string App, string Service, string Method, params (string Name, object Value)[] Parameters)
        {
            XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
            // Each parameter becomes a child element in the service namespace; ("Company",
            // "UPCompany1") gives a Company element holding UPCompany1, and a null value gives an
            // empty element.
            XElement Envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body", new XElement(Ns + Method, Parameters.Select(p => new XElement(Ns + p.Name, p.Value)))));
            HttpRequestMessage Request = new HttpRequestMessage(HttpMethod.Post, Host + App + "/" + Service + ".asmx") { Content = new StringContent(Envelope.ToString(), Encoding.UTF8, "text/xml") };
            // SOAPAction is the namespace and the method joined by a slash and wrapped in quotes,
            // which is how a SOAP 1.1 service picks the method to run.
            Request.Headers.Add("SOAPAction", "\"" + Ns.NamespaceName + "/" + Method + "\"");
            // The request is sent synchronously and its content read with .Result, so an answer
            // that is not XML throws in Parse.
            XElement Answer = XElement.Parse(Api.Client.Send(Request).Content.ReadAsStringAsync().Result);
            // Single throws unless exactly one Result element is present, and the UP_OnLine
            // element inside it must exist.
            XElement Result = Answer.Descendants(Ns + (Method + "Result")).Single().Element("UP_OnLine");
            Assert.NotNull(Result);
            return Result;
        }

        // Calls the web method of Services.asmx
        internal static XElement Services(string Method, params (string Name, object Value)[] Parameters)
        {
            return Call("", "Services", Method, Parameters);
        }

        // Runs the SQL on UPCompany1's database; answers the rows it reads
        internal static List<object[]> Sql(string Text, params (string Name, object Value)[] Parameters)
        {
            using SqlConnection Connection = new SqlConnection("Data Source=127.0.0.1,14330;Initial Catalog=UPCompany1;User ID=up;Password=up");
            Connection.Open();
            using SqlCommand Command = new SqlCommand(Text, Connection);
            foreach (var (Name, Value) in Parameters)
                Command.Parameters.AddWithValue(Name, Value);
            using SqlDataReader Reader = Command.ExecuteReader();
            List<object[]> Rows = new List<object[]>();
            while (Reader.Read())
            {
                object[] Row = new object[Reader.FieldCount];
                Reader.GetValues(Row);
                Rows.Add(Row);
            }
            return Rows;
        }

        // The texts of the answer's web log
        internal static string[] Log(XElement Answer)
        {
            // Throws if the answer has no WebLog element. An empty WebLog gives an empty array,
            // which the success cases expect.
            return Answer.Element("WebLog").Elements().Select(e => e.Value).ToArray();
        }
    }

    public class UPOnLineDataTests
    {
        private static XElement Query(string App, string Method, string Password, string Code, string Parameters = null, string Company = "UPCompany1")
        {
            // The user is fixed, and Company defaults to UPCompany1.
            var Values = new List<(string, object)>() { ("Company", Company), ("User", "upuser"), ("Password", Password), ("Code", Code) };
            // Only QueryFunction takes a Parameters argument.
            if (Method == "QueryFunction")
                Values.Add(("Parameters", Parameters));
            return UPOnLine.Call(App, "Data", Method, Values.ToArray());
        }

        [Theory]
        [InlineData("")]
        [InlineData("/sync")]
        public void QueriesAnswerWhatTheERPServerComputes(string App)
        {
            // Reading the date before and after both calls lets the test accept either day if
            // midnight passes between them.
            string Before = DateTime.Today.ToString("yyyy-MM-dd");
            XElement View = Query(App, "QueryView", "UP-pass.1", "Items");
            XElement Function = Query(App, "QueryFunction", "UP-pass.1", "Total", "<P><A>2</A><B>3.5</B></P>");
            string After = DateTime.Today.ToString("yyyy-MM-dd");

            Assert.Empty(UPOnLine.Log(View));
            Assert.Empty(UPOnLine.Log(Function));
            XElement Detail = View.Element("View");
            Assert.Equal(new[] { "Items", "UP-SUB-0001", "upuser" }, new[] { "code", "subscription", "user" }.Select(a => Detail.Attribute(a).Value));
            Assert.Contains(Detail.Attribute("date").Value, new[] { Before, After });
            // The function must sum its parameters, so A = 2 and B = 3.5 give 5.5. Each parameter
            // must also come back, named, in document order.
            Assert.Equal("5.5", Function.Element("Function").Attribute("sum").Value);
            Assert.Equal(new[] { "A:2", "B:3.5" }, Function.Element("Function").Elements("Parameter").Select(p => p.Attribute("name").Value + ":" + p.Value));
        }

        [Theory]
        [InlineData("")]
        [InlineData("/sync")]
        public void FailuresEndInTheWebLog(string App)
        {
            Assert.Equal(new[] { "wrong user name or password" }, UPOnLine.Log(Query(App, "QueryView", "wrong", "Items")));
            Assert.Equal(new[] { "Unknown company 'Nowhere'." }, UPOnLine.Log(Query(App, "QueryFunction", "UP-pass.1", "Total", "<P/>", "Nowhere")));
            // A lone opening P tag is not well-formed XML, so the parameters are refused with a
            // message starting with that text.
            Assert.StartsWith("parameters are not XML", Assert.Single(UPOnLine.Log(Query(App, "QueryFunction", "UP-pass.1", "Total", "<P>"))));

            // The ERP server cuts the detail of a Malformed code short: the detail can't be added and the query fails
            XElement Malformed = Query(App, "QueryView", "UP-pass.1", "MalformedItems");
            Assert.Null(Malformed.Element("View"));
            // The failure is recorded as an Exception element whose type attribute holds the full
            // name of the .NET exception.
            Assert.Equal("System.Xml.XmlException", Malformed.Element("WebLog").Element("Exception").Attribute("type").Value);
        }

        [Fact]
        public void GetSQLDatabaseAnswersTheCompanysDatabase()
        {
            // The company is given in lower case and must still resolve, so the lookup must ignore
            // case. Only the root app is checked here.
            XElement Database = UPOnLine.Call("", "Data", "GetSQLDatabase", ("Company", "upcompany1")).Element("SQLDatabase");
            Assert.Equal("127.0.0.1,14330", Database.Attribute("server").Value);
            Assert.Equal("UPCompany1", Database.Attribute("database").Value);
            Assert.Equal(new[] { "Unknown company 'Nowhere'." }, UPOnLine.Log(UPOnLine.Call("", "Data", "GetSQLDatabase", ("Company", "Nowhere"))));
        }
    }
}
