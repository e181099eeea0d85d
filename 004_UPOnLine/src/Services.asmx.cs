/*
 * Exposes two groups of SOAP web methods in one class: the notify group drives a
 * UPNotifyWebManager and the request group a UPRequestWebManager, each built per call for the
 * current HTTP request. Every web method runs the same sequence: an Init method creates the
 * manager and obtains the response document, the manager's operation fills that document when both
 * exist, and a Finalize method clears the field before the document is returned. Service-control
 * methods pass false to Init, while methods that list, create, retry, schedule or delete records
 * pass true so the manager first loads its companies.
 */
using System;
using System.Collections;
using System.Web.Services;
using System.Xml;
using UPNotify;
using UPRequest;
using UPService;

namespace UP_OnLine
{
    [WebService(Namespace = "http://www.vendor.example/SpeedUP")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Services : System.Web.Services.WebService
    {
        /// <summary>
        /// Holds the notify manager only between InitNotifyManager and FinalizeNotifyManager; every
        /// notify web method sets and clears it within one call.
        /// </summary>
        private UPNotifyWebManager m_NotifyWebManager;
        /// <summary>
        /// Same lifetime rule, managed by InitRequestManager and FinalizeRequestManager; neither
        /// group's methods touch the other group's field.
        /// </summary>
        private UPRequestWebManager m_RequestWebManager;

        // NOTIFY
        // Common methods
        // ws
        protected void InitNotifyManager(bool bLoadCompanies, System.Web.HttpRequest Request, out XmlDocument xmlResponse)
        {
            // Clearing first ensures a manager left from an earlier call on this instance is not
            // reused.
            FinalizeNotifyManager();
            m_NotifyWebManager = new UPNotifyWebManager(GetType().Namespace, Properties.Settings.Default.LogVerbose, Request, out xmlResponse);

            // Companies load only when the caller asked for them, the manager and response exist,
            // and IsRequestAllowed passes with false as its first argument; the data manager's
            // queries pass true there instead.
            if (bLoadCompanies && m_NotifyWebManager != null && xmlResponse != null && m_NotifyWebManager.WebServiceManager.IsRequestAllowed(false, m_NotifyWebManager))
            {
                // An exception from loading is passed to ReportException and swallowed, so the web
                // method still runs its operation afterwards with the same response document.
                try
                {
                    // LoadCompanies fills this list with companies that failed to load, but
                    // nothing here inspects it, so a partial load still lets the method continue.
                    ArrayList aBadCompanies = new ArrayList();
                    m_NotifyWebManager.LoadCompanies(ref aBadCompanies);
                }
                catch (Exception ex)
                {
                    // reportIfFails
                    m_NotifyWebManager.ReportException(ex);
                }
            }
        }

        // ws
        protected void FinalizeNotifyManager()
        {
            m_NotifyWebManager = null;
        }


        [WebMethod]
        public XmlDocument GetNotifyServiceStatus()
        {
            XmlDocument xmlResponse;

            // Passing false skips company loading; the status call takes only the service name.
            InitNotifyManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            // "UPNotifyHandler" is the name every notify service-control method passes; changing
            // it in one method alone would make status, start, stop, pause and continue address
            // different services.
            if (m_NotifyWebManager != null && xmlResponse != null)
                m_NotifyWebManager.GetServiceStatus(ref xmlResponse, "UPNotifyHandler");

            FinalizeNotifyManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument StartNotifyService(int WaitStatusMinutes)
        {
            XmlDocument xmlResponse;

            // WaitStatusMinutes is forwarded unchanged; no range check happens here, so zero or
            // negative values reach StartService as given.
            InitNotifyManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_NotifyWebManager != null && xmlResponse != null)
                m_NotifyWebManager.StartService(ref xmlResponse, "UPNotifyHandler", WaitStatusMinutes);

            FinalizeNotifyManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument StopNotifyService(int WaitStatusMinutes)
        {
            XmlDocument xmlResponse;

            InitNotifyManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_NotifyWebManager != null && xmlResponse != null)
                m_NotifyWebManager.StopService(ref xmlResponse, "UPNotifyHandler", WaitStatusMinutes);

            FinalizeNotifyManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument PauseNotifyService(int WaitStatusMinutes)
        {
            XmlDocument xmlResponse;

            // Pause and continue follow the same guard and pass the same service name and wait
            // value as start and stop.
            InitNotifyManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_NotifyWebManager != null && xmlResponse != null)
                m_NotifyWebManager.PauseService(ref xmlResponse, "UPNotifyHandler", WaitStatusMinutes);

            FinalizeNotifyManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument ContinueNotifyService(int WaitStatusMinutes)
        {
            XmlDocument xmlResponse;

            InitNotifyManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_NotifyWebManager != null && xmlResponse != null)
                m_NotifyWebManager.ContinueService(ref xmlResponse, "UPNotifyHandler", WaitStatusMinutes);

            FinalizeNotifyManager();
            return xmlResponse;
        }


        /// <summary>
        /// Per the description, an empty Company or User widens the listing to all of them; both
        /// strings reach EnumNotifies unchanged.
        /// </summary>
        [WebMethod(Description = "Company: empty for any; User = empy for any")]
        public XmlDocument EnumNotifies(string Company, string User)
        {
            XmlDocument xmlResponse;

            // True here makes the manager load its companies before EnumNotifies runs, provided
            // IsRequestAllowed passes.
            InitNotifyManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_NotifyWebManager != null && xmlResponse != null)
                m_NotifyWebManager.EnumNotifies(ref xmlResponse, Company, User);

            FinalizeNotifyManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument DeleteNotify(string Company, string User, DateTime Date, string GUID)
        {
            XmlDocument xmlResponse;

            // DeleteNotify receives Company, User, Date and GUID exactly as given; the GUID stays
            // a string and is not parsed here.
            InitNotifyManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_NotifyWebManager != null && xmlResponse != null)
                m_NotifyWebManager.DeleteNotify(ref xmlResponse, Company, User, Date, GUID);

            FinalizeNotifyManager();
            return xmlResponse;
        }

        // REQUEST
        // Common methods
        // ws
        protected void InitRequestManager(bool bLoadCompanies, System.Web.HttpRequest Request, out XmlDocument xmlResponse)
        {
            // Mirrors InitNotifyManager step for step, including dropping the previous manager and
            // reporting then swallowing load failures.
            FinalizeRequestManager();
            m_RequestWebManager = new UPRequestWebManager(GetType().Namespace, Properties.Settings.Default.LogVerbose, Request, out xmlResponse);

            if (bLoadCompanies && m_RequestWebManager != null && xmlResponse != null && m_RequestWebManager.WebServiceManager.IsRequestAllowed(false, m_RequestWebManager))
            {
                try
                {
                    ArrayList aBadCompanies = new ArrayList();
                    m_RequestWebManager.LoadCompanies(ref aBadCompanies);
                }
                catch (Exception ex)
                {
                    // reportIfFails
                    m_RequestWebManager.ReportException(ex);
                }
            }
        }

        // ws
        protected void FinalizeRequestManager()
        {
            m_RequestWebManager = null;
        }


        /// <summary>
        /// "UPRequestHandlerWeb" names the background service, as the request service installs itself.
        /// All five request service-control methods must use the same string.
        /// </summary>
        [WebMethod]
        public XmlDocument GetRequestServiceStatus()
        {
            XmlDocument xmlResponse;

            InitRequestManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.GetServiceStatus(ref xmlResponse, "UPRequestHandlerWeb");

            FinalizeRequestManager();
            return xmlResponse;
        }
        [WebMethod]
        public XmlDocument StartRequestService(int WaitStatusMinutes)
        {
            XmlDocument xmlResponse;

            // Start, stop, pause and continue forward WaitStatusMinutes unchanged, so its meaning
            // and any limit are decided by the request manager.
            InitRequestManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.StartService(ref xmlResponse, "UPRequestHandlerWeb", WaitStatusMinutes);

            FinalizeRequestManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument StopRequestService(int WaitStatusMinutes)
        {
            XmlDocument xmlResponse;

            InitRequestManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.StopService(ref xmlResponse, "UPRequestHandlerWeb", WaitStatusMinutes);

            FinalizeRequestManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument PauseRequestService(int WaitStatusMinutes)
        {
            XmlDocument xmlResponse;

            InitRequestManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.PauseService(ref xmlResponse, "UPRequestHandlerWeb", WaitStatusMinutes);

            FinalizeRequestManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument ContinueRequestService(int WaitStatusMinutes)
        {
            XmlDocument xmlResponse;

            InitRequestManager(false, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.ContinueService(ref xmlResponse, "UPRequestHandlerWeb", WaitStatusMinutes);

            FinalizeRequestManager();
            return xmlResponse;
        }


        /// <summary>
        /// This listing filters by Job rather than by User; empty strings are passed along as
        /// given.
        /// </summary>
        [WebMethod(Description = "Company: empty for any, Job: empty for any")]
        public XmlDocument EnumJobs(string Company, string Job)
        {
            XmlDocument xmlResponse;

            InitRequestManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.EnumJobs(ref xmlResponse, Company, Job);

            FinalizeRequestManager();
            return xmlResponse;
        }

        [WebMethod(Description = "Company: empty for any; User = empy for any")]
        public XmlDocument EnumTasks(string Company, string User)
        {
            XmlDocument xmlResponse;

            InitRequestManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.EnumTasks(ref xmlResponse, Company, User);

            FinalizeRequestManager();
            return xmlResponse;
        }

        /// <summary>
        /// SuccessAlso and FailedAlso are two independent flags, and all four combinations reach
        /// EnumRequests unchanged.
        /// </summary>
        [WebMethod(Description = "Company: empty for any; User = empy for any")]
        public XmlDocument EnumRequests(string Company, string User, bool SuccessAlso, bool FailedAlso)
        {
            XmlDocument xmlResponse;

            InitRequestManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.EnumRequests(ref xmlResponse, Company, User, SuccessAlso, FailedAlso);

            FinalizeRequestManager();
            return xmlResponse;
        }

        /// <summary>
        /// All nineteen arguments are forwarded in declaration order, with the Flt_ and Set_ groups
        /// each carrying their own UseDefault flag; renaming or reordering a parameter changes the
        /// SOAP message clients send, so the signature and the manager call must change together.
        /// </summary>
        [WebMethod]
        public XmlDocument NewRequest(string Company, string Login, string Description, string Job,
                                      bool Flt_UseDefault, string Flt_ViewNameLike, string Flt_FromCategory, string Flt_ToCategory, string Flt_FromUniqueID, string Flt_ToUniqueId, string Flt_ReferenceLike,
                                      bool Set_UseDefault, bool Set_HideExistingDocuments, bool Set_SkipExistingDocuments, bool Set_UpdateExistingDocuments, bool Set_ShowHiddenDocuments, int Set_MaxRecords, bool Set_ContinuousRun,
                                      string Parameters)
        {
            XmlDocument xmlResponse;

            InitRequestManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.NewRequest(ref xmlResponse, Company, Login, Description, Job,
                                                                Flt_UseDefault, Flt_ViewNameLike, Flt_FromCategory, Flt_ToCategory, Flt_FromUniqueID, Flt_ToUniqueId, Flt_ReferenceLike,
                                                                Set_UseDefault, Set_HideExistingDocuments, Set_SkipExistingDocuments, Set_UpdateExistingDocuments, Set_ShowHiddenDocuments, Set_MaxRecords, Set_ContinuousRun,
                                                                Parameters);

            FinalizeRequestManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument RetryRequest(string Company, string RequestGUID, DateTime RequestDate, DateTime RunAt)
        {
            XmlDocument xmlResponse;

            // The request is located by Company, RequestGUID and RequestDate; RunAt is forwarded
            // with no check here against the current time.
            InitRequestManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.RetryRequest(ref xmlResponse, Company, RequestGUID, RequestDate, RunAt);

            FinalizeRequestManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument ScheduleTask(string Company, string Task, DateTime RunAt, string FirstStepAuxParameters)
        {
            XmlDocument xmlResponse;

            // FirstStepAuxParameters is forwarded as an uninterpreted string; ScheduleTask decides
            // how it is used.
            InitRequestManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.ScheduleTask(ref xmlResponse, Company, Task, RunAt, FirstStepAuxParameters);

            FinalizeRequestManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument GetRequestLog(string Company, string RequestGUID, DateTime RequestDate)
        {
            XmlDocument xmlResponse;

            // As with RetryRequest, the log lookup takes both the GUID and the date of the
            // request.
            InitRequestManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.GetRequestLog(ref xmlResponse, Company, RequestGUID, RequestDate);

            FinalizeRequestManager();
            return xmlResponse;
        }


        [WebMethod]
        public XmlDocument DeleteRequest(string Company, DateTime Date, string GUID)
        {
            XmlDocument xmlResponse;

            // Date comes before GUID in both this signature and the DeleteRequest call, unlike
            // RetryRequest and GetRequestLog where the GUID comes first; keep each order when
            // editing.
            InitRequestManager(true, System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_RequestWebManager != null && xmlResponse != null)
                m_RequestWebManager.DeleteRequest(ref xmlResponse, Company, Date, GUID);

            FinalizeRequestManager();
            return xmlResponse;
        }

    }
}
