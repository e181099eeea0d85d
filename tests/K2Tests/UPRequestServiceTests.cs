using System.Xml.Linq;
using Xunit;

namespace K2Tests
{
    /// <summary>
    /// The request service (005 under mono-service, started by start.sh) executing, on the ERP server stand-in, the
    /// requests that UP_OnLine's NewRequest writes. Its event log is Mono's local one in .run/eventlog (one file per entry).
    /// </summary>
    [Collection("UPRequestService")]
    public class UPRequestServiceTests
    {
        // A request of upuser, due at once; answers its GUID and date
        internal static (string GUID, DateTime Date) NewRequest(string Company, string Parameters)
        {
            XElement Request = UPOnLine.Services("NewRequest", ("Company", Company), ("Login", "upuser"), ("Description", "test"), ("Job", "JImport"), ("Parameters", Parameters)).Element("Company").Element("Request");
            return (Request.Attribute("RequestGUID").Value, (DateTime)Request.Attribute("RequestDate"));
        }

        // The request's Status and Log, as GetRequestLog answers them
        internal static string[] Outcome(string Company, (string GUID, DateTime Date) Request)
        {
            XElement Row = UPOnLine.Services("GetRequestLog", ("Company", Company), ("RequestGUID", Request.GUID), ("RequestDate", Request.Date)).Element("Company").Element("Request");
            return new[] { Row.Attribute("Status").Value, (string)Row.Attribute("Log") };
        }

        // The entries of the service's event log written since the time given
        private static string[] ServiceLog(DateTime Since)
        {
            return Directory.GetFiles(Path.Combine(Api.Root, ".run", "eventlog", "Application"), "*.log").Where(f => File.GetLastWriteTime(f) >= Since).Select(File.ReadAllText).ToArray();
        }

        // Waits up to four polls of the service for the condition
        internal static bool Until(Func<bool> Condition)
        {
            for (DateTime End = DateTime.Now.AddSeconds(20); DateTime.Now < End; Thread.Sleep(500))
                if (Condition())
                    return true;
            return false;
        }

        [Fact]
        public void DueRequestsAreExecutedOrSkippedWithinAPoll()
        {
            DateTime Since = DateTime.Now.AddSeconds(-1);
            var Executed = NewRequest("UPCompany1", "<P><A>2</A><B>3.5</B></P>");
            var Failed = NewRequest("UPCompany1", "<P>");
            var SingleLogin = NewRequest("UPCompany2", "<P/>");
            var M4GO = NewRequest("UPM4GO", "<P/>");
            var NoService = NewRequest("UPNoService", "<P/>");

            Assert.True(Until(() => Outcome("UPCompany2", SingleLogin)[0] != "0" && Outcome("UPCompany1", Failed)[0] != "0" &&
                ServiceLog(Since).Any(e => e.Contains("No web service is configured for subscription UP-SUB-0009."))));
            string[] Done = Outcome("UPCompany1", Executed);
            Assert.Equal("1", Done[0]);
            Assert.StartsWith("job JImport of upuser on " + DateTime.Today.ToString("yyyy-MM-dd") + " (request " + Executed.GUID + " of " + Executed.Date.ToString("s") + "): A=2, B=3.5; sum 5.5", Done[1]);
            Assert.Equal("2", Outcome("UPCompany1", Failed)[0]);
            Assert.StartsWith("parameters are not XML", Outcome("UPCompany1", Failed)[1]);
            Assert.Equal("1", Outcome("UPCompany2", SingleLogin)[0]);
            Assert.Contains(Executed.GUID, UPOnLine.Services("EnumRequests", ("Company", "UPCompany1"), ("User", "upuser"), ("SuccessAlso", true), ("FailedAlso", false)).Elements("Company").Elements("Request").Select(r => r.Attribute("RequestGUID").Value));

            // UP-SUB-0002 signs out after every request, UP-SUB-0001 only when the service stops
            string[] Log = ServiceLog(Since);
            Assert.Contains(Log, e => e.Contains("Logged out of subscription UP-SUB-0002."));
            Assert.DoesNotContain(Log, e => e.Contains("Logged out of subscription UP-SUB-0001."));

            // The M4GO company's request and the one without web service stay to run, a poll later too
            Thread.Sleep(6000);
            Assert.Equal("0", Outcome("UPM4GO", M4GO)[0]);
            Assert.Equal("0", Outcome("UPNoService", NoService)[0]);
            Assert.Empty(UPOnLine.Log(UPOnLine.Services("DeleteRequest", ("Company", "UPM4GO"), ("Date", M4GO.Date), ("GUID", M4GO.GUID))));
            Assert.Empty(UPOnLine.Log(UPOnLine.Services("DeleteRequest", ("Company", "UPNoService"), ("Date", NoService.Date), ("GUID", NoService.GUID))));
        }

        [Fact]
        public void ARequestLockedByAnotherLoginWaitsForTheLock()
        {
            DateTime Since = DateTime.Now.AddSeconds(-1);
            string Task = "L" + Guid.NewGuid().ToString("N").Substring(0, 8);
            UPOnLine.Sql("INSERT INTO [UP_Tasks] ([Task], [Login], [Job], [Parameters]) VALUES (@Task, 'upuser', 'JLock', '<P><N>7</N></P>')", ("@Task", Task));
            XElement Scheduled = UPOnLine.Services("ScheduleTask", ("Company", "UPCompany1"), ("Task", Task), ("RunAt", DateTime.Today.AddDays(1)), ("FirstStepAuxParameters", "")).Element("Company").Element("Request");
            var Request = (GUID: Scheduled.Attribute("RequestGUID").Value, Date: (DateTime)Scheduled.Attribute("RequestDate"));
            string Key = Request.GUID + ":" + Request.Date.ToString("s");
            (string, object)[] Lock = { ("@Key", Key) };
            UPOnLine.Sql("INSERT INTO [UP_Locks] ([TableName], [LockKey], [Login], [LoginKey]) VALUES ('UP_OnLine_Requests', @Key, 'upuser', 'another')", Lock);

            // Due now, but locked by another login
            UPOnLine.Services("RetryRequest", ("Company", "UPCompany1"), ("RequestGUID", Request.GUID), ("RequestDate", Request.Date), ("RunAt", DateTime.Today));
            Assert.True(Until(() => ServiceLog(Since).Any(e => e.Contains("UP_OnLine_Requests " + Key + " of UPCompany1 is locked by another login."))));
            Assert.Equal("0", Outcome("UPCompany1", Request)[0]);

            UPOnLine.Sql("DELETE FROM [UP_Locks] WHERE [LockKey] = @Key", Lock);
            Assert.True(Until(() => Outcome("UPCompany1", Request)[0] == "1"));
            Assert.EndsWith("N=7; sum 7", Outcome("UPCompany1", Request)[1]);
        }
    }
}
