/*
 * Serves a token-protected remote configuration API. A client first asks GetToken for a token tied
 * to its address. It then posts encrypted XML requests to read, update or verify a configuration
 * stored in a SQL database. A static cache keyed by client address holds the tokens, and a request
 * decrypts only while its address has a cached, unexpired token equal to the one the caller
 * passes. Each posting action checks the route's permission, decrypts the request, finds the
 * configuration through serials or a web subscription, works through the K2Configuration helpers,
 * and returns the URL-encoded result document. Update and verify may also mail a report.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using K2Service;
using System;
using System.Xml;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Web;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;

namespace K2_ServerAPI.Controllers
{
    /// <summary>
    /// The action methods return plain strings rather than action results. Permission rules, the
    /// SQL connection factory and the mail sender all come from the injected Settings. A refused
    /// call gets an empty string. Once a posting action is permitted, it always returns the
    /// URL-encoded result document, and the root of that document stays empty when the request
    /// cannot be decrypted.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class RemoteConfig : ControllerBase
    {
        // Cache of tokens indexed by client address
        private static OrderedDictionary m_cacheTokens = new OrderedDictionary();
        /// <summary>
        /// Optional logger; every log call goes through the ?. operator or an explicit null test,
        /// so the controller runs without one.
        /// </summary>
        private readonly ILogger? m_Logger;
        /// <summary>
        /// Settings value read once from the options; it supplies the permission table, the
        /// optional sql connection factory and the optional email sender used by the actions.
        /// </summary>
        private readonly Settings m_Settings;

        public RemoteConfig(ILogger<ControllerBase>? Logger, IOptions<Settings> Settings)
        {
            m_Logger = Logger;
            // Only the options wrapper is dereferenced here; the logger may arrive as null.
            m_Settings = Settings.Value;
        }

        /// <summary>
        /// Looks up the permission entry registered under the given request name and HTTP verb and
        /// lets it judge the caller's address together with the live connection. Address is passed
        /// by reference, so the entry can replace it and the caller keeps whatever value it leaves,
        /// including for the token cache lookup. A missing entry means refused. On success a debug
        /// line with the verb, request name and the UTC long date is logged before returning true.
        /// </summary>
        protected bool Allowed (ref string Address, string Request, string Verb = "GET")
        {
            Request? api = m_Settings.Get(Request, Verb);

            // Outside an HTTP request HttpContext is null, so a null connection is passed instead
            // of dereferencing it; the || short-circuits, so IsAllowedFrom is never called on a
            // null entry.
            if (api == null || !api.IsAllowedFrom(ref Address, (HttpContext != null ? HttpContext.Connection : null)))
            {
                return false;
            }

            m_Logger?.LogDebug(Verb + " " + Request + " - {DT}", DateTime.UtcNow.ToLongDateString());
            return true;
        }

        /// <summary>
        /// Hands out the session token for a client address, the key that DecryptRequest and
        /// EncryptNode later use for that address. Returns an empty string when the route is
        /// refused or the address, as left by the permission check, is blank. An unexpired token
        /// already cached for the address is reused, so repeated calls within its lifetime return
        /// the same string. After it expires, the next call replaces it with a fresh K2Token.
        /// </summary>
        [HttpGet("token")]
        public string GetToken(string Address)
        {
            // Stays empty unless a token is found or created below.
            string jsonToken = string.Empty;

            if (Allowed(ref Address, "RemoteConfig.token"))
            {
                // Tested after Allowed because the permission check may have rewritten the
                // address.
                if (!String.IsNullOrWhiteSpace(Address))
                {
                    // The cache is shared by all requests, so one request at a time reads or changes it
                    lock (m_cacheTokens)
                    {
                        // Expired keys are gathered first and removed in a second loop, because
                        // removing entries from an OrderedDictionary while enumerating its Keys
                        // makes the enumerator throw.
                        ArrayList removeTokens = new ArrayList();

                        // We iterate the tokens cache collection, registering the ones that have expired
                        foreach (string tryToken in m_cacheTokens.Keys)
                        {
                            K2Token? candidateToken = (K2Token?)m_cacheTokens[tryToken];
                            // Expiry is compared with local time, not UTC; a null value is kept in
                            // the cache, and an entry exactly at its expiry instant is still
                            // considered live.
                            if ((candidateToken != null) && (candidateToken.Expiry < DateTime.Now))
                            {
                                removeTokens.Add(tryToken);
                            }
                        }

                        // We remove the expired tokens
                        foreach (string delToken in removeTokens)
                        {
                            m_cacheTokens.Remove(delToken);
                        }

                        // We search a token associated to the identifier Remote_Address
                        K2Token? fndToken = (K2Token?)m_cacheTokens[Address];
                        // The indexer gives null for a missing key, so null here means the address
                        // has no token. Expired tokens were just purged, so any token found is
                        // still valid at this moment.
                        if (fndToken == null)
                        {   // If we didn't find any token associated to this address, we create it recording it,
                            // in both cases, we return token string value contained on the associated object
                            fndToken = new K2Token();
                            // The lookup and the insert happen under the same lock, so no other
                            // request can add the same address in between and Add does not meet a
                            // duplicate key.
                            m_cacheTokens.Add(Address, fndToken);
                        }

                        // Read inside the lock. For example, a client that asks twice within the
                        // token's lifetime receives the same string both times, and a third call
                        // after expiry receives a new one.
                        jsonToken = fndToken.Token;
                    }
                }
            }

            return jsonToken;
        }

        /// <summary>
        /// Reads the stored configuration that matches the serials or web subscription in an
        /// encrypted request. It returns the request element filled with every stored value and
        /// tagged with attributes describing the configuration. Token and Address must match an
        /// unexpired cache entry, or decryption yields null and the reply root stays empty. Request
        /// arrives URL-encoded in the body and is decoded before decryption. The reply root, named
        /// after the route, carries the encrypted XML as its text.
        /// </summary>
        [HttpPost("getconfiguration")]
        public string GetConfiguration(
            string Token,
            string Address,
            [FromBody] string Request)
        {
            // Remains empty only when the permission check refuses the call.
            string result = string.Empty;

            if (Allowed(ref Address, "RemoteConfig.getconfiguration", "POST"))
            {
                XmlDocument xmlResult = new XmlDocument();
                if (xmlResult != null)
                {   // We form a root element for the returned document
                    // The root is created before anything else, so every later exit still returns
                    // a well-formed document; a dot is allowed in XML element names, so the route
                    // name serves as the element name.
                    xmlResult.AppendChild(xmlResult.CreateElement("RemoteConfig.getconfiguration"));

                    // We decrypt the received request content
                    XmlNode? xmlRequest = DecryptRequest(Address, HttpUtility.UrlDecode(Request), Token, ref m_cacheTokens);
                    // Null means the token check, the decryption or the XML parsing failed; the
                    // empty root is then returned.
                    if (xmlRequest != null)
                    {
                        // We verify if the request contains some valid serials
                        XmlDocument? xmlOwner = xmlRequest.OwnerDocument;
                        // The owner document is needed to create the attributes appended to the
                        // request element at the end; a root element always has one, and the
                        // attribute collection exists for elements.
                        XmlAttributeCollection? xmlAttributes = xmlRequest.Attributes;

                        // Without an sql factory nothing is read, nothing is encrypted and the
                        // empty root is returned.
                        if ((xmlOwner != null) && (xmlAttributes != null) && (m_Settings.sql != null))
                        {
                            using SqlConnection? databaseConnection = m_Settings.sql.NewSQLConnection();
                            // The using declaration disposes the connection when the enclosing
                            // block ends, on top of the explicit Close further down.
                            if (databaseConnection != null)
                            {   // We open the SQL database connection
                                // Open sits outside any try block, so a failure to connect
                                // propagates out of the action.
                                databaseConnection.Open();

                                // These defaults are what the reply reflects when no configuration
                                // is found: no code, not new, not disabled, and zero limits, which
                                // suppress the max attributes below.
                                bool isNew = false;
                                bool isDisabled = false;
                                short maxHosts = 0;
                                short maxCompanies = 0;
                                short maxUsers = 0;
                                string strConfigurationCode = string.Empty;
                                string strDisabling = string.Empty;

                                // Each of these three sections must contain at least one node for
                                // the request to count as valid; the paths are relative to the
                                // request's root element.
                                XmlNodeList? xmlUserInfo = xmlRequest.SelectNodes("User/Info");
                                XmlNodeList? xmlHostAddresses = xmlRequest.SelectNodes("Hosts/Address");
                                XmlNodeList? xmlCompanyDatabases = xmlRequest.SelectNodes("Companies/Database");

                                bool isNFS = false;
                                List<string>? serials = null;
                                string webInstance = string.Empty;
                                // Filled by GetSerials; isNFS may later be replaced by the web
                                // subscription lookup.
                                string webSubscription = string.Empty;

                                // The && chain short-circuits, so GetSerials runs only when all
                                // three lists are present and non-empty. It fills the serial list,
                                // web instance, web subscription and NFS flag, and a false result
                                // counts as an invalid request.
                                if ((xmlUserInfo != null) && (xmlUserInfo.Count > 0) &&
                                    (xmlHostAddresses != null) && (xmlHostAddresses.Count > 0) &&
                                    (xmlCompanyDatabases != null) && (xmlCompanyDatabases.Count > 0) &&
                                    K2Configuration.GetSerials(ref xmlRequest!, out serials, out webInstance, out webSubscription, out isNFS))
                                {
                                    // At least one serial or a non-blank web subscription is
                                    // needed. When neither is present nothing is looked up and,
                                    // unlike the invalid-request branch below, no error is logged.
                                    if (((serials != null) && (serials.Count > 0)) ||
                                        !String.IsNullOrWhiteSpace(webSubscription))
                                    {  // Wether some valid serial(s) were detected
                                        // Receives FillUserInfo's report; this action does not
                                        // branch on it.
                                        bool customerInfoChanged = false;
                                        
                                        // A web subscription takes priority over serials. This
                                        // lookup has no isNew output, so isNew stays false and a
                                        // missing configuration shows up as an empty code; only
                                        // the serials lookup can report a new one. It also
                                        // overwrites isNFS from GetSerials and may change
                                        // webInstance.
                                        if (!String.IsNullOrWhiteSpace(webSubscription))
                                        {   // We get the configuration code from web service subscription
                                            // eventually creating a new configuration if not already found some one
                                            strConfigurationCode = K2Configuration.GetConfigurationCodeFromWebSubscription(
                                                    ref webInstance,
                                                    webSubscription,
                                                    out isNFS,
                                                    out maxHosts,
                                                    out maxCompanies,
                                                    out maxUsers,
                                                    out isDisabled,
                                                    out strDisabling,
                                                    databaseConnection,
                                                    m_Logger);
                                        }
                                        else if (serials != null)
                                        {   // We get the configuration code from serial number
                                            // eventually creating a new configuration if not already found some one
                                            strConfigurationCode = K2Configuration.GetConfigurationCodeFromSerials(
                                                    serials,
                                                    isNFS,
                                                    out isNew,
                                                    out maxHosts,
                                                    out maxCompanies,
                                                    out maxUsers,
                                                    out isDisabled,
                                                    out strDisabling,
                                                    databaseConnection,
                                                    m_Logger);
                                        }

                                        // A non-blank code means the configuration was found. A
                                        // new configuration reported by the serials lookup is
                                        // accepted even when its code is blank, and in that case
                                        // only the user info is filled.
                                        if (isNew || !String.IsNullOrWhiteSpace(strConfigurationCode))
                                        {   // We fill the request with available data on the current configuration
                                            // FillType.All is passed here, where
                                            // UpdateConfiguration passes OnlyMissing; the trailing
                                            // true is this action's choice of that flag, while
                                            // VerifyConfiguration and UpdateConfiguration pass
                                            // false.
                                            K2Configuration.FillUserInfo(
                                                strConfigurationCode,
                                                K2Configuration.FillType.All,
                                                ref xmlRequest!,
                                                databaseConnection,
                                                m_Logger,
                                                out customerInfoChanged,
                                                null,
                                                true);

                                            // Host and company data are filled only for a
                                            // configuration that already exists, never for a new
                                            // one.
                                            if (!isNew)
                                            {   // If we don't have to create the configuration
                                                if (!String.IsNullOrWhiteSpace(webSubscription))
                                                {   // We fill the web fragments
                                                    // Web fragments are filled only for web
                                                    // subscriptions; the call also replaces the serials
                                                    // list through its out parameter.
                                                    K2Configuration.FillWebFragments(strConfigurationCode, ref xmlRequest!, out serials, databaseConnection, m_Logger);
                                                }

                                                // Filling the configuration action elements
                                                K2Configuration.FillHostAddresses(strConfigurationCode, K2Configuration.FillType.All, true, ref xmlRequest!, databaseConnection, m_Logger);
                                                // Company databases are filled after host addresses,
                                                // both with FillType.All; the host call's extra true
                                                // flag has no counterpart here.
                                                K2Configuration.FillCompanyDatabases(strConfigurationCode, K2Configuration.FillType.All, ref xmlRequest!, databaseConnection, m_Logger);
                                            }
                                        }
                                        else
                                        {   // We write the error message
                                            // Event 781 is logged when no configuration code came
                                            // back. The text comes from the resources, and a
                                            // missing or blank resource skips the log entry
                                            // altogether.
                                            string errMsg = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgInvalid")!;
                                            if (!string.IsNullOrWhiteSpace(errMsg))
                                            {
                                                m_Logger?.LogError(781, errMsg + " - {DT}", DateTime.UtcNow.ToLongDateString());
                                            }
                                        }
                                    }
                                }
                                else
                                {   // We write the error message
                                    // The same event 781 covers a missing or empty section and a
                                    // failed GetSerials.
                                    string errMsg = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgInvalid")!;
                                    if (!string.IsNullOrWhiteSpace(errMsg))
                                    {
                                        m_Logger?.LogError(781, errMsg + " - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                }

                                // We close the previously opened connection 
                                databaseConnection.Close();

                                // From here on, the results become attributes on the decrypted
                                // request element, written after the connection is closed. These
                                // lines also run when the checks above failed, and then the
                                // request goes back encrypted with no configuration attributes.
                                if (!String.IsNullOrWhiteSpace(strConfigurationCode))
                                {
                                    // The found code, or the code reported for a new configuration
                                    // when it is not blank.
                                    XmlAttribute attrCode = xmlOwner.CreateAttribute("code");
                                    attrCode.Value = strConfigurationCode;
                                    xmlAttributes.Append(attrCode);
                                }

                                if (isNFS)
                                {
                                    // NFS appears only as the literal True string; when it is
                                    // absent, the value is false.
                                    XmlAttribute attrNFS = xmlOwner.CreateAttribute("NFS");
                                    attrNFS.Value = Boolean.TrueString;
                                    xmlAttributes.Append(attrNFS);
                                }

                                if (isNew)
                                {
                                    // newConfiguration likewise appears only with the value True.
                                    XmlAttribute attrNew = xmlOwner.CreateAttribute("newConfiguration");
                                    attrNew.Value = isNew.ToString();
                                    xmlAttributes.Append(attrNew);
                                }

                                // A limit of zero is left out; any other value, negative included,
                                // is written as it stands. For example maxHosts -1 yields
                                // maxHosts="-1", which UpdateConfiguration treats as unlimited.
                                if (maxHosts != 0)
                                {
                                    XmlAttribute attrMaxHosts = xmlOwner.CreateAttribute("maxHosts");
                                    attrMaxHosts.Value = maxHosts.ToString();
                                    xmlAttributes.Append(attrMaxHosts);
                                }

                                if (maxCompanies != 0)
                                {
                                    XmlAttribute attrMaxCompanies = xmlOwner.CreateAttribute("maxCompanies");
                                    attrMaxCompanies.Value = maxCompanies.ToString();
                                    xmlAttributes.Append(attrMaxCompanies);
                                }

                                if (maxUsers != 0)
                                {
                                    XmlAttribute attrMaxUsers = xmlOwner.CreateAttribute("maxUsers");
                                    attrMaxUsers.Value = maxUsers.ToString();
                                    xmlAttributes.Append(attrMaxUsers);
                                }

                                // The disabled attribute carries the stored disabling reason when
                                // there is one. Otherwise it uses the cfgDisabled resource with
                                // the configuration code in its first placeholder. If that
                                // resource is blank, the attribute is still appended, with an
                                // empty value.
                                if (isDisabled)
                                {
                                    XmlAttribute attrDisabled = xmlOwner.CreateAttribute("disabled");
                                    if (String.IsNullOrWhiteSpace(strDisabling))
                                    {
                                        string strDisabled = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgDisabled")!;
                                        if (!string.IsNullOrWhiteSpace(strDisabled))
                                        {
                                            // 200 is only the initial capacity; the builder grows
                                            // if the formatted message is longer.
                                            StringBuilder message = new StringBuilder(200);
                                            message.AppendFormat(strDisabled, strConfigurationCode);
                                            attrDisabled.Value = message.ToString();
                                        }
                                    }
                                    else
                                    {
                                        attrDisabled.Value = strDisabling;
                                    }
                                    xmlAttributes.Append(attrDisabled);
                                }

                                // We encrypt the resulting document adding the encrypted content to the return value
                                if (xmlResult.DocumentElement != null)
                                {
                                    // The whole request element, filled and tagged, is encrypted
                                    // with the same token and becomes the text of the reply root.
                                    // If the token has expired since decryption, EncryptNode
                                    // returns an empty string and the root text is empty.
                                    xmlResult.DocumentElement.InnerText = EncryptNode(Address, xmlRequest!, Token, ref m_cacheTokens);
                                }
                            }
                        }
                    }

                    // Coding the resulting document
                    result = HttpUtility.UrlEncode(xmlResult.OuterXml);
                }
            }

            // Holds the URL-encoded document whenever the call was permitted, and an empty string
            // otherwise.
            return result;
        }

        /// <summary>
        /// Creates or updates the configuration described by an encrypted request. It rejects
        /// disabled or over-limit configurations and fills gaps in the request from the database.
        /// It then writes the configuration row, the serials or web fragments, the user info, the
        /// host addresses and the company databases, in that order, and each step runs only when
        /// the previous one succeeded. On full success it returns the encrypted request tagged with
        /// the code and with any host or company to ping, and it may mail a report.
        /// </summary>
        [HttpPost("updateconfiguration")]
        public string UpdateConfiguration(
            string Token,
            string Address,
            string Service,
            [FromBody] string Request)
        {
            // A blank Service is stored as API in the PingService column.
            if (String.IsNullOrWhiteSpace(Service))
            {
                Service = "API";
            }

            // Remains empty only when the permission check refuses the call.
            string result = string.Empty;

            if (Allowed(ref Address, "RemoteConfig.updateconfiguration", "POST"))
            {
                XmlDocument xmlResult = new XmlDocument();
                if (xmlResult != null)
                {   // We form a root element for the returned document
                    // The root exists before decryption, so a failed decryption still returns a
                    // well-formed empty document.
                    xmlResult.AppendChild(xmlResult.CreateElement("RemoteConfig.updateconfiguration"));

                    // We decrypt the received request content
                    XmlNode? xmlRequest = DecryptRequest(Address, HttpUtility.UrlDecode(Request), Token, ref m_cacheTokens);
                    // A decrypted request and an sql factory are both required; otherwise the
                    // empty root is returned.
                    if ((xmlRequest != null) && (m_Settings.sql != null))
                    {
                        // We verify if the request contains some valid serials
                        XmlDocument? xmlOwner = xmlRequest.OwnerDocument;
                        XmlAttributeCollection? xmlAttributes = xmlRequest.Attributes;

                        using SqlConnection? databaseConnection = m_Settings.sql.NewSQLConnection();
                        // The using declaration above covers the connection even when the owner or
                        // attribute check fails, in which case it is disposed without ever being
                        // opened.
                        if ((xmlOwner != null) && (xmlAttributes != null) && (databaseConnection != null))
                        {   // We open the SQL database connection
                            databaseConnection.Open();

                            // Set by UpdateHostAddresses and UpdateCompanyDatabases; each is
                            // returned as a host or company attribute when it is non-blank.
                            string mustPingHost = string.Empty;
                            string mustPingCompany = string.Empty;

                            XmlNodeList? xmlUserInfo = xmlRequest.SelectNodes("User/Info");
                            XmlNodeList? xmlHostAddresses = xmlRequest.SelectNodes("Hosts/Address");
                            XmlNodeList? xmlCompanyDatabases = xmlRequest.SelectNodes("Companies/Database");

                            // Filled by GetSerials; the web subscription lookup may overwrite
                            // isNFS before it is stored in a new row.
                            bool isNFS = false;
                            List<string>? serials = null;
                            string webInstance = string.Empty;
                            string webSubscription = string.Empty;

                            // The same validity rule as GetConfiguration: all three sections must
                            // be non-empty and GetSerials must succeed, and otherwise event 781 is
                            // logged.
                            if ((xmlUserInfo != null) && (xmlUserInfo.Count > 0) &&
                                (xmlHostAddresses != null) && (xmlHostAddresses.Count > 0) &&
                                (xmlCompanyDatabases != null) && (xmlCompanyDatabases.Count > 0) &&
                                K2Configuration.GetSerials(ref xmlRequest!, out serials, out webInstance, out webSubscription, out isNFS))
                            {
                                if (((serials != null) && (serials.Count > 0)) ||
                                    !string.IsNullOrWhiteSpace(webSubscription))
                                {  // Wether some valid serial(s) were detected
                                    // With these zero defaults and no lookup setting them,
                                    // maxHosts 0 rejects any request, because a valid request has
                                    // at least one host.
                                    short maxHosts = 0;
                                    short maxCompanies = 0;
                                    short maxUsers = 0;
                                    bool isNew = false;
                                    bool customerInfoChanged = false;
                                    bool isDisabled = false;
                                    string strDisabling = string.Empty;
                                    string strConfigurationCode = string.Empty;

                                    // The web subscription takes priority, as in GetConfiguration,
                                    // and its lookup never sets isNew.
                                    if (!string.IsNullOrWhiteSpace(webSubscription))
                                    {   // We get the configuration code from web service subscription
                                        // eventually creating a new configuration if not already found some one
                                        strConfigurationCode = K2Configuration.GetConfigurationCodeFromWebSubscription(
                                                ref webInstance,
                                                webSubscription,
                                                out isNFS,
                                                out maxHosts,
                                                out maxCompanies,
                                                out maxUsers,
                                                out isDisabled,
                                                out strDisabling,
                                                databaseConnection,
                                                m_Logger);
                                    }
                                    else if (serials != null)
                                    {   // We get the configuration code from serial number
                                        // eventually creating a new configuration if not already found some one
                                        strConfigurationCode = K2Configuration.GetConfigurationCodeFromSerials(
                                                serials,
                                                isNFS,
                                                out isNew,
                                                out maxHosts,
                                                out maxCompanies,
                                                out maxUsers,
                                                out isDisabled,
                                                out strDisabling,
                                                databaseConnection,
                                                m_Logger);
                                    }

                                    // A disabled configuration is checked first, then the host
                                    // limit, then the company limit. Each rejection logs a warning
                                    // and clears the code. Nothing is written to the database, and
                                    // the reply root stays empty.
                                    if (isNew || !String.IsNullOrWhiteSpace(strConfigurationCode))
                                    {
                                        // Event 786 is logged with the cfgDisabled text.
                                        if (isDisabled)
                                        {   // We write the warning message
                                            string errMsg = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgDisabled")!;
                                            if (!string.IsNullOrWhiteSpace(errMsg))
                                            {
                                                m_Logger?.LogError(786, errMsg + " - {DT}", strConfigurationCode, DateTime.UtcNow.ToLongDateString());
                                            }

                                            // Clearing the code is all that happens; the branches
                                            // below are skipped.
                                            strConfigurationCode = string.Empty;
                                        }
                                        else if ((xmlHostAddresses.Count > maxHosts) && (maxHosts >= 0))
                                        {   // We write the warning message
                                            // The maxHosts >= 0 test makes a negative limit mean
                                            // unlimited. For example, with maxHosts 3 four
                                            // Hosts/Address nodes are rejected and three pass, and
                                            // with maxHosts -1 any count passes. The count is
                                            // taken from the request as received, before any
                                            // filling; the rejection is logged as event 787.
                                            string errMsg = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgMaxHost")!;
                                            if (!string.IsNullOrWhiteSpace(errMsg))
                                            {
                                                m_Logger?.LogError(787, errMsg + " - {DT}", maxHosts, strConfigurationCode, DateTime.UtcNow.ToLongDateString());
                                            }

                                            strConfigurationCode = string.Empty;
                                        }
                                        else if ((xmlCompanyDatabases.Count > maxCompanies) && (maxCompanies >= 0))
                                        {   // We write the warning message
                                            // The company count is checked against maxCompanies by
                                            // the same rule and logged as event 788.
                                            string errMsg = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgMaxCompany")!;
                                            if (!string.IsNullOrWhiteSpace(errMsg))
                                            {
                                                m_Logger?.LogError(788, errMsg + " - {DT}", maxCompanies, strConfigurationCode, DateTime.UtcNow.ToLongDateString());
                                            }

                                            strConfigurationCode = string.Empty;
                                        }
                                        else
                                        {	// We fill the request element with missing values if we don't have to create the configuration
                                            // OnlyMissing is passed here rather than the All used
                                            // by GetConfiguration. A new configuration has no
                                            // stored data, so nothing is filled.
                                            if (!isNew)
                                            {   // We fill the xml document with the available remote data taken from the configuration
                                                K2Configuration.FillUserInfo(
                                                    strConfigurationCode,
                                                    K2Configuration.FillType.OnlyMissing,
                                                    ref xmlRequest!,
                                                    databaseConnection,
                                                    m_Logger,
                                                    out customerInfoChanged,
                                                    null,
                                                    false);

                                                if (!string.IsNullOrWhiteSpace(webSubscription))
                                                {   // We fill the web fragments
                                                    K2Configuration.FillWebFragments(strConfigurationCode, ref xmlRequest!, out serials, databaseConnection, m_Logger);
                                                }

                                                // Filling the action elements
                                                K2Configuration.FillHostAddresses(strConfigurationCode, K2Configuration.FillType.OnlyMissing, false, ref xmlRequest!, databaseConnection, m_Logger);
                                                // Company databases are filled last, after host
                                                // addresses, both only for an existing
                                                // configuration.
                                                K2Configuration.FillCompanyDatabases(strConfigurationCode, K2Configuration.FillType.OnlyMissing, ref xmlRequest!, databaseConnection, m_Logger);
                                            }

                                            // We refresh the XmlNodeList elements
                                            xmlUserInfo = xmlRequest.SelectNodes("User/Info");
                                            // The lists are selected again because the fill calls
                                            // may have changed the request, and the update steps
                                            // below must work on the filled document rather than
                                            // on the lists taken before filling.
                                            xmlHostAddresses = xmlRequest.SelectNodes("Hosts/Address");
                                            xmlCompanyDatabases = xmlRequest.SelectNodes("Companies/Database");

                                            // We compute new configuration code, if we have to create the configuration
                                            if (isNew)
                                            {   // We create a GUID configuration code
                                                // A new configuration gets a fresh GUID in its
                                                // 36-character hyphenated text form, upper-cased,
                                                // for example of the shape
                                                // XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX; it is stored
                                                // as ConfigurationGUID and returned as the code.
                                                strConfigurationCode = Guid.NewGuid().ToString().ToUpper();
                                            }

                                            // Starts true and gates every later step; the first
                                            // failure stops the chain.
                                            bool isUpdated = true;
                                            DateTime newExpiry = DateTime.Now;
                                            // Milliseconds are dropped, so the value matches its
                                            // "s" text form, which holds whole seconds only. For
                                            // example, 10:15:30.487 becomes 10:15:30. The same
                                            // value is written to the row and handed to every
                                            // update below, and it is local time, not UTC.
                                            newExpiry = newExpiry.AddMilliseconds(-newExpiry.Millisecond);

                                            // We update the database adding the new configuration
                                            if (isNew)
                                            {   // We add a new configuration with validity of 150 (min) through 350 (max)
                                                // The new row gets the NFS flag as 1 or 0, the three
                                                // limits as invariant digits, validity bounds 150
                                                // and 350, and one timestamp as both creation and
                                                // modification time. It also gets -1 as creator and
                                                // modifier id, a disabled flag of '0', and empty
                                                // reason and web columns. The GUID and the service
                                                // go in as parameters, and the other inlined values
                                                // are numbers or dates formatted right here.
                                                string strUpdateStatement =
                                                    "INSERT INTO EB_Configurations ([ConfigurationGUID], [NFS], [MaxHosts], [MaxCompanies], [MaxUsers], [ConfigurationValidityMinH], [ConfigurationValidityMaxH], [TBCreated], [TBModified], " +
                                                    "[TBCreatedID], [TBModifiedID], [IsDisabled], [DisableReason], [WebInstance], [WebSubscription], [WebCustomer], [WebDealer], [PingService]) " +
                                                    "VALUES(" +
                                                    "@ConfigurationGUID, " +
                                                    (isNFS ? "1" : "0") + ", " +
                                                    maxHosts.ToString(NumberFormatInfo.InvariantInfo) + ", " +
                                                    maxCompanies.ToString(NumberFormatInfo.InvariantInfo) + ", " +
                                                    maxUsers.ToString(NumberFormatInfo.InvariantInfo) + ", " +
                                                    "150, 350, " +
                                                    "'" + newExpiry.ToString("s", DateTimeFormatInfo.InvariantInfo) + "', " +
                                                    "'" + newExpiry.ToString("s", DateTimeFormatInfo.InvariantInfo) + "', " +
                                                    "-1, -1, " +
                                                    "'0', " +
                                                    "'', " +
                                                    "'', " +
                                                    "'', " +
                                                    "'', " +
                                                    "'', " +
                                                    "@PingService)";

                                                try
                                                {
                                                    SqlCommand statement = new SqlCommand(strUpdateStatement, databaseConnection);
                                                    statement.Parameters.AddWithValue("@ConfigurationGUID", strConfigurationCode);
                                                    statement.Parameters.AddWithValue("@PingService", Service);
                                                    // Exactly one affected row counts as success; any
                                                    // other count logs newCfgFailed under event 785 and
                                                    // stops the chain.
                                                    if (statement.ExecuteNonQuery() != 1)
                                                    {   // We handle the errors
                                                        string strMessage = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("newCfgFailed")!;
                                                        if (!string.IsNullOrWhiteSpace(strMessage))
                                                        {
                                                            m_Logger?.LogError(785, strMessage + " - {DT}", strConfigurationCode, DateTime.UtcNow.ToLongDateString());
                                                        }
                                                        // Stops every later step; the reply root then stays
                                                        // empty.
                                                        isUpdated = false;
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    if (m_Logger != null)
                                                    {
                                                        m_Logger.LogCritical(e, e.Message + " - UpdateConfiguration - {DT}", DateTime.UtcNow.ToLongDateString());
                                                    }
                                                    // An exception is logged as critical with the method
                                                    // name and stops the chain without leaving the
                                                    // action.
                                                    isUpdated = false;
                                                }
                                            }
                                            else
                                            {   // We set the TBModified and TBModifiedID field
                                                // For an existing configuration, only the
                                                // modification time, a modifier id of -1 and the
                                                // service are refreshed, matched by GUID.
                                                string strUpdateStatement = "UPDATE [EB_Configurations] SET [TBModified]='" + newExpiry.ToString("s", DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1, [PingService]=@PingService WHERE [ConfigurationGUID]=@ConfigurationGUID";

                                                try
                                                {
                                                    SqlCommand statement = new SqlCommand(strUpdateStatement, databaseConnection);
                                                    statement.Parameters.AddWithValue("@PingService", Service);
                                                    statement.Parameters.AddWithValue("@ConfigurationGUID", strConfigurationCode);
                                                    // A code that matches no row gives zero affected
                                                    // rows; that stops the chain and logs
                                                    // updateCfgFailed under event 785.
                                                    if (statement.ExecuteNonQuery() != 1)
                                                    {   // We handle the errors
                                                        string strMessageUp = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("updateCfgFailed")!;
                                                        if (!string.IsNullOrWhiteSpace(strMessageUp))
                                                        {
                                                            m_Logger?.LogError(785, strMessageUp + " - {DT}", strConfigurationCode, DateTime.UtcNow.ToLongDateString());
                                                        }
                                                        isUpdated = false;
                                                    }
                                                }
                                                catch (Exception e)
                                                {
                                                    if (m_Logger != null)
                                                    {
                                                        m_Logger.LogCritical(e, e.Message + " - UpdateConfiguration - {DT}", DateTime.UtcNow.ToLongDateString());
                                                    }
                                                    isUpdated = false;
                                                }
                                            }

                                            // We must update serial numbers
                                            if (isUpdated)
                                            {
                                                // A web subscription pings its fragments, and that
                                                // result decides whether the chain goes on. A serial
                                                // configuration calls UpdateSerials, whose return
                                                // value is not read, so isUpdated stays true on that
                                                // path.
                                                if (!string.IsNullOrWhiteSpace(webSubscription))
                                                {
                                                    isUpdated = K2Configuration.PingWebFragments(strConfigurationCode, newExpiry, serials!, databaseConnection, m_Logger);
                                                }
                                                else
                                                {
                                                    K2Configuration.UpdateSerials(strConfigurationCode, newExpiry, serials!, databaseConnection, m_Logger);
                                                }
                                            }

                                            // We must update user info
                                            if (isUpdated)
                                            {
                                                // User info is written from the re-selected list; a
                                                // failure logs event 782.
                                                isUpdated = K2Configuration.UpdateUserInfo(strConfigurationCode, newExpiry, xmlUserInfo!, databaseConnection, m_Logger);
                                                if (!isUpdated)
                                                {
                                                    m_Logger?.LogError(782, "Unable to enable or ping user info - {DT}", DateTime.UtcNow.ToLongDateString());
                                                }
                                            }

                                            // We must update host addresses
                                            if (isUpdated)
                                            {
                                                // The host update also reports, through
                                                // mustPingHost, a host the client must ping. When
                                                // the update fails and no such host is named, the
                                                // noCurrentHost message is logged under event 783 as
                                                // well.
                                                isUpdated = K2Configuration.UpdateHostAddresses(strConfigurationCode, newExpiry, xmlHostAddresses!, out mustPingHost, databaseConnection, m_Logger);
                                                if (!isUpdated)
                                                {
                                                    m_Logger?.LogError(783, "Unable to enable or ping host address - {DT}", DateTime.UtcNow.ToLongDateString());
                                                    if (String.IsNullOrWhiteSpace(mustPingHost))
                                                    {
                                                        string strMessage = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("noCurrentHost")!;
                                                        if (!string.IsNullOrWhiteSpace(strMessage))
                                                        {
                                                            m_Logger?.LogError(783, strMessage + " - {DT}", DateTime.UtcNow.ToLongDateString());
                                                        }
                                                    }
                                                }
                                            }

                                            // We must update company databases
                                            if (isUpdated)
                                            {
                                                // Company databases follow the same pattern, with
                                                // event 784 and the noCurrentCompany message.
                                                isUpdated = K2Configuration.UpdateCompanyDatabases(strConfigurationCode, newExpiry, xmlCompanyDatabases!, out mustPingCompany, databaseConnection, m_Logger);
                                                if (!isUpdated)
                                                {
                                                    m_Logger?.LogError(784, "Unable to enable or ping company database - {DT}", DateTime.UtcNow.ToLongDateString());
                                                    if (String.IsNullOrWhiteSpace(mustPingCompany))
                                                    {
                                                        string strMessage = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("noCurrentCompany")!;
                                                        if (!string.IsNullOrWhiteSpace(strMessage))
                                                        {
                                                            m_Logger?.LogError(784, strMessage + " - {DT}", DateTime.UtcNow.ToLongDateString());
                                                        }
                                                    }
                                                }
                                            }

                                            // We update all values to the returned document
                                            if (isUpdated)
                                            {
                                                // These attributes are written only when every step
                                                // succeeded. A failure leaves the reply root empty,
                                                // and this code does not undo the database writes
                                                // already made.
                                                if (!string.IsNullOrWhiteSpace(strConfigurationCode))
                                                {
                                                    XmlAttribute attrCode = xmlOwner.CreateAttribute("code");
                                                    attrCode.Value = strConfigurationCode;
                                                    xmlAttributes.Append(attrCode);
                                                }

                                                // The host to ping is returned as the host
                                                // attribute.
                                                if (!string.IsNullOrWhiteSpace(mustPingHost))
                                                {
                                                    XmlAttribute attrMustPingH = xmlOwner.CreateAttribute("host");
                                                    attrMustPingH.Value = mustPingHost;
                                                    xmlAttributes.Append(attrMustPingH);
                                                }

                                                // The company to ping is returned as the company
                                                // attribute.
                                                if (!string.IsNullOrWhiteSpace(mustPingCompany))
                                                {
                                                    XmlAttribute attrMustPingC = xmlOwner.CreateAttribute("company");
                                                    attrMustPingC.Value = mustPingCompany;
                                                    xmlAttributes.Append(attrMustPingC);
                                                }

                                                // We encrypt the resulting document adding the encrypted content to the return value
                                                if (xmlResult.DocumentElement != null)
                                                {
                                                    // The reply is the filled request element carrying
                                                    // the new attributes, encrypted with the caller's
                                                    // token.
                                                    xmlResult.DocumentElement.InnerText = EncryptNode(Address, xmlRequest, Token, ref m_cacheTokens);
                                                }

                                                // Mail goes out only when email settings exist and
                                                // GetMailInfo sets the client or the dealer mail
                                                // flag. This call passes false as its second
                                                // argument, while VerifyConfiguration passes true.
                                                if (m_Settings.email != null)
                                                {
                                                    K2Configuration.GetMailInfo(
                                                        strConfigurationCode,
                                                        false,
                                                        databaseConnection,
                                                        m_Logger,
                                                        out string cfgName,
                                                        out string cfgCompany,
                                                        out string cfgMailTo,
                                                        out string cfgDealerMailTo,
                                                        out bool cfgMail,
                                                        out bool cfgXmlRequest,
                                                        out bool cfgXmlDecrypt,
                                                        out bool cfgDealerMail,
                                                        out bool cfgPrivacyRequired,
                                                        out bool cfgPrivacyOptional,
                                                        out bool isAddOns);

                                                    // At least one recipient flag must be set; the
                                                    // message is assembled only then.
                                                    if (cfgMail || cfgDealerMail)
                                                    {   // We send the email to the client
                                                        StringBuilder strSubject = new StringBuilder(200);
                                                        string? strFormat = null;

                                                        // The subject resource depends on NFS. It takes the
                                                        // product name chosen by isAddOns in {0} and the
                                                        // configuration code in {1}.
                                                        if (isNFS)
                                                        {	// CONFIGURATION UPDATED FOR NFS
                                                            strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("msUPDATENFS");
                                                        }
                                                        else
                                                        {	// CONFIGURATION UPDATED FOR NORMAL GROUP
                                                            strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("msUPDATECONFIGURATION");
                                                        }

                                                        // We format the subject with the product and the configuration code
                                                        if (!string.IsNullOrWhiteSpace(strFormat))
                                                        {
                                                            strSubject.AppendFormat(strFormat, (isAddOns ? "AddOns" : "4DDons"), strConfigurationCode);
                                                        }

                                                        StringBuilder strBody = new StringBuilder(200);
                                                        strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_Dear");
                                                        if (!string.IsNullOrWhiteSpace(strFormat))
                                                        {
                                                            // The greeting addresses the company and falls back
                                                            // to the person's name when the company is blank.
                                                            strBody.AppendFormat(strFormat, (String.IsNullOrWhiteSpace(cfgCompany) ? cfgName : cfgCompany));
                                                        }
                                                        strBody.AppendLine();

                                                        if (isNFS)
                                                        {	// CONFIGURATION UPDATED FOR NFS
                                                            strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("moUPDATENFS");
                                                        }
                                                        else
                                                        {	// CONFIGURATION UPDATED FOR NORMAL GROUP
                                                            strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("moUPDATECONFIGURATION");
                                                        }

                                                        // We format the message with the product
                                                        if (!string.IsNullOrWhiteSpace(strFormat))
                                                        {
                                                            // The update text takes only the product name.
                                                            strBody.AppendFormat(strFormat, (isAddOns ? "AddOns" : "4DDons"));
                                                        }
                                                        strBody.AppendLine();
                                                        strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_EULA"));

                                                        // The body only mentions the attached request here;
                                                        // the attachment itself is added under the mail lock
                                                        // below, using the same two flags.
                                                        if (cfgXmlRequest)
                                                        {	// We attach the received request to email
                                                            if (cfgXmlDecrypt)
                                                            {	// We send the decoded request
                                                                strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_XmlDecrypt"));
                                                            }
                                                            else
                                                            {	// We send the encoded request
                                                                strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_XmlEncrypt"));
                                                            }
                                                        }
                                                        strBody.AppendLine();
                                                        strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_Privacy"));
                                                        // Each privacy statement is quoted with its number.
                                                        // It is followed by the OK or KO resource, formatted
                                                        // with that same number, depending on whether the
                                                        // matching consent flag is set.
                                                        strBody.AppendLine("1. '" + K2_ServerAPI.Properties.Resources.ResourceManager.GetString("PrivacyRequiredStatement") + "'");
                                                        if (cfgPrivacyRequired)
                                                        {   // Required Privacy
                                                            strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_PrivacyOK")!;
                                                        }
                                                        else
                                                        {   // Required Privacy
                                                            strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_PrivacyKO")!;
                                                        }
                                                        if (!string.IsNullOrWhiteSpace(strFormat))
                                                        {
                                                            strBody.AppendFormat(strFormat, "1");
                                                        }
                                                        strBody.AppendLine();
                                                        // The second statement follows the same pattern with
                                                        // the optional-consent flag and number 2.
                                                        strBody.AppendLine("2. '" + K2_ServerAPI.Properties.Resources.ResourceManager.GetString("PrivacyOptionalStatement") + "'");
                                                        if (cfgPrivacyOptional)
                                                        {   // Optional Privacy
                                                            strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_PrivacyOK")!;
                                                        }
                                                        else
                                                        {   // Optional Privacy
                                                            strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_PrivacyKO")!;
                                                        }
                                                        if (!string.IsNullOrWhiteSpace(strFormat))
                                                        {
                                                            strBody.AppendFormat(strFormat, "2");
                                                        }
                                                        strBody.AppendLine();
                                                        strBody.AppendLine();
                                                        // Closing, signature spacing and disclaimer end the
                                                        // body.
                                                        strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_Sincerely"));
                                                        strBody.AppendLine();
                                                        strBody.AppendLine();
                                                        strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_Disclaim"));

                                                        // The mail settings are shared by all requests, so one mail at a time is put together and sent
                                                        lock (m_Settings.email)
                                                        {
                                                            // The sender is shared, so attachments are cleared
                                                            // first and the whole build-and-send runs under the
                                                            // lock. Wait blocks until sending finishes, so
                                                            // another request cannot clear or add attachments
                                                            // while this mail is going out.
                                                            m_Settings.email.ClearAttachments();
                                                            // The attached licence document depends on the
                                                            // product flag from GetMailInfo.
                                                            if (isAddOns)
                                                            {
                                                                m_Settings.email.AddAttachmentFromURL("https://www.vendor.example/AddOns/EULA_AddOns-IT.pdf", "EULA_AddOns-IT.pdf", m_Logger);
                                                            }
                                                            else
                                                            {
                                                                m_Settings.email.AddAttachmentFromURL("https://www.vendor.example/4DDons/EULA_4DDons-IT.pdf", "EULA_4DDons-IT.pdf", m_Logger);
                                                            }
                                                            if (cfgXmlRequest)
                                                            {	// We attach the received request to email
                                                                // The file name is Cfg followed by the local time in
                                                                // sortable form with hyphens and colons removed,
                                                                // giving the shape CfgyyyyMMddTHHmmss.
                                                                string strFileName = "Cfg" + DateTime.Now.ToString("s", DateTimeFormatInfo.InvariantInfo).Replace("-", "").Replace(":", "");
                                                                if (cfgXmlDecrypt)
                                                                {	// We send the decoded request
                                                                    m_Settings.email.AddAttachment(xmlRequest!, strFileName, m_Logger);
                                                                }
                                                                else
                                                                {	// We send the encoded request
                                                                    // The encrypted copy is named
                                                                    // EncCfg<time>-<token>.dat and is produced with the
                                                                    // same token as the reply; if the token has lapsed,
                                                                    // the attachment content is empty.
                                                                    strFileName = "Enc" + strFileName + "-" + Token + ".dat";
                                                                    m_Settings.email.AddAttachment(EncryptNode(Address, xmlRequest!, Token, ref m_cacheTokens), strFileName, m_Logger);
                                                                }
                                                            }
                                                            // The client and dealer addresses are passed only
                                                            // when their flag is set, and an empty string is
                                                            // passed otherwise. The third recipient argument is
                                                            // always empty.
                                                            m_Settings.email.Send((cfgMail ? cfgMailTo : ""), (cfgDealerMail ? cfgDealerMailTo : ""), "", strSubject.ToString(), strBody.ToString(), m_Logger).Wait();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {   // We write the error message
                                        // Event 781 is logged when neither lookup returned a code
                                        // and the configuration is not new.
                                        string errMsg = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgInvalid")!;
                                        if (!string.IsNullOrWhiteSpace(errMsg))
                                        {
                                            m_Logger?.LogError(781, errMsg + " - {DT}", DateTime.UtcNow.ToLongDateString());
                                        }
                                    }
                                }
                                else
                                {   // We write the error message
                                    // Event 781 is also logged for a missing section or a failed
                                    // GetSerials.
                                    string errMsg = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgInvalid")!;
                                    if (!string.IsNullOrWhiteSpace(errMsg))
                                    {
                                        m_Logger?.LogError(781, errMsg + " - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                }
                            }

                            // We close the previously opened connection 
                            databaseConnection.Close();
                        }
                    }

                    // Coding the resulting document
                    result = HttpUtility.UrlEncode(xmlResult.OuterXml);
                }
            }

            return result;
        }

        /// <summary>
        /// Confirms that the configuration named by the request's ID attribute still matches the
        /// serials or web subscription in the request. When the limits and the disabled flag allow,
        /// it pings that configuration: timestamps, fragments or serials, user info, hosts and
        /// companies. It also computes a new expiry from the stored validity bounds. The reply
        /// holds only an encrypted Configuration element, and a report may be mailed whether or not
        /// the verification succeeded.
        /// </summary>
        [HttpPost("verifyconfiguration")]
        public string VerifyConfiguration(
            string Token,
            string Address,
            string Service,
            [FromBody] string Request)
        {
            // A blank Service is stored as API, as in UpdateConfiguration.
            if (String.IsNullOrWhiteSpace(Service))
            {
                Service = "API";
            }

            // Remains empty only when the permission check refuses the call.
            string result = string.Empty;

            if (Allowed(ref Address, "RemoteConfig.verifyconfiguration", "POST"))
            {
                XmlDocument xmlResult = new XmlDocument();
                if (xmlResult != null)
                {   // We form a root element for the returned document
                    xmlResult.AppendChild(xmlResult.CreateElement("RemoteConfig.verifyconfiguration"));

                    // We decrypt the received request content
                    XmlNode? xmlRequest = DecryptRequest(Address, HttpUtility.UrlDecode(Request), Token, ref m_cacheTokens);
                    // The sql factory is required up front, although the connection itself is
                    // created only after the request checks pass.
                    if ((xmlRequest != null) && (xmlRequest.Attributes != null) && (m_Settings.sql != null))
                    {
                        // We get the actual configuration identifier
                        XmlAttribute? xmlConfigurationIdentifier = xmlRequest.Attributes["ID"];
                        // A missing or blank ID ends the action with the empty root.
                        if ((xmlConfigurationIdentifier != null) && !string.IsNullOrWhiteSpace(xmlConfigurationIdentifier.Value))
                        {
                            string configurationIdentifier = xmlConfigurationIdentifier.Value;

                            // We verify if the request contains some valid serials
                            XmlNodeList? xmlUserInfo = xmlRequest.SelectNodes("User/Info");
                            XmlNodeList? xmlHostAddresses = xmlRequest.SelectNodes("Hosts/Address");
                            XmlNodeList? xmlCompanyDatabases = xmlRequest.SelectNodes("Companies/Database");

                            // Filled by GetSerials and possibly replaced by the web subscription
                            // lookup.
                            bool isNFS = false;
                            List<string>? serials = null;
                            string webInstance = string.Empty;
                            string webSubscription = string.Empty;

                            // The same validity rule as the other actions, but a failure here logs
                            // nothing.
                            if ((xmlUserInfo != null) && (xmlUserInfo.Count > 0) &&
                                (xmlHostAddresses != null) && (xmlHostAddresses.Count > 0) &&
                                (xmlCompanyDatabases != null) && (xmlCompanyDatabases.Count > 0) &&
                                K2Configuration.GetSerials(ref xmlRequest, out serials, out webInstance, out webSubscription, out isNFS))
                            {
                                if (((serials != null) && (serials.Count > 0)) ||
                                    !string.IsNullOrWhiteSpace(webSubscription))
                                {
                                    using SqlConnection? databaseConnection = m_Settings.sql.NewSQLConnection();
                                    // The connection is opened only once the request is known to
                                    // carry serials or a web subscription.
                                    if (databaseConnection != null)
                                    {   // We open the SQL database connection
                                        databaseConnection.Open();

                                        // Defaults reported in MaxUsers and used in the limit test
                                        // if no lookup sets them.
                                        short maxHosts = 0;
                                        short maxCompanies = 0;
                                        short maxUsers = 0;
                                        bool isNew = false;
                                        bool isDisabled = false;
                                        string strDisabling = string.Empty;
                                        // Null until a lookup runs. It must equal the ID exactly,
                                        // case included, because == compares strings ordinally.
                                        string? strConfigurationCode = null;

                                        if (!string.IsNullOrWhiteSpace(webSubscription))
                                        {   // We get the configuration code from web service subscription
                                            // eventually creating a new configuration if not already found some one
                                            strConfigurationCode = K2Configuration.GetConfigurationCodeFromWebSubscription(
                                                    ref webInstance,
                                                    webSubscription,
                                                    out isNFS,
                                                    out maxHosts,
                                                    out maxCompanies,
                                                    out maxUsers,
                                                    out isDisabled,
                                                    out strDisabling,
                                                    databaseConnection,
                                                    m_Logger);
                                        }
                                        else if (serials != null)
                                        {   // We get the configuration code from serial number
                                            // eventually creating a new configuration if not already found some one
                                            strConfigurationCode = K2Configuration.GetConfigurationCodeFromSerials(
                                                    serials,
                                                    isNFS,
                                                    out isNew,
                                                    out maxHosts,
                                                    out maxCompanies,
                                                    out maxUsers,
                                                    out isDisabled,
                                                    out strDisabling,
                                                    databaseConnection,
                                                    m_Logger);
                                        }

                                        // A mismatch, or a configuration that the serials lookup
                                        // reports as new, ends the action with an empty root and
                                        // no mail.
                                        if ((strConfigurationCode != null) && (strConfigurationCode == configurationIdentifier) && !isNew)
                                        {   // We fill the request element with missing values
                                            // FillType.All is passed together with the four field
                                            // names COMPANY, FISCALCODE, VATNUMBER and COUNTRY.
                                            // The customerInfoChanged flag reported by this call
                                            // blocks the ping below when it is set.
                                            K2Configuration.FillUserInfo(
                                                strConfigurationCode,
                                                K2Configuration.FillType.All,
                                                ref xmlRequest,
                                                databaseConnection,
                                                m_Logger,
                                                out bool customerInfoChanged,
                                                new StringCollection() { "COMPANY", "FISCALCODE", "VATNUMBER", "COUNTRY" },
                                                false);

                                            // Filling the configuration action elements
                                            K2Configuration.FillHostAddresses(strConfigurationCode, K2Configuration.FillType.All, true, ref xmlRequest, databaseConnection, m_Logger);
                                            K2Configuration.FillCompanyDatabases(strConfigurationCode, K2Configuration.FillType.All, ref xmlRequest, databaseConnection, m_Logger);

                                            // We refresh the XmlNodeList elements
                                            xmlUserInfo = xmlRequest.SelectNodes("User/Info");
                                            // The lists are selected again after filling, so the
                                            // limit test and the verification calls see the filled
                                            // request.
                                            xmlHostAddresses = xmlRequest.SelectNodes("Hosts/Address");
                                            xmlCompanyDatabases = xmlRequest.SelectNodes("Companies/Database");

                                            // Starts false, unlike in UpdateConfiguration, so
                                            // skipping the ping block leaves the configuration
                                            // unverified.
                                            bool isUpdated = false;
                                            DateTime newExpiry = DateTime.Now;
                                            newExpiry = newExpiry.AddMilliseconds(-newExpiry.Millisecond);

                                            // The ping runs only when customer info is unchanged,
                                            // the configuration is not disabled and the filled
                                            // counts are within their limits, where a negative
                                            // limit means unlimited. For example, 2 hosts against
                                            // maxHosts 2 pass and 3 do not. Here the counts come
                                            // from the lists after filling, unlike
                                            // UpdateConfiguration.
                                            if ((!customerInfoChanged) && (!isDisabled) && (xmlHostAddresses != null) && ((xmlHostAddresses.Count <= maxHosts) || (maxHosts < 0)) &&
											    (xmlCompanyDatabases != null) && ((xmlCompanyDatabases.Count <= maxCompanies) || (maxCompanies < 0)))
                                            {	// We ping the server updating the TBModified and TBModifiedID field
                                                // Refreshes the modification time, a modifier id of
                                                // -1 and the service, matched by GUID, as
                                                // UpdateConfiguration does for an existing
                                                // configuration.
                                                string strUpdateStatement = "UPDATE [EB_Configurations] SET [TBModified]='" + newExpiry.ToString("s", DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1, [PingService]=@PingService WHERE [ConfigurationGUID]=@ConfigurationGUID";

                                                try
                                                {
                                                    SqlCommand statement = new SqlCommand(strUpdateStatement, databaseConnection);
                                                    statement.Parameters.AddWithValue("@PingService", Service);
                                                    statement.Parameters.AddWithValue("@ConfigurationGUID", strConfigurationCode);
                                                    // Success requires exactly one affected row.
                                                    isUpdated = (statement.ExecuteNonQuery() == 1);
                                                }
                                                catch (Exception e)
                                                {
                                                    if (m_Logger != null)
                                                    {
                                                        // A failed update is logged as critical and counts
                                                        // as unverified, but the fragment or serial ping
                                                        // below still runs.
                                                        m_Logger.LogCritical(e, e.Message + " - VerifyConfiguration - {DT}", DateTime.UtcNow.ToLongDateString());
                                                    }
                                                    isUpdated = false;
                                                }

                                                if (!string.IsNullOrWhiteSpace(webSubscription))
                                                {   // We ping the web subscribed fragments
                                                    // The &= operator evaluates its right side even when
                                                    // isUpdated is already false, so the fragments or
                                                    // serials are pinged regardless of the row update,
                                                    // and isUpdated stays true only when both results
                                                    // are true.
                                                    isUpdated &= K2Configuration.PingWebFragments(strConfigurationCode, newExpiry, serials!, databaseConnection, m_Logger);
                                                }
                                                else
                                                {   // We ping the serial fragments
                                                    // Serial configurations call PingSerials here, where
                                                    // UpdateConfiguration calls UpdateSerials, and this
                                                    // result is combined into isUpdated.
                                                    isUpdated &= K2Configuration.PingSerials(strConfigurationCode, newExpiry, serials!, databaseConnection, m_Logger);
                                                }

                                                // We enable and update user info
                                                if (isUpdated)
                                                {
                                                    // User info is refreshed from the filled list; a
                                                    // failure is logged as event 782, without a date.
                                                    isUpdated = K2Configuration.UpdateUserInfo(strConfigurationCode, newExpiry, xmlUserInfo!, databaseConnection, m_Logger);
                                                    if (!isUpdated)
                                                    {
                                                        m_Logger?.LogError(782, "Unable to enable or ping user info");
                                                    }
                                                }

                                                // We verify the host addresses
                                                if (isUpdated)
                                                {
                                                    // VerifyHostAddresses reports through its return
                                                    // value: an empty string means it passed, while null
                                                    // or any message fails the step and is logged as
                                                    // event 789.
                                                    string errMsg = K2Configuration.VerifyHostAddresses(strConfigurationCode, newExpiry, xmlHostAddresses, databaseConnection, m_Logger);
                                                    if (errMsg == null || errMsg != string.Empty)
                                                    {
                                                        isUpdated = false;
                                                        if (m_Logger != null)
                                                        {
                                                            m_Logger.LogError(789, errMsg + " - {DT}", DateTime.UtcNow.ToLongDateString());
                                                        }
                                                    }
                                                }

                                                // We verify the company databases
                                                if (isUpdated)
                                                {
                                                    // Company databases are verified by the same rule,
                                                    // with failures logged as event 790.
                                                    string errMsg = K2Configuration.VerifyCompanyDatabases(strConfigurationCode, newExpiry, xmlCompanyDatabases, databaseConnection, m_Logger);
                                                    if (errMsg == null || errMsg != string.Empty)
                                                    {
                                                        isUpdated = false;
                                                        if (m_Logger != null)
                                                        {
                                                            m_Logger.LogError(790, errMsg + " - {DT}", DateTime.UtcNow.ToLongDateString());
                                                        }
                                                    }
                                                }

                                                // This block runs whether or not the checks above
                                                // passed, as long as the ping conditions held.
                                                string strQuery = "SELECT [ConfigurationValidityMinH], [ConfigurationValidityMaxH] FROM [EB_Configurations] WHERE [ConfigurationGUID]=@ConfigurationGUID";
                                                SqlDataReader? dataReader = null;
                                                try
                                                {   // We try to read configuration entry
                                                    SqlCommand command = new SqlCommand(strQuery, databaseConnection);
                                                    command.Parameters.AddWithValue("@ConfigurationGUID", strConfigurationCode);
                                                    dataReader = command.ExecuteReader();
                                                    // Both validity bounds must be present; they are
                                                    // read as 16-bit integers and handed to
                                                    // GetNewExpiry. If the row is missing or either
                                                    // bound is NULL, newExpiry keeps the current time
                                                    // computed above.
                                                    if (dataReader.Read() && !dataReader.IsDBNull(0) && !dataReader.IsDBNull(1))
                                                    {   // We search for configuration validity period
                                                        newExpiry = K2Configuration.GetNewExpiry(dataReader.GetInt16(0), dataReader.GetInt16(1));
                                                    }
                                                    // Closed on the normal path; the catch closes it too
                                                    // if an exception left it open.
                                                    dataReader.Close();
                                                }
                                                catch (Exception exc)
                                                {
                                                    if (m_Logger != null)
                                                    {
                                                        m_Logger.LogCritical(exc, exc.Message + " - VerifyConfiguration - {DT}", DateTime.UtcNow.ToLongDateString());
                                                    }

                                                    if ((dataReader != null) && !dataReader.IsClosed)
                                                    {
                                                        dataReader.Close();
                                                    }
                                                    // A read failure also marks the configuration
                                                    // unverified.
                                                    isUpdated = false;
                                                }
                                            }

                                            // We fill the resulting configuration xml element
                                            XmlElement xmlConfiguration = xmlResult.CreateElement("Configuration");
                                            // The Configuration element is always built once the
                                            // ID has matched, even when the ping block was
                                            // skipped.
                                            if (xmlResult.DocumentElement != null)
                                            {
                                                xmlResult.DocumentElement.AppendChild(xmlConfiguration);
                                            }

                                            XmlAttribute attrMaxUsers = xmlResult.CreateAttribute("MaxUsers");
                                            // An attribute is appended before its value is set,
                                            // which works because the element holds the same
                                            // attribute object.
                                            xmlConfiguration.Attributes.Append(attrMaxUsers);
                                            attrMaxUsers.Value = maxUsers.ToString();

                                            XmlAttribute attrIsUpdated = xmlResult.CreateAttribute("Verified");
                                            xmlConfiguration.Attributes.Append(attrIsUpdated);
                                            // The value is True or False, as .NET formats
                                            // booleans.
                                            attrIsUpdated.Value = isUpdated.ToString();

                                            // Expiry is written only when the configuration is
                                            // verified, in invariant sortable form. Disabled is
                                            // written only when it is not verified and is
                                            // disabled. A configuration that merely failed a step
                                            // gets neither attribute.
                                            if (isUpdated)
                                            {
                                                XmlAttribute attrExpiry = xmlResult.CreateAttribute("Expiry");
                                                xmlConfiguration.Attributes.Append(attrExpiry);
                                                attrExpiry.Value = newExpiry.ToString("s", DateTimeFormatInfo.InvariantInfo);
                                            }
                                            else if (isDisabled)
                                            {
                                                XmlAttribute attrDisabled = xmlResult.CreateAttribute("Disabled");
                                                xmlConfiguration.Attributes.Append(attrDisabled);
                                                if (String.IsNullOrWhiteSpace(strDisabling))
                                                {
                                                    string strMessage = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("cfgDisabled")!;
                                                    if (!string.IsNullOrWhiteSpace(strMessage))
                                                    {
                                                        StringBuilder message = new StringBuilder(200);
                                                        // Uses the ID from the request, which equals the
                                                        // found code at this point.
                                                        message.AppendFormat(strMessage, configurationIdentifier);
                                                        attrDisabled.Value = message.ToString();
                                                    }
                                                }
                                                else
                                                {
                                                    attrDisabled.Value = strDisabling;
                                                }
                                            }

                                            // We encrypt the resulting document adding the encrypted content to the return value
                                            if (xmlResult.DocumentElement != null)
                                            {
                                                // Only the Configuration element is encrypted.
                                                // Setting InnerText on the root replaces its
                                                // children, so the plain element is removed and the
                                                // root holds just the encrypted text.
                                                xmlResult.DocumentElement.InnerText = EncryptNode(Address, xmlConfiguration, Token, ref m_cacheTokens);
                                            }

                                            // Mailing here does not depend on isUpdated, so a
                                            // failed verification is reported too, with a failure
                                            // prefix in the subject and an extra failure line in
                                            // the body.
                                            if (m_Settings.email != null)
                                            {
                                                // The second argument is true here, where
                                                // UpdateConfiguration passes false.
                                                K2Configuration.GetMailInfo(
                                                    strConfigurationCode,
                                                    true,
                                                    databaseConnection,
                                                    m_Logger,
                                                    out string cfgName,
                                                    out string cfgCompany,
                                                    out string cfgMailTo,
                                                    out string cfgDealerMailTo,
                                                    out bool cfgMail,
                                                    out bool cfgXmlRequest,
                                                    out bool cfgXmlDecrypt,
                                                    out bool cfgDealerMail,
                                                    out bool cfgPrivacyRequired,
                                                    out bool cfgPrivacyOptional,
                                                    out bool isAddOns);

                                                if (cfgMail || cfgDealerMail)
                                                {   // We send the email to the client
                                                    StringBuilder strSubject = new StringBuilder(200);
                                                    if (!isUpdated)
                                                    {
                                                        // The msPING_Failed text plus a space goes in front
                                                        // of the normal subject.
                                                        strSubject.Append(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("msPING_Failed") + " ");
                                                    }

                                                    string? strMessage = null;
                                                    // The subject resource depends on NFS and takes the
                                                    // product name and the request's ID.
                                                    if (isNFS)
                                                    {   // PING VALIDITY PERIOD UPDATE FOR NFS
                                                        strMessage = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("msPINGNFS")!;
                                                    }
                                                    else
                                                    {   // PING VALIDITY PERIOD UPDATE FOR NORMAL GROUP
                                                        strMessage = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("msPINGCONFIGURATION")!;
                                                    }
                                                    // GetString may return null for an unknown name; the
                                                    // subject part is then left out.
                                                    if (strMessage != null)
                                                    {   // With the configuration code
                                                        strSubject.AppendFormat(strMessage, (isAddOns ? "AddOns" : "4DDons"), configurationIdentifier);
                                                    }

                                                    StringBuilder strBody = new StringBuilder(200);
                                                    string? strFormat = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_Dear");
                                                    if (strFormat != null)
                                                    {
                                                        // The greeting prefers the company, as in
                                                        // UpdateConfiguration.
                                                        strBody.AppendFormat(strFormat, (String.IsNullOrWhiteSpace(cfgCompany) ? cfgName : cfgCompany));
                                                    }
                                                    strBody.AppendLine();
                                                    if (isNFS)
                                                    {   // PING VALIDITY PERIOD UPDATE FOR NFS
                                                        strMessage = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("moPINGNFS")!;
                                                    }
                                                    else
                                                    {   // PING VALIDITY PERIOD UPDATE FOR NORMAL GROUP
                                                        strMessage = K2_ServerAPI.Properties.Resources.ResourceManager.GetString("moPINGCONFIGURATION")!;
                                                    }
                                                    if (strMessage != null)
                                                    {
                                                        strBody.AppendFormat(strMessage, (isAddOns ? "AddOns" : "4DDons"));
                                                    }
                                                    // The failure line is added after the ping text only
                                                    // when verification failed.
                                                    if (!isUpdated)
                                                    {
                                                        strBody.AppendLine();
                                                        strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("moPING_Failed")!);
                                                    }
                                                    if (cfgXmlRequest)
                                                    {
                                                        strBody.AppendLine();
                                                        if (cfgXmlDecrypt)
                                                        {	// We send the decoded request
                                                            strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_XmlDecrypt"));
                                                        }
                                                        else
                                                        {	// We send the encoded request
                                                            strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_XmlEncrypt"));
                                                        }
                                                    }
                                                    strBody.AppendLine();
                                                    // Unlike the update mail, this body has no privacy
                                                    // section or disclaimer.
                                                    strBody.AppendLine(K2_ServerAPI.Properties.Resources.ResourceManager.GetString("mo_Sincerely"));
                                                    // The mail settings are shared by all requests, so one mail at a time is put together and sent
                                                    lock (m_Settings.email)
                                                    {
                                                        // No licence document is attached here; only the
                                                        // request copy is attached, and only when
                                                        // configured.
                                                        m_Settings.email.ClearAttachments();
                                                        if (cfgXmlRequest)
                                                        {	// We attach the received request to email
                                                            // The file name follows the CfgyyyyMMddTHHmmss shape
                                                            // in local time.
                                                            string strFileName = "Cfg" + DateTime.Now.ToString("s", DateTimeFormatInfo.InvariantInfo).Replace("-", "").Replace(":", "");
                                                            if (cfgXmlDecrypt)
                                                            {	// We send the decoded request
                                                                m_Settings.email.AddAttachment(xmlRequest, strFileName, m_Logger);
                                                            }
                                                            else
                                                            {	// We send the encoded request
                                                                strFileName = "Enc" + strFileName + "-" + Token + ".dat";
                                                                // The encrypted copy is the whole request, not just
                                                                // the Configuration element sent in the reply.
                                                                m_Settings.email.AddAttachment(EncryptNode(Address, xmlRequest, Token, ref m_cacheTokens), strFileName, m_Logger);
                                                            }
                                                        }

                                                        // Recipients follow the same flag rule as in
                                                        // UpdateConfiguration, and Wait keeps the lock until
                                                        // the send ends.
                                                        m_Settings.email.Send((cfgMail ? cfgMailTo : ""), (cfgDealerMail ? cfgDealerMailTo : ""), "", strSubject.ToString(), strBody.ToString(), m_Logger).Wait();
                                                    }
                                                }
                                            }
                                        }

                                        // We close the previously opened connection 
                                        databaseConnection.Close();
                                    }
                                }
                            }
                        }
                    }

                    // Coding the resulting document in a string
                    result = HttpUtility.UrlEncode(xmlResult.OuterXml);
                }
            }

            // Holds the URL-encoded document whenever the call was permitted.
            return result;
        }

        /// <summary>
        /// Recovers the request document by decrypting Request with the token, but only when all
        /// three strings are non-blank and the cache holds an unexpired token for Address whose
        /// value equals Token exactly. An expired entry is removed and null is returned, so the
        /// client must fetch a new token. Any decryption or parsing exception is logged as critical
        /// event 777 and turns into null.
        /// </summary>
        private XmlNode? DecryptRequest(string Address, string Request, string Token, ref OrderedDictionary cacheTokens)
        {   // We decrypt the received request recovering the XML document from its encrypted content
            if (!String.IsNullOrWhiteSpace(Request) && !String.IsNullOrWhiteSpace(Token) &&
                !String.IsNullOrWhiteSpace(Address) && (cacheTokens != null))
            {
                K2Token? foundToken;
                // Each cache access takes the lock for that single read or removal only.
                lock (cacheTokens)
                    foundToken = (K2Token?)cacheTokens[Address];
                if (foundToken != null)
                {
                    // A token is treated as live up to and including its expiry instant.
                    if (foundToken.Expiry < DateTime.Now)
                    {   // The found token is expired, we remove from cache
                        lock (cacheTokens)
                            cacheTokens.Remove(Address);
                    }
                    else
                    {   // We verify the identity of the tokens and if identical, continue
                        // Token text is compared ordinally, so a case difference counts as a
                        // mismatch.
                        if (foundToken.Token == Token)
                        {
                            try
                            {
                                // Hyphens are stripped from the token before it serves as the key;
                                // EncryptNode strips them the same way, so both directions use one
                                // key.
                                Request = Crypt.DecryptString(Request, Token.Replace("-", ""));
                                XmlDocument xmlRequest = new XmlDocument();
                                xmlRequest.LoadXml(Request);
                                // The root element is returned, and callers reach its
                                // OwnerDocument to create attributes.
                                return xmlRequest.DocumentElement;
                            }
                            catch (Exception e)
                            {
                                m_Logger?.LogCritical(777, e, e.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                            }
                        }
                    }
                }
            }

            // Every refusal or failure path ends here with null.
            return null;
        }

        /// <summary>
        /// Mirrors DecryptRequest: it encrypts the node's outer XML with the hyphen-free token
        /// under the same cache checks. It returns an empty string when any input is blank, the
        /// address has no live token, the token differs, or encryption throws, which is logged as
        /// event 778. Node must not be null, because its OuterXml is read first.
        /// </summary>
        private string EncryptNode(string Address, XmlNode Node, string Token, ref OrderedDictionary cacheTokens)
        {   // We encrypt the received node returning its encrypted content
            if (!String.IsNullOrWhiteSpace(Node.OuterXml) && !String.IsNullOrWhiteSpace(Token) &&
                !String.IsNullOrWhiteSpace(Address))
            {
                K2Token? foundToken;
                lock (cacheTokens)
                    foundToken = (K2Token?)cacheTokens[Address];
                if (foundToken != null)
                {
                    // An expired token is dropped here as well, so a reply built after the token
                    // lapsed gets empty text.
                    if (foundToken.Expiry < DateTime.Now)
                    {   // The found token is expired, we remove from cache
                        lock (cacheTokens)
                            cacheTokens.Remove(Address);
                    }
                    else
                    {   // We verify the identity of the tokens and if identical, continue
                        if (foundToken.Token == Token)
                        {
                            try
                            {
                                // The whole outer XML, including the element's own tag and
                                // attributes, is encrypted.
                                return Crypt.EncryptString(Node.OuterXml, Token.Replace("-", ""));
                            }
                            catch (Exception e)
                            {
                                m_Logger?.LogCritical(778, e, e.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                            }
                        }
                    }
                }
            }

            // An empty string, not null, so callers can assign the result directly to InnerText.
            return "";
        }
    }
}
