using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using UP_OnLine.Properties;
using UPData;
using UPService.UPOnLineComponents;

namespace UPService
{
    /// <summary>
    /// Decides whether the caller may use the web services: its address must be one of the AllowedAddresses setting
    /// (comma separated, * for any; this machine when the setting is missing).
    /// </summary>
    public class WebServiceManager
    {
        private string m_Address;

        public WebServiceManager(string Address)
        {
            m_Address = Address;
        }

        public bool IsRequestAllowed(bool ReportIfFails, UPWebServiceManager Manager)
        {
            foreach (string Allowed in Manager.GetApplicationSetting("AllowedAddresses", false, "127.0.0.1,::1").Split(','))
                if (Allowed.Trim() == "*" || string.Compare(Allowed.Trim(), m_Address, true) == 0)
                    return true;
            if (ReportIfFails)
                Manager.ReportError(string.Format(Resources.requestNotAllowed, m_Address));
            return false;
        }
    }

    /// <summary>
    /// Base of the UP_OnLine web service managers: the response document, the web log that the answers carry, the
    /// companies of the UP_OnLine folder, the sign-in and TB session on the ERP server, and the control of services.
    /// </summary>
    public abstract class UPWebServiceManager
    {
        private string m_Name;
        private bool m_Verbose;
        private List<UPCompany> m_Companies = new List<UPCompany>();
        private XmlDocument m_WebLog = new XmlDocument();
        private string m_LoginToken;
        private string m_TBToken;

        public WebServiceManager WebServiceManager { get; }

        /// <summary>
        /// Folder of the web service, the source of its log entries
        /// </summary>
        public abstract string WSFolder { get; }

        /// <summary>
        /// Token of the TB session that DoCreateTb opened
        /// </summary>
        public string TBToken { get { return m_TBToken; } }

        protected UPWebServiceManager(string Name, bool Verbose, HttpRequest Request, out XmlDocument xmlResponse)
        {
            m_Name = Name;
            m_Verbose = Verbose;
            WebServiceManager = new WebServiceManager(Request.UserHostAddress);
            m_WebLog.AppendChild(m_WebLog.CreateElement("WebLog"));

            // The response root is named after the web service, the answers are added below it
            xmlResponse = new XmlDocument();
            xmlResponse.AppendChild(xmlResponse.CreateElement(Name));
        }

        /// <summary>
        /// Loads the companies whose database opens; the others go to aBadCompanies
        /// </summary>
        public abstract void LoadCompanies(ref ArrayList aBadCompanies);

        #region Settings and companies
        /// <summary>
        /// Value of an appSettings key of web.config, Default when it is missing (reported when ReportIfFails)
        /// </summary>
        public string GetApplicationSetting(string Key, bool ReportIfFails, string Default)
        {
            string Value = ConfigurationManager.AppSettings[Key];
            if (!string.IsNullOrWhiteSpace(Value))
                return Value;
            if (ReportIfFails)
                ReportError(string.Format(Resources.settingMissing, Key));
            return Default;
        }

        // The companies file of the UP_OnLine folder (UPOnLineFolder setting, relative to the web service's folder)
        private UPCompany[] ReadCompanies()
        {
            string Folder = GetApplicationSetting("UPOnLineFolder", true, null);
            return Folder == null ? new UPCompany[0] : UPCompany.Load(Path.Combine(HttpRuntime.AppDomainAppPath, Folder));
        }

        // The named company of the companies file; an unknown one is reported
        private UPCompany FindCompany(string Company)
        {
            try
            {
                UPCompany Found = ReadCompanies().FirstOrDefault(c => string.Compare(c.name, Company, true) == 0);
                if (Found == null)
                    ReportError(string.Format(Resources.companyUnknown, Company));
                return Found;
            }
            catch (Exception ex)
            {
                ReportException(ex);
                return null;
            }
        }

        private SqlConnection OpenDatabase(UPCompany Company)
        {
            SqlConnection Connection = Company.sql != null ? Company.sql.NewSQLConnection() : null;
            if (Connection == null)
                throw new InvalidOperationException(Resources.companyNoDatabase);
            try
            {
                Connection.Open();
            }
            catch (Exception)
            {
                Connection.Dispose();
                throw;
            }
            return Connection;
        }

        /// <summary>
        /// Keeps the companies whose database opens; the others go to aBadCompanies and are reported
        /// </summary>
        protected void LoadDatabaseCompanies(ref ArrayList aBadCompanies)
        {
            foreach (UPCompany Company in ReadCompanies())
            {
                try
                {
                    OpenDatabase(Company).Dispose();
                    m_Companies.Add(Company);
                }
                catch (Exception ex)
                {
                    aBadCompanies.Add(Company.name);
                    ReportError(string.Format(Resources.companyBadDatabase, Company.name, ex.Message));
                }
            }
        }

        /// <summary>
        /// Runs the SQL, with the parameters given as name, value pairs, on the loaded company named Company (on every
        /// loaded one when Company is empty and EmptyForAny). When Row is given, the rows read become elements of
        /// that name, their columns attributes, below a Company element of the response.
        /// </summary>
        /// <returns>Returns the rows read or affected; -1 when no company matched or the SQL failed</returns>
        protected int ExecuteOnCompanies(ref XmlDocument xmlResponse, string Company, bool EmptyForAny, string Row, string SQL, params object[] Parameters)
        {
            bool Any = EmptyForAny && string.IsNullOrEmpty(Company);
            List<UPCompany> Companies = m_Companies.Where(c => Any || string.Compare(c.name, Company, true) == 0).ToList();
            if (Companies.Count == 0 && !Any)
                ReportError(string.Format(Resources.companyUnknown, Company));
            int Count = Companies.Count == 0 ? -1 : 0;
            foreach (UPCompany Found in Companies)
            {
                try
                {
                    if (Row == null)
                    {
                        Count += UPDatabase.Execute(Found, SQL, null, Parameters);
                        continue;
                    }
                    XmlDocument Document = xmlResponse;
                    XmlElement xmlCompany = Document.CreateElement("Company");
                    xmlCompany.SetAttribute("name", Found.name);
                    UPDatabase.Execute(Found, SQL, Reader =>
                    {
                        XmlElement xmlRow = (XmlElement)xmlCompany.AppendChild(Document.CreateElement(Row));
                        for (int f = 0; f < Reader.FieldCount; f++)
                            if (!Reader.IsDBNull(f))
                                xmlRow.SetAttribute(Reader.GetName(f), Reader.GetValue(f) is DateTime Date ?
                                    XmlConvert.ToString(Date, XmlDateTimeSerializationMode.Unspecified) : Convert.ToString(Reader.GetValue(f), CultureInfo.InvariantCulture));
                        Count++;
                    }, Parameters);
                    Document.DocumentElement.AppendChild(xmlCompany);
                }
                catch (Exception ex)
                {
                    ReportException(ex);
                    Count = -1;
                }
            }
            return Count;
        }

        public void GetSQLDatabase(ref XmlDocument xmlResponse, string Company)
        {
            if (WebServiceManager.IsRequestAllowed(true, this))
            {
                UPCompany Found = FindCompany(Company);
                if (Found != null && Found.sql != null)
                {
                    XmlElement Database = (XmlElement)xmlResponse.DocumentElement.AppendChild(xmlResponse.CreateElement("SQLDatabase"));
                    Database.SetAttribute("server", Found.sql.server);
                    Database.SetAttribute("database", Found.sql.database);
                }
            }
            // Data's web method adds no web log of its own
            AddWebLogToXml(ref xmlResponse);
        }
        #endregion Settings and companies

        #region ERP server
        /// <summary>
        /// Signs the user in to the ERP server (ERPServer setting) on the subscription of the company
        /// </summary>
        /// <param name="Password">Password in the K2ServiceManager.EncryptConfigValue form</param>
        public bool DoLogin(string Company, string Login, string Password, string Application, string Function)
        {
            UPCompany Found = FindCompany(Company);
            if (Found != null)
                m_LoginToken = CallERPServer("login", true, "user", Login, "password", Password, "subscription", Found.subscription, "application", Application, "function", Function);
            return m_LoginToken != null;
        }

        /// <summary>
        /// Opens the TB session of the signed-in user at the application date
        /// </summary>
        public bool DoCreateTb(DateTime AppDate)
        {
            m_TBToken = CallERPServer("tb/create", true, "date", AppDate.ToString("s", CultureInfo.InvariantCulture));
            return m_TBToken != null;
        }

        public void DoCloseTb(bool ReportIfFails)
        {
            if (m_TBToken != null)
                CallERPServer("tb/close", ReportIfFails, "token", m_TBToken);
            m_TBToken = null;
        }

        public void DoLogout(bool ReportIfFails)
        {
            if (m_LoginToken != null)
                CallERPServer("logout", ReportIfFails);
            m_LoginToken = null;
        }

        /// <summary>
        /// Client of the ERP server's UP_OnLine component; null (reported) without the ERPServer setting
        /// </summary>
        public UP_OnLineComponentsClient GetUPOnLineComponents()
        {
            string Server = GetApplicationSetting("ERPServer", true, null);
            if (Server == null)
                return null;
            return new UP_OnLineComponentsClient(new BasicHttpBinding() { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(Server.TrimEnd('/') + "/UP_OnLineComponents"));
        }

        // Posts the name, value pairs to the ERP server's action, with the login token when signed in. Returns the token
        // of the answer ("" when it has none), or null when the call failed (reported when ReportIfFails).
        private string CallERPServer(string Action, bool ReportIfFails, params string[] Values)
        {
            string Server = GetApplicationSetting("ERPServer", ReportIfFails, null);
            if (Server == null)
                return null;
            try
            {
                NameValueCollection Form = new NameValueCollection();
                for (int i = 0; i < Values.Length; i += 2)
                    Form.Add(Values[i], Values[i + 1]);
                XmlDocument Answer = new XmlDocument();
                using (WebClient Client = new WebClient())
                {
                    if (m_LoginToken != null)
                        Client.Headers[HttpRequestHeader.Authorization] = m_LoginToken;
                    Answer.LoadXml(Encoding.UTF8.GetString(Client.UploadValues(Server.TrimEnd('/') + "/" + Action, Form)));
                }
                if (Answer.DocumentElement.GetAttribute("result") == "true")
                    return Answer.DocumentElement.GetAttribute("token");
                if (ReportIfFails)
                    ReportError(Answer.DocumentElement.GetAttribute("message"));
            }
            catch (Exception ex)
            {
                if (ReportIfFails)
                    ReportException(ex);
            }
            return null;
        }
        #endregion ERP server

        #region Services
        public void GetServiceStatus(ref XmlDocument xmlResponse, string Name)
        {
            ControlService(ref xmlResponse, Name, null, ServiceControllerStatus.Running, 0);
        }

        public void StartService(ref XmlDocument xmlResponse, string Name, int WaitStatusMinutes)
        {
            ControlService(ref xmlResponse, Name, s => s.Start(), ServiceControllerStatus.Running, WaitStatusMinutes);
        }

        public void StopService(ref XmlDocument xmlResponse, string Name, int WaitStatusMinutes)
        {
            ControlService(ref xmlResponse, Name, s => s.Stop(), ServiceControllerStatus.Stopped, WaitStatusMinutes);
        }

        public void PauseService(ref XmlDocument xmlResponse, string Name, int WaitStatusMinutes)
        {
            ControlService(ref xmlResponse, Name, s => s.Pause(), ServiceControllerStatus.Paused, WaitStatusMinutes);
        }

        public void ContinueService(ref XmlDocument xmlResponse, string Name, int WaitStatusMinutes)
        {
            ControlService(ref xmlResponse, Name, s => s.Continue(), ServiceControllerStatus.Running, WaitStatusMinutes);
        }

        // Sends the control to the service, waits up to WaitStatusMinutes for the status it leads to, and answers the
        // service's status. A service that is not installed, or that refuses the control, is reported.
        private void ControlService(ref XmlDocument xmlResponse, string Name, Action<ServiceController> Control, ServiceControllerStatus Status, int WaitStatusMinutes)
        {
            if (WebServiceManager.IsRequestAllowed(true, this))
            {
                try
                {
                    ServiceController Service = new ServiceController(Name);
                    if (Control != null)
                    {
                        Control(Service);
                        if (WaitStatusMinutes > 0)
                            Service.WaitForStatus(Status, TimeSpan.FromMinutes(WaitStatusMinutes));
                    }
                    XmlElement xmlService = xmlResponse.CreateElement("Service");
                    xmlService.SetAttribute("name", Name);
                    xmlService.SetAttribute("status", Service.Status.ToString());
                    xmlResponse.DocumentElement.AppendChild(xmlService);
                }
                catch (Exception ex)
                {
                    ReportException(ex);
                }
            }
            AddWebLogToXml(ref xmlResponse);
        }
        #endregion Services

        #region Web log
        public void ReportInformation(string Message, int EventID, bool VerboseOnly)
        {
            if (!VerboseOnly || m_Verbose)
                AddToWebLog("Information", Message).SetAttribute("id", EventID.ToString());
        }

        public void ReportError(string Message)
        {
            AddToWebLog("Error", Message);
        }

        public void ReportException(Exception ex)
        {
            // A task's or a wrapped exception is told by the innermost one
            Exception Inner = ex.GetBaseException();
            AddToWebLog("Exception", Inner.Message).SetAttribute("type", Inner.GetType().FullName);
        }

        public void ReportTaskNotCompleted(Task Task, string Method)
        {
            ReportError(string.Format(Resources.taskNotCompleted, Method, Task.Status));
        }

        public void AddWebLogToXml(ref XmlDocument xmlResponse)
        {
            xmlResponse.DocumentElement.AppendChild(xmlResponse.ImportNode(m_WebLog.DocumentElement, true));
        }

        // Adds the entry to the web log and writes it to the host's log (fastcgi-mono-server's output)
        private XmlElement AddToWebLog(string Type, string Message)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + WSFolder + " " + m_Name + " " + Type + ": " + Message);
            XmlElement Entry = (XmlElement)m_WebLog.DocumentElement.AppendChild(m_WebLog.CreateElement(Type));
            Entry.InnerText = Message ?? string.Empty;
            return Entry;
        }
        #endregion Web log
    }
}
