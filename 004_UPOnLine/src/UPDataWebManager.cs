/*
 * Implements the data web service's two queries on top of UPWebServiceManager: a view or a
 * function is queried by code and the XML it returns is merged into the caller's response
 * document. Each public operation checks IsRequestAllowed, logs in with the encrypted password,
 * calls DoCreateTb for the application date, runs the query, then calls DoCloseTb and DoLogout
 * before appending the web log. The query helpers choose a synchronous or task-based call on
 * UP_OnLineComponentsClient from the UPOnLineAsync setting; both paths attach returned XML under
 * the response's root element and signal failure by reporting it and returning false.
 */
using K2Service;
using System;
using System.Collections;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml;
using UPService;
using UPService.UPOnLineComponents;

namespace UP_OnLine
{
    public class UPDataWebManager : UPWebServiceManager
    {
        public override string WSFolder { get { return "UP_OnLineWS"; } }

        public UPDataWebManager(string Name, bool Verbose, System.Web.HttpRequest Request, out XmlDocument xmlResponse) 
            : base(Name, Verbose, Request, out xmlResponse) { }

        /// <summary>
        /// Overridden to do nothing, so a company load on this manager leaves aBadCompanies
        /// untouched.
        /// </summary>
        public override void LoadCompanies(ref ArrayList aBadCompanies) { }

        #region Web Methods
        public void QueryView(ref XmlDocument xmlResponse, string Company, string Login, string Password, DateTime AppDate, string Code)
        {
            // When the check fails, the method goes straight to AddWebLogToXml without logging in.
            if (WebServiceManager.IsRequestAllowed(true, this))
            {
                // DoLogin receives only the encrypted form of the password; the two literal
                // strings are passed as they stand.
                if (DoLogin(Company, Login, K2ServiceManager.EncryptConfigValue(Password), "UPie", "fnUP_OnLine"))
                {
                    if (DoCreateTb(AppDate))
                    {
                        if (DoQueryView(Code, ref xmlResponse))
                            ReportInformation(Properties.Resources.viewQueried, 272, true);
                    }
                    // Closing and logging out run whenever login succeeded, even if DoCreateTb or
                    // the query failed, and DoCloseTb must come before DoLogout.
                    DoCloseTb(false);
                    DoLogout(false);
                }
            }
            // The web log is appended on every path through this method, including a refused
            // request or failed login.
            AddWebLogToXml(ref xmlResponse);
        }

        public void QueryFunction(ref XmlDocument xmlResponse, string Company, string Login, string Password, DateTime AppDate, string Code, string Parameters)
        {
            if (WebServiceManager.IsRequestAllowed(true, this))
            {
                if (DoLogin(Company, Login, K2ServiceManager.EncryptConfigValue(Password), "UPie", "fnUP_OnLine"))
                {
                    if (DoCreateTb(AppDate))
                    {
                        if (DoQueryFunction(Code, Parameters, ref xmlResponse))
                            ReportInformation(Properties.Resources.functionQueried, 273, true);
                    }
                    DoCloseTb(false);
                    DoLogout(false);
                }
            }
            AddWebLogToXml(ref xmlResponse);
        }
        #endregion Web Methods

        private bool DoQueryView(string Code, ref XmlDocument Xml)
        {
            bool bAsync = false;
            // An unparseable value leaves bAsync false, so "yes" selects the synchronous call
            // while "True" or "true" selects the task-based one.
            bool.TryParse(GetApplicationSetting("UPOnLineAsync", false, "True"), out bAsync);
            if (bAsync)
                return DoQueryViewAsync(Code, ref Xml);
            else
                return DoQueryViewSync(Code, ref Xml);
        }

        private bool DoQueryViewSync(string Code, ref XmlDocument Xml)
        {
            bool bResult = false;

            UP_OnLineComponentsClient iFace = GetUPOnLineComponents();
            if (iFace != null)
            {
                string Detail = string.Empty, ErrorMessage = string.Empty;
                TBHeaderInfo Header = new TBHeaderInfo();
                // The header carries TBToken; these helpers run only after DoLogin and DoCreateTb
                // have succeeded in the public operation.
                Header.AuthToken = TBToken;
                // FaultException<TBSoapFault> must stay ahead of FaultException, because C#
                // rejects a catch placed after one for its base type; every branch reports the
                // exception and returns false.
                try
                {
                    // Detail and ErrorMessage start empty and are filled by the remote call
                    // through ref arguments.
                    bResult = iFace.UP_OnLineWeb_QueryView(ref Header, Code, ref Detail, ref ErrorMessage);

                    // detail
                    if (!string.IsNullOrWhiteSpace(Detail))
                    {
                        // Detail is parsed as XML content, so malformed text throws and ends in
                        // the general catch with false; appending under DocumentElement requires
                        // the response to already have a root element.
                        XmlDocumentFragment Fragment = Xml.CreateDocumentFragment();
                        Fragment.InnerXml = Detail;
                        Xml.DocumentElement.AppendChild(Fragment);
                    }
                }
                catch (FaultException<TBSoapFault> ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (FaultException ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (AggregateException ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    ReportException(ex);
                    return false;
                }

                // Success needs a true result and a blank ErrorMessage; because detail was
                // appended before this check, a failed query can leave its XML in the response.
                // With bResult false and no message, ReportError gets an empty string.
                if (!bResult || !string.IsNullOrWhiteSpace(ErrorMessage))
                {
                    ReportError(ErrorMessage);
                    return false;
                }
            }

            return true;
        }

        private bool DoQueryViewAsync(string Code, ref XmlDocument Xml)
        {
            UP_OnLineComponentsClient iFace = GetUPOnLineComponents();
            if (iFace != null)
            {
                TBHeaderInfo Header = new TBHeaderInfo();
                Header.AuthToken = TBToken;
                try
                {
                    // The task-based proxy takes one request object holding header and code
                    // instead of separate arguments.
                    UP_OnLineWeb_QueryViewIn QueryView = new UP_OnLineWeb_QueryViewIn();
                    QueryView.HeaderInfo = Header;
                    QueryView.Code = Code;
                    Task<UP_OnLineWeb_QueryViewOut> ret = iFace.UP_OnLineWeb_QueryViewAsync(QueryView);
                    ret.ConfigureAwait(false);
                    // Wait blocks the request thread until the remote call finishes; a failure
                    // inside the task surfaces as AggregateException, caught below.
                    ret.Wait();
                    if (ret.IsCompleted)
                    {
                        // detail
                        if (!string.IsNullOrWhiteSpace(ret.Result.XmlData))
                        {
                            XmlDocumentFragment Fragment = Xml.CreateDocumentFragment();
                            Fragment.InnerXml = ret.Result.XmlData;
                            Xml.DocumentElement.AppendChild(Fragment);
                        }

                        // Same success rule as the synchronous path, read from @return and
                        // ErrorMessage; XmlData is again appended before the check.
                        if (!ret.Result.@return || !string.IsNullOrWhiteSpace(ret.Result.ErrorMessage))
                        {
                            ReportError(ret.Result.ErrorMessage);
                            return false;
                        }
                    }
                    else
                    {
                        // ReportTaskNotCompleted receives the task and the proxy method's name for
                        // its report.
                        ReportTaskNotCompleted(ret, "UP_OnLineWeb_QueryViewAsync");
                        return false;
                    }

                }
                catch (FaultException<TBSoapFault> ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (FaultException ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (AggregateException ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    ReportException(ex);
                    return false;
                }
            }

            return true;
        }

        private bool DoQueryFunction(string Code, string Parameters, ref XmlDocument Xml)
        {
            bool bAsync = false;
            // Same setting and parsing rule as DoQueryView, so one setting value selects the same
            // mode for views and functions.
            bool.TryParse(GetApplicationSetting("UPOnLineAsync", false, "True"), out bAsync);
            if (bAsync)
                return DoQueryFunctionAsync(Code, Parameters, ref Xml);
            else
                return DoQueryFunctionSync(Code, Parameters, ref Xml);
        }

        private bool DoQueryFunctionSync(string Code, string Parameters, ref XmlDocument Xml)
        {
            bool bResult = false;

            UP_OnLineComponentsClient iFace = GetUPOnLineComponents();
            if (iFace != null)
            {
                string Detail = string.Empty, ErrorMessage = string.Empty;
                TBHeaderInfo Header = new TBHeaderInfo();
                Header.AuthToken = TBToken;
                try
                {
                    // Parameters is passed through as given; detail and error text come back
                    // through ref arguments as in the view query.
                    bResult = iFace.UP_OnLineWeb_QueryFunction(ref Header, Code, Parameters, ref Detail, ref ErrorMessage);

                    // detail
                    if (!string.IsNullOrWhiteSpace(Detail))
                    {
                        // The same root-element and well-formedness requirements as the view query
                        // apply here.
                        XmlDocumentFragment Fragment = Xml.CreateDocumentFragment();
                        Fragment.InnerXml = Detail;
                        Xml.DocumentElement.AppendChild(Fragment);
                    }
                }
                catch (FaultException<TBSoapFault> ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (FaultException ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (AggregateException ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    ReportException(ex);
                    return false;
                }

                if (!bResult || !string.IsNullOrWhiteSpace(ErrorMessage))
                {
                    ReportError(ErrorMessage);
                    return false;
                }
            }

            return true;
        }

        private bool DoQueryFunctionAsync(string Code, string Parameters, ref XmlDocument Xml)
        {
            UP_OnLineComponentsClient iFace = GetUPOnLineComponents();
            if (iFace != null)
            {
                TBHeaderInfo Header = new TBHeaderInfo();
                Header.AuthToken = TBToken;
                try
                {
                    UP_OnLineWeb_QueryFunctionIn QueryFunction = new UP_OnLineWeb_QueryFunctionIn();
                    QueryFunction.HeaderInfo = Header;
                    QueryFunction.Code = Code;
                    // The function's Parameters travel in the request object's XmlParameters
                    // field.
                    QueryFunction.XmlParameters = Parameters;
                    Task<UP_OnLineWeb_QueryFunctionOut> ret = iFace.UP_OnLineWeb_QueryFunctionAsync(QueryFunction);
                    ret.ConfigureAwait(false);
                    // Blocking mirrors the view query; exceptions from the task arrive wrapped in
                    // AggregateException.
                    ret.Wait();
                    if (ret.IsCompleted)
                    {
                        // detail
                        if (!string.IsNullOrWhiteSpace(ret.Result.XmlData))
                        {
                            XmlDocumentFragment Fragment = Xml.CreateDocumentFragment();
                            Fragment.InnerXml = ret.Result.XmlData;
                            Xml.DocumentElement.AppendChild(Fragment);
                        }

                        if (!ret.Result.@return || !string.IsNullOrWhiteSpace(ret.Result.ErrorMessage))
                        {
                            ReportError(ret.Result.ErrorMessage);
                            return false;
                        }
                    }
                    else
                    {
                        // The name passed distinguishes this report from the view query's.
                        ReportTaskNotCompleted(ret, "UP_OnLineWeb_QueryFunctionAsync");
                        return false;
                    }

                }
                catch (FaultException<TBSoapFault> ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (FaultException ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (AggregateException ex)
                {
                    ReportException(ex);
                    return false;
                }
                catch (Exception ex)
                {
                    ReportException(ex);
                    return false;
                }
            }

            return true;
        }
    }
}
