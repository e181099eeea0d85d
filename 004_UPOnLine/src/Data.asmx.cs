/*
 * Exposes three SOAP web methods that each build a UPDataWebManager for the current HTTP request,
 * let it fill an XML response document, and return that document. Every method runs the same
 * sequence: InitManager, a call into the manager guarded on the response, then FinalizeManager.
 */
using System;
using System.Web.Services;
using System.Xml;
using UPService;

namespace UP_OnLine
{
    [WebService(Namespace = "http://www.vendor.example/SpeedUP")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Data : System.Web.Services.WebService
    {
        /// <summary>
        /// Set by InitManager and cleared by FinalizeManager; the web methods read it only between
        /// those two calls.
        /// </summary>
        private UPDataWebManager m_WebServiceManager;

        // Common methods
        protected void InitManager(System.Web.HttpRequest Request, out XmlDocument xmlResponse)
        {
            // Dropping any earlier manager first means a repeated InitManager on the same instance
            // never keeps the old one.
            FinalizeManager();
            // The manager's constructor hands back the response document through xmlResponse; a
            // null document makes the callers skip the operation.
            m_WebServiceManager = new UPDataWebManager(GetType().Namespace, Properties.Settings.Default.LogVerbose, Request, out xmlResponse);
        }

        protected void FinalizeManager()
        {
            m_WebServiceManager = null;
        }

        [WebMethod]
        public XmlDocument GetSQLDatabase(string Company)
        {
            XmlDocument xmlResponse;

            InitManager(System.Web.HttpContext.Current.Request, out xmlResponse);
            // Only Company reaches the manager here; this method takes no user or password.
            if (m_WebServiceManager != null && xmlResponse != null)
                m_WebServiceManager.GetSQLDatabase(ref xmlResponse, Company);

            FinalizeManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument QueryView(string Company, string User, string Password, string Code)
        {
            XmlDocument xmlResponse;

            InitManager(System.Web.HttpContext.Current.Request, out xmlResponse);
            // DateTime.Now is the application date, so the query sees the server's local time at
            // the moment of the call.
            if (m_WebServiceManager != null && xmlResponse != null)
                m_WebServiceManager.QueryView(ref xmlResponse, Company, User, Password, DateTime.Now, Code);

            FinalizeManager();
            return xmlResponse;
        }

        [WebMethod]
        public XmlDocument QueryFunction(string Company, string User, string Password, string Code, string Parameters)
        {
            XmlDocument xmlResponse;

            InitManager(System.Web.HttpContext.Current.Request, out xmlResponse);
            if (m_WebServiceManager != null && xmlResponse != null)
                m_WebServiceManager.QueryFunction(ref xmlResponse, Company, User, Password, DateTime.Now, Code, Parameters);

            FinalizeManager();
            return xmlResponse;
        }
    }
}
