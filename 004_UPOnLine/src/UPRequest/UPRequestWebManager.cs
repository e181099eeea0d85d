/*
 * Backs the request web methods on the jobs, tasks and requests tables of the loaded companies:
 * listing them, adding a request directly or from a task, queueing one again, reading its log and
 * deleting it. Each method checks the caller's address, runs its SQL through the base
 * ExecuteOnCompanies, and appends the web log last. A request is keyed by its GUID and date. The
 * two inserting methods make both with NewGUID and NewDate and read the new row back in the same
 * batch, so the answer carries the key that RetryRequest, GetRequestLog and DeleteRequest need.
 */
using System;
using System.Collections;
using System.Xml;
using UP_OnLine.Properties;
using UPService;

namespace UPRequest
{
    /// <summary>
    /// Jobs, tasks and requests, kept in the UP_Jobs, UP_Tasks and UP_Requests tables of each company's database. The
    /// request service executes a request when it is due and writes its Status (0 to run, 1 executed, 2 failed) and Log.
    /// </summary>
    public class UPRequestWebManager : UPWebServiceManager
    {
        // What the answers tell of a request, read by the request's GUID and date
        private const string m_SelectRequest = "SELECT [RequestGUID], [RequestDate], [Login], [Description], [Job], [Task], [RunAt], [Status] FROM [dbo].[UP_Requests] ";
        /// <summary>
        /// Both parts of the key must match exactly; appended after an insert or update,
        /// m_SelectRequest plus this clause returns just the row written.
        /// </summary>
        private const string m_WhereRequest = "WHERE [RequestGUID] = @RequestGUID AND [RequestDate] = @RequestDate";

        public override string WSFolder { get { return "UP_OnLineWS"; } }

        public UPRequestWebManager(string Name, bool Verbose, System.Web.HttpRequest Request, out XmlDocument xmlResponse)
            : base(Name, Verbose, Request, out xmlResponse) { }

        /// <summary>
        /// Only companies whose database opened are kept, and ExecuteOnCompanies searches only
        /// those; the others go to aBadCompanies and the web log.
        /// </summary>
        public override void LoadCompanies(ref ArrayList aBadCompanies)
        {
            LoadDatabaseCompanies(ref aBadCompanies);
        }

        #region Web Methods
        public void EnumJobs(ref XmlDocument xmlResponse, string Company, string Job)
        {
            // A null or empty Job lists every job; with EmptyForAny true, an empty Company reads
            // each loaded company, its rows as Job elements below its Company element.
            if (WebServiceManager.IsRequestAllowed(true, this))
                ExecuteOnCompanies(ref xmlResponse, Company, true, "Job", "SELECT [Job], [Description] FROM [dbo].[UP_Jobs] WHERE (@Job = '' OR [Job] = @Job) ORDER BY [Job]",
                    "@Job", Job ?? string.Empty);
            AddWebLogToXml(ref xmlResponse);
        }

        public void EnumTasks(ref XmlDocument xmlResponse, string Company, string User)
        {
            // Same pattern as EnumJobs, filtered on the task's login.
            if (WebServiceManager.IsRequestAllowed(true, this))
                ExecuteOnCompanies(ref xmlResponse, Company, true, "Task", "SELECT [Task], [Login], [Description], [Job], [Parameters] FROM [dbo].[UP_Tasks] WHERE (@Login = '' OR [Login] = @Login) ORDER BY [Task]",
                    "@Login", User ?? string.Empty);
            AddWebLogToXml(ref xmlResponse);
        }

        /// <summary>
        /// The requests still to run, and the executed and the failed ones when asked
        /// </summary>
        public void EnumRequests(ref XmlDocument xmlResponse, string Company, string User, bool SuccessAlso, bool FailedAlso)
        {
            // Rows to run (Status 0) always come back; executed rows only with SuccessAlso, failed
            // rows only with FailedAlso. Example: SuccessAlso true and FailedAlso false returns
            // Status 0 and 1 rows, oldest RequestDate first.
            if (WebServiceManager.IsRequestAllowed(true, this))
                ExecuteOnCompanies(ref xmlResponse, Company, true, "Request", m_SelectRequest +
                    "WHERE (@Login = '' OR [Login] = @Login) AND ([Status] = 0 OR ([Status] = 1 AND @SuccessAlso = 1) OR ([Status] = 2 AND @FailedAlso = 1)) ORDER BY [RequestDate]",
                    "@Login", User ?? string.Empty, "@SuccessAlso", SuccessAlso, "@FailedAlso", FailedAlso);
            AddWebLogToXml(ref xmlResponse);
        }

        /// <summary>
        /// A request to run at once, with every parameter; the answer tells its GUID and date
        /// </summary>
        public void NewRequest(ref XmlDocument xmlResponse, string Company, string Login, string Description, string Job,
                               bool Flt_UseDefault, string Flt_ViewNameLike, string Flt_FromCategory, string Flt_ToCategory, string Flt_FromUniqueID, string Flt_ToUniqueId, string Flt_ReferenceLike,
                               bool Set_UseDefault, bool Set_HideExistingDocuments, bool Set_SkipExistingDocuments, bool Set_UpdateExistingDocuments, bool Set_ShowHiddenDocuments, int Set_MaxRecords, bool Set_ContinuousRun,
                               string Parameters)
        {
            // EmptyForAny is false, so an empty Company is reported as unknown instead of writing
            // to every company. The new key is bound to both the insert and the read-back, so the
            // Request element returned is this row.
            if (WebServiceManager.IsRequestAllowed(true, this))
                ExecuteOnCompanies(ref xmlResponse, Company, false, "Request", "INSERT INTO [dbo].[UP_Requests] ([RequestGUID], [RequestDate], [Login], [Description], [Job], " +
                    "[Flt_UseDefault], [Flt_ViewNameLike], [Flt_FromCategory], [Flt_ToCategory], [Flt_FromUniqueID], [Flt_ToUniqueId], [Flt_ReferenceLike], " +
                    "[Set_UseDefault], [Set_HideExistingDocuments], [Set_SkipExistingDocuments], [Set_UpdateExistingDocuments], [Set_ShowHiddenDocuments], [Set_MaxRecords], [Set_ContinuousRun], [Parameters]) " +
                    "VALUES (@RequestGUID, @RequestDate, @Login, @Description, @Job, @Flt_UseDefault, @Flt_ViewNameLike, @Flt_FromCategory, @Flt_ToCategory, @Flt_FromUniqueID, @Flt_ToUniqueId, @Flt_ReferenceLike, " +
                    "@Set_UseDefault, @Set_HideExistingDocuments, @Set_SkipExistingDocuments, @Set_UpdateExistingDocuments, @Set_ShowHiddenDocuments, @Set_MaxRecords, @Set_ContinuousRun, @Parameters); " +
                    m_SelectRequest + m_WhereRequest,
                    "@RequestGUID", NewGUID(), "@RequestDate", NewDate(), "@Login", Login, "@Description", Description, "@Job", Job,
                    "@Flt_UseDefault", Flt_UseDefault, "@Flt_ViewNameLike", Flt_ViewNameLike, "@Flt_FromCategory", Flt_FromCategory, "@Flt_ToCategory", Flt_ToCategory,
                    "@Flt_FromUniqueID", Flt_FromUniqueID, "@Flt_ToUniqueId", Flt_ToUniqueId, "@Flt_ReferenceLike", Flt_ReferenceLike,
                    "@Set_UseDefault", Set_UseDefault, "@Set_HideExistingDocuments", Set_HideExistingDocuments, "@Set_SkipExistingDocuments", Set_SkipExistingDocuments,
                    "@Set_UpdateExistingDocuments", Set_UpdateExistingDocuments, "@Set_ShowHiddenDocuments", Set_ShowHiddenDocuments, "@Set_MaxRecords", Set_MaxRecords,
                    "@Set_ContinuousRun", Set_ContinuousRun, "@Parameters", Parameters);
            AddWebLogToXml(ref xmlResponse);
        }

        /// <summary>
        /// Sets the request to run again at RunAt
        /// </summary>
        public void RetryRequest(ref XmlDocument xmlResponse, string Company, string RequestGUID, DateTime RequestDate, DateTime RunAt)
        {
            // Status goes back to 0, so EnumRequests lists the row as to run again. With Row set,
            // the count is rows read back: 0 means no request has that GUID and date; -1 was
            // already reported.
            if (WebServiceManager.IsRequestAllowed(true, this) &&
                ExecuteOnCompanies(ref xmlResponse, Company, false, "Request", "UPDATE [dbo].[UP_Requests] SET [Status] = 0, [RunAt] = @RunAt " + m_WhereRequest + "; " + m_SelectRequest + m_WhereRequest,
                    "@RequestGUID", RequestGUID, "@RequestDate", RequestDate, "@RunAt", RunAt) == 0)
                ReportError(Resources.requestNotFound);
            AddWebLogToXml(ref xmlResponse);
        }

        /// <summary>
        /// A request of the task's user, job and parameters, due at RunAt, with the auxiliary parameters of its first step
        /// </summary>
        public void ScheduleTask(ref XmlDocument xmlResponse, string Company, string Task, DateTime RunAt, string FirstStepAuxParameters)
        {
            // INSERT ... SELECT copies the task's login, description, job, task and parameters. An
            // unknown Task inserts no row, so the read-back finds none, the count is 0, and
            // taskUnknown is reported with the task name.
            if (WebServiceManager.IsRequestAllowed(true, this) &&
                ExecuteOnCompanies(ref xmlResponse, Company, false, "Request", "INSERT INTO [dbo].[UP_Requests] ([RequestGUID], [RequestDate], [Login], [Description], [Job], [Task], [Parameters], [AuxParameters], [RunAt]) " +
                    "SELECT @RequestGUID, @RequestDate, [Login], [Description], [Job], [Task], [Parameters], @AuxParameters, @RunAt FROM [dbo].[UP_Tasks] WHERE [Task] = @Task; " + m_SelectRequest + m_WhereRequest,
                    "@RequestGUID", NewGUID(), "@RequestDate", NewDate(), "@Task", Task, "@AuxParameters", FirstStepAuxParameters, "@RunAt", RunAt) == 0)
                ReportError(string.Format(Resources.taskUnknown, Task));
            AddWebLogToXml(ref xmlResponse);
        }

        public void GetRequestLog(ref XmlDocument xmlResponse, string Company, string RequestGUID, DateTime RequestDate)
        {
            // Answers only the key, Status and Log; no matching row gives a count of 0 and
            // requestNotFound.
            if (WebServiceManager.IsRequestAllowed(true, this) &&
                ExecuteOnCompanies(ref xmlResponse, Company, false, "Request", "SELECT [RequestGUID], [RequestDate], [Status], [Log] FROM [dbo].[UP_Requests] " + m_WhereRequest,
                    "@RequestGUID", RequestGUID, "@RequestDate", RequestDate) == 0)
                ReportError(Resources.requestNotFound);
            AddWebLogToXml(ref xmlResponse);
        }

        public void DeleteRequest(ref XmlDocument xmlResponse, string Company, DateTime Date, string GUID)
        {
            // Takes the date before the GUID, unlike RetryRequest and GetRequestLog; with no Row,
            // only the web log is added to the response.
            if (WebServiceManager.IsRequestAllowed(true, this) &&
                ExecuteOnCompanies(ref xmlResponse, Company, false, null, "DELETE FROM [dbo].[UP_Requests] " + m_WhereRequest,
                    "@RequestGUID", GUID, "@RequestDate", Date) == 0)
                ReportError(Resources.requestNotFound);
            AddWebLogToXml(ref xmlResponse);
        }
        #endregion Web Methods

        /// <summary>
        /// A fresh GUID in hyphenated hex text with upper-case letters.
        /// </summary>
        private static string NewGUID()
        {
            return Guid.NewGuid().ToString().ToUpper();
        }

        // Whole seconds, so that the date read back in an answer finds the request again
        private static DateTime NewDate()
        {
            // Read once, so the remainder and the subtraction use the same instant.
            DateTime Now = DateTime.Now;
            // Drops the ticks past the whole second: at 10:15:30.7 the remainder is 7,000,000 of
            // the 10,000,000 ticks per second, leaving 10:15:30.0.
            return Now.AddTicks(-(Now.Ticks % TimeSpan.TicksPerSecond));
        }
    }
}
