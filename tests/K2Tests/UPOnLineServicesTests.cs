/*
 * Drives the web methods through UPOnLine.Services, reads each XML answer's rows with Rows and its
 * messages with UPOnLine.Log, and uses UPOnLine.Sql to seed or inspect tables directly. Keys carry
 * m_Id so one test's rows stay apart from rows left by other tests and runs in the same database.
 * Where a filter is empty, the checks use Superset rather than Equal, since such rows may also be
 * present. Sharing the UPRequestService collection keeps xUnit from running these tests alongside
 * UPRequestServiceTests, which use the same running service.
 */
using System.Xml.Linq;
using Xunit;

namespace K2Tests
{
    /// <summary>
    /// Services.asmx of the hosted UP_OnLine against the UPCompany1 database of the SQL Server stand-in. The rows that no
    /// web method writes (jobs, tasks, notifies, the request service's outcome) are written here as the others would.
    /// </summary>
    [Collection("UPRequestService")]
    public class UPOnLineServicesTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own eight hex
        /// characters to prefix its keys.
        /// </summary>
        private readonly string m_Id = Guid.NewGuid().ToString("N").Substring(0, 8);

        // The rows of the answer below its companies, as the values of the attributes named
        private static string[] Rows(XElement Answer, string Row, string Attribute)
        {
            // Rows of every Company element are joined in document order, and a row lacking the
            // attribute yields null.
            return Answer.Elements("Company").Elements(Row).Select(r => (string)r.Attribute(Attribute)).ToArray();
        }

        /// <summary>
        /// Seeds one job, task and notify for each of two users, checks each Enum filter both
        /// narrowed and empty, then deletes one notify twice.
        /// </summary>
        [Fact]
        public void JobsTasksAndNotifiesAreFilteredAndNotifiesDeleted()
        {
            string A = "a" + m_Id, B = "b" + m_Id;
            // This same date is passed to DeleteNotify below, which finds the notify by user, date
            // and GUID.
            DateTime Date = new DateTime(2024, 5, 6, 7, 8, 9);
            foreach (string User in new[] { A, B })
            {
                UPOnLine.Sql("INSERT INTO [UP_Jobs] ([Job], [Description]) VALUES (@Job, @Job)", ("@Job", "J" + User));
                UPOnLine.Sql("INSERT INTO [UP_Tasks] ([Task], [Login], [Job], [Parameters]) VALUES (@Task, @Login, @Job, '<P/>')", ("@Task", "T" + User), ("@Login", User), ("@Job", "J" + User));
                UPOnLine.Sql("INSERT INTO [UP_Notifies] ([NotifyGUID], [NotifyDate], [Login], [Description]) VALUES (@GUID, @Date, @Login, 'done')", ("@GUID", "N" + User), ("@Date", Date), ("@Login", User));
            }

            // Equal, not Superset, proves that the Job filter returns only the matching row.
            Assert.Equal(new[] { "J" + A }, Rows(UPOnLine.Services("EnumJobs", ("Company", ""), ("Job", "J" + A)), "Job", "Job"));
            // An empty Job returns every job of the company, so only inclusion is checked.
            Assert.Superset(new HashSet<string>() { "J" + A, "J" + B }, Rows(UPOnLine.Services("EnumJobs", ("Company", "UPCompany1"), ("Job", "")), "Job", "Job").ToHashSet());
            Assert.Equal(new[] { "T" + B }, Rows(UPOnLine.Services("EnumTasks", ("Company", ""), ("User", B)), "Task", "Task"));
            Assert.Superset(new HashSet<string>() { "T" + A, "T" + B }, Rows(UPOnLine.Services("EnumTasks", ("Company", ""), ("User", "")), "Task", "Task").ToHashSet());
            Assert.Equal(new[] { "N" + A }, Rows(UPOnLine.Services("EnumNotifies", ("Company", ""), ("User", A)), "Notify", "NotifyGUID"));
            Assert.Superset(new HashSet<string>() { "N" + A, "N" + B }, Rows(UPOnLine.Services("EnumNotifies", ("Company", "UPCompany1"), ("User", "")), "Notify", "NotifyGUID").ToHashSet());

            (string, object)[] Notify = { ("Company", "UPCompany1"), ("User", A), ("Date", Date), ("GUID", "N" + A) };
            // An empty log means the delete succeeded.
            Assert.Empty(UPOnLine.Log(UPOnLine.Services("DeleteNotify", Notify)));
            Assert.Empty(Rows(UPOnLine.Services("EnumNotifies", ("Company", ""), ("User", A)), "Notify", "NotifyGUID"));
            // Deleting the same notify again is reported, not ignored.
            Assert.Equal(new[] { "Notify not found." }, UPOnLine.Log(UPOnLine.Services("DeleteNotify", Notify)));
        }

        [Fact]
        public void RequestsAreStoredFilteredRetriedLoggedAndDeleted()
        {
            string User = "r" + m_Id;
            // Sets every filter and setting field, so the stored row below can be checked column
            // by column.
            XElement New = UPOnLine.Services("NewRequest", ("Company", "UPCompany1"), ("Login", User), ("Description", "Import"), ("Job", "JImport"),
                ("Flt_UseDefault", false), ("Flt_ViewNameLike", "V%"), ("Flt_FromCategory", "C1"), ("Flt_ToCategory", "C9"), ("Flt_FromUniqueID", "U1"), ("Flt_ToUniqueId", "U9"), ("Flt_ReferenceLike", "R%"),
                ("Set_UseDefault", false), ("Set_HideExistingDocuments", true), ("Set_SkipExistingDocuments", false), ("Set_UpdateExistingDocuments", true), ("Set_ShowHiddenDocuments", true),
                ("Set_MaxRecords", 25), ("Set_ContinuousRun", true), ("Parameters", "<P><X>1</X></P>"));
            Assert.Empty(UPOnLine.Log(New));
            // The answer carries the generated RequestGUID and RequestDate, which together form
            // the key used by the select, GetRequestLog and DeleteRequest.
            XElement Request = New.Element("Company").Element("Request");
            string GUID = Request.Attribute("RequestGUID").Value;
            DateTime Date = (DateTime)Request.Attribute("RequestDate");
            object[] Stored = UPOnLine.Sql("SELECT [Login], [Description], [Job], [Flt_UseDefault], [Flt_ViewNameLike], [Flt_FromCategory], [Flt_ToCategory], [Flt_FromUniqueID], [Flt_ToUniqueId], [Flt_ReferenceLike], " +
                "[Set_UseDefault], [Set_HideExistingDocuments], [Set_SkipExistingDocuments], [Set_UpdateExistingDocuments], [Set_ShowHiddenDocuments], [Set_MaxRecords], [Set_ContinuousRun], [Parameters], [Status], [RunAt] " +
                "FROM [UP_Requests] WHERE [RequestGUID] = @GUID AND [RequestDate] = @Date", ("@GUID", GUID), ("@Date", Date)).Single();
            // Equal on object arrays compares types too, so Status must be the Int16 read back,
            // since an int 0 would not match; a new request starts at Status 0 with RunAt null.
            Assert.Equal(new object[] { User, "Import", "JImport", false, "V%", "C1", "C9", "U1", "U9", "R%", false, true, false, true, true, 25, true, "<P><X>1</X></P>", (short)0, DBNull.Value }, Stored);

            // The request service's outcome: one executed, one failed with its log
            foreach (var (Status, Log) in new[] { (1, "executed"), (2, "failed: no such job") })
                UPOnLine.Sql("INSERT INTO [UP_Requests] ([RequestGUID], [RequestDate], [Login], [Job], [Status], [Log]) VALUES (@GUID, @Date, @Login, 'JImport', @Status, @Log)",
                    ("@GUID", "S" + Status + m_Id), ("@Date", Date), ("@Login", User), ("@Status", Status), ("@Log", Log));
            // SuccessAlso adds executed (Status 1) rows and FailedAlso adds failed (Status 2) rows
            // to the pending ones.
            string[] Enum(bool SuccessAlso, bool FailedAlso) => Rows(UPOnLine.Services("EnumRequests", ("Company", ""), ("User", User), ("SuccessAlso", SuccessAlso), ("FailedAlso", FailedAlso)), "Request", "RequestGUID");
            // With both flags off, only the pending new request is listed, not the two seeded
            // outcomes.
            Assert.Equal(new[] { GUID }, Enum(false, false));
            Assert.Equal(new[] { GUID, "S1" + m_Id }, Enum(true, false).Order());
            Assert.Equal(new[] { GUID, "S2" + m_Id }, Enum(false, true).Order());
            // Three rows: the new request, the executed one and the failed one.
            Assert.Equal(3, Enum(true, true).Length);

            (string, object)[] Failed = { ("Company", "UPCompany1"), ("RequestGUID", "S2" + m_Id), ("RequestDate", Date) };
            Assert.Equal("failed: no such job", UPOnLine.Services("GetRequestLog", Failed).Element("Company").Element("Request").Attribute("Log").Value);
            // Retrying the failed request with a RunAt one day on should set it pending again with
            // that RunAt.
            XElement Retried = UPOnLine.Services("RetryRequest", Failed.Append(("RunAt", Date.AddDays(1))).ToArray()).Element("Company").Element("Request");
            // RunAt is answered in the sortable "s" format, so the expected value is formatted the
            // same way.
            Assert.Equal(new[] { "0", Date.AddDays(1).ToString("s") }, new[] { Retried.Attribute("Status").Value, Retried.Attribute("RunAt").Value });

            (string, object)[] Delete = { ("Company", "UPCompany1"), ("Date", Date), ("GUID", GUID) };
            Assert.Empty(UPOnLine.Log(UPOnLine.Services("DeleteRequest", Delete)));
            Assert.Equal(new[] { "Request not found." }, UPOnLine.Log(UPOnLine.Services("DeleteRequest", Delete)));
            // GetRequestLog on the deleted request reports it missing, just as the second delete
            // does.
            Assert.Equal(new[] { "Request not found." }, UPOnLine.Log(UPOnLine.Services("GetRequestLog", ("Company", "UPCompany1"), ("RequestGUID", GUID), ("RequestDate", Date))));
            // An unknown company is reported by name.
            Assert.Equal(new[] { "Unknown company 'Nowhere'." }, UPOnLine.Log(UPOnLine.Services("RetryRequest", ("Company", "Nowhere"), ("RequestGUID", GUID), ("RequestDate", Date), ("RunAt", Date))));
            // The retried request would be due tomorrow
            UPOnLine.Services("DeleteRequest", ("Company", "UPCompany1"), ("Date", Date), ("GUID", "S2" + m_Id));
        }

        [Fact]
        public void ScheduleTaskMakesARequestOfTheTask()
        {
            // A RunAt this far ahead keeps the request from falling due, so it should still be at
            // Status 0 when checked below.
            DateTime RunAt = new DateTime(2031, 1, 2, 3, 4, 5);
            UPOnLine.Sql("INSERT INTO [UP_Tasks] ([Task], [Login], [Description], [Job], [Parameters]) VALUES (@Task, 'tasker', 'Nightly', 'JNight', '<P/>')", ("@Task", "S" + m_Id));
            // ScheduleTask should copy the task's login, description, job and parameters onto a
            // new request, store FirstStepAuxParameters as AuxParameters and keep the Task name.
            XElement Request = UPOnLine.Services("ScheduleTask", ("Company", "UPCompany1"), ("Task", "S" + m_Id), ("RunAt", RunAt), ("FirstStepAuxParameters", "<Aux/>")).Element("Company").Element("Request");
            object[] Stored = UPOnLine.Sql("SELECT [Login], [Description], [Job], [Task], [Parameters], [AuxParameters], [RunAt], [Status] FROM [UP_Requests] WHERE [RequestGUID] = @GUID",
                ("@GUID", Request.Attribute("RequestGUID").Value)).Single();
            Assert.Equal(new object[] { "tasker", "Nightly", "JNight", "S" + m_Id, "<P/>", "<Aux/>", RunAt, (short)0 }, Stored);
            // An unknown task yields no request, only a log message.
            Assert.Equal(new[] { "Unknown task 'none'." }, UPOnLine.Log(UPOnLine.Services("ScheduleTask", ("Company", "UPCompany1"), ("Task", "none"), ("RunAt", RunAt), ("FirstStepAuxParameters", ""))));
        }

        /// <summary>
        /// Calls the /sync instance, whose companies file adds a company whose database cannot be
        /// reached.
        /// </summary>
        [Fact]
        public void ACompanyWhoseDatabaseDoesNotOpenIsReported()
        {
            // /sync's companies file adds UPOffline, whose SQL server does not answer
            XElement Jobs = UPOnLine.Call("/sync", "Services", "EnumJobs", ("Company", ""), ("Job", ""));
            // Single also proves that there is exactly one message; StartsWith allows the error
            // detail that follows.
            Assert.StartsWith("Database of company UPOffline not opened", Assert.Single(UPOnLine.Log(Jobs)));
            // The reachable company is still answered, so one unopened database does not stop the
            // others.
            Assert.Equal(new[] { "UPCompany1" }, Jobs.Elements("Company").Select(c => c.Attribute("name").Value));
        }

        /// <summary>
        /// Checks the Notify methods against a missing service, then takes the request service
        /// through a full control cycle.
        /// </summary>
        [Fact]
        public void ServicesAreControlledThroughTheirRegistry()
        {
            // UPNotifyHandler is not installed; UPRequestHandlerWeb is, and running (start.sh starts it)
            foreach (string Method in new[] { "GetNotifyServiceStatus", "StartNotifyService", "StopNotifyService", "PauseNotifyService", "ContinueNotifyService" })
            {
                // Only the control methods take WaitStatusMinutes; the Get method takes no
                // parameters.
                XElement Answer = Method.StartsWith("Get") ? UPOnLine.Services(Method) : UPOnLine.Services(Method, ("WaitStatusMinutes", 1));
                Assert.Equal(new[] { "Service UPNotifyHandler was not found on computer '.'." }, UPOnLine.Log(Answer));
            }
            Assert.Equal("Running", UPOnLine.Services("GetRequestServiceStatus").Element("Service").Attribute("status").Value);
            // For example, Refused("Pause") expects "Cannot pause service UPRequestHandlerWeb on
            // computer '.'.".
            string[] Refused(string Control) => new[] { "Cannot " + Control.ToLower() + " service UPRequestHandlerWeb on computer '.'." };
            // A control succeeds when the answer has no log and the Service element reports the
            // expected status.
            void Control(string Name, string Status)
            {
                XElement Answer = UPOnLine.Services(Name + "RequestService", ("WaitStatusMinutes", 1));
                Assert.Empty(UPOnLine.Log(Answer));
                Assert.Equal(Status, Answer.Element("Service").Attribute("status").Value);
            }
            // The service is already running, so Start is refused.
            Assert.Equal(Refused("Start"), UPOnLine.Log(UPOnLine.Services("StartRequestService", ("WaitStatusMinutes", 1))));

            // A stop, start, pause and continue cycle, which leaves it running; paused, it holds a due request
            Control("Stop", "Stopped");
            // A stopped service cannot be paused.
            Assert.Equal(Refused("Pause"), UPOnLine.Log(UPOnLine.Services("PauseRequestService", ("WaitStatusMinutes", 1))));
            Control("Start", "Running");
            Control("Pause", "Paused");
            // A request made while the service is paused would be due at once.
            var Request = UPRequestServiceTests.NewRequest("UPCompany1", "<P/>");
            // After six seconds, longer than a poll of the service, the paused service still
            // leaves the request pending.
            Thread.Sleep(6000);
            Assert.Equal("0", UPRequestServiceTests.Outcome("UPCompany1", Request)[0]);
            Control("Continue", "Running");
            // Once the service continues, Until polls for up to twenty seconds for the request to
            // reach Status 1; the cycle ends with the service running, as other tests in the
            // collection need.
            Assert.True(UPRequestServiceTests.Until(() => UPRequestServiceTests.Outcome("UPCompany1", Request)[0] == "1"));
        }
    }
}
