/*
 * Keeps a client's license configuration, held as an XML tree with User, Modules, Hosts and
 * Companies sections, in step with SQL tables keyed by a configuration GUID. Lookup methods find
 * that GUID from module serials or from a web subscription key. Fill methods copy active database
 * rows into the XML and, where the XML disagrees, add old-prefixed attributes holding the database
 * value. Update and Verify methods read those attributes back to disable superseded rows, ping
 * current rows and insert new ones. The database methods share no state: each runs its own
 * commands on the caller's open SqlConnection, and database exceptions are caught and logged
 * through the optional logger.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Xml;
using Microsoft.Extensions.Logging;

namespace K2_ServerAPI
{
    /// <summary>
    /// A container of static helpers with no fields. Calls interact only through the XML tree the
    /// caller passes between them and the rows they leave in the database.
    /// </summary>
    public class K2Configuration
    {
        /// <summary>
        /// Controls which XML entries a Fill method may create or mark when it merges database rows
        /// into the configuration tree.
        /// </summary>
        public enum FillType
        {
            /// <summary>
            /// Creates missing elements with current-value attributes. On existing elements it adds
            /// old-prefixed attributes wherever the XML differs from the database.
            /// </summary>
            All,
            /// <summary>
            /// Creates missing elements but writes the database values into old-prefixed
            /// attributes. Elements that already exist are left untouched.
            /// </summary>
            OnlyMissing,
            /// <summary>
            /// Matching a row does not create an element under this type. Existing elements get
            /// old-prefixed attributes where they differ from the database.
            /// </summary>
            OnlyExisting
        }

        #region Internal methods

        /// <summary>
        /// Quotes a value as an XPath string literal: in apostrophes, in quotes when it holds an apostrophe,
        /// or with concat() when it holds both
        /// </summary>
        internal static string XPathLiteral(string Value)
        {
            // Without an apostrophe the value is simply wrapped in apostrophes, so abc becomes
            // 'abc'. A null Value throws here, because Contains is called on it before any check.
            if (!Value.Contains('\''))
                return "'" + Value + "'";
            // An apostrophe but no double quote: the value is wrapped in double quotes instead, so
            // a'b becomes "a'b", which XPath reads back unchanged.
            if (!Value.Contains('"'))
                return "\"" + Value + "\"";
            // Both kinds are present, and XPath 1.0 has no escape character. The value is split at
            // each apostrophe and rejoined with concat, with the apostrophe itself given as a
            // double-quoted literal. Tracing a'b"c gives concat('a', "'", 'b"c'), which evaluates
            // to the original text.
            return "concat('" + Value.Replace("'", "', \"'\", '") + "')";
        }

        /// <summary>
        /// Returns a local time that is a random number of hours between MinH and MaxH from now.
        /// The result is then moved onto a weekday and into working hours: no earlier than 9:00, no
        /// later than 17:00, and not strictly between 12:00 and 14:00. The weekend shift runs first
        /// and the time-of-day checks second; the time checks only change the clock time, so the
        /// weekday is kept.
        /// </summary>
        internal static DateTime GetNewExpiry(double MinH, double MaxH)
        {
            DateTime d;
            double dh;
            Random rnd = new Random();

            // NextDouble lies in [0,1), so dh falls in [MinH, MaxH). For example, MinH 24, MaxH 48
            // and a draw of 0.5 give 36 hours. With MinH equal to MaxH the offset is exactly MinH.
            dh = rnd.NextDouble() * (MaxH - MinH) + MinH;

            // DateTime.Now is local time, so the weekday and hour checks below follow the server's
            // clock and time zone.
            d = System.DateTime.Now.AddHours(dh);

            //se il giorno è domenica, sposta l'expiry al lunedì stesso orario
            if (d.DayOfWeek == DayOfWeek.Sunday)
                d = d.AddDays(1);
            else
            if (d.DayOfWeek == DayOfWeek.Saturday)
                d = d.AddDays(2);

            // Before 9:00 the time is raised to 9:00 on the same day, so Monday 07:30 becomes
            // Monday 09:00. Exactly 9:00 is not below the bound and stays.
            if (d.TimeOfDay < new TimeSpan(9, 0, 0))
            {
                // Adding the gap between 9:00 and the current time of day lands exactly on 9:00
                // without changing the date.
                d = d.Add(new TimeSpan(9, 0, 0) - d.TimeOfDay);
            }
            else
            if (d.TimeOfDay > new TimeSpan(17, 0, 0))
            {
                // After 17:00 the time is pulled back to 17:00 on the same day rather than moved
                // to the next morning, so 18:45 becomes 17:00 and the weekday chosen above is
                // kept.
                d = d.Subtract(d.TimeOfDay - new TimeSpan(17, 0, 0));
            }
            else
            if (d.TimeOfDay > new TimeSpan(12, 0, 0) && d.TimeOfDay < new TimeSpan(14, 0, 0))
            {
                // Times strictly between 12:00 and 14:00 move to 14:00. A raw result of Saturday
                // 13:10 is first shifted to Monday 13:10 and then to Monday 14:00, while exactly
                // 12:00 stays as is.
                d = d.Add(new TimeSpan(14, 0, 0) - d.TimeOfDay);
            }
            return d;
        }

        /// <summary>
        /// Finds the one configuration GUID that all given serials belong to and returns it with
        /// its host, company and user limits. It returns an empty string when the serials span two
        /// configurations, when a configuration's NFS flag differs from bNFS, or on a database
        /// error. When none of the known serials is assigned yet, it also returns empty but sets
        /// bNewConfig and default limits. Serials must not be null, because the list is walked
        /// outside the try block.
        /// </summary>
        internal static string GetConfigurationCodeFromSerials(List<string> Serials, bool bNFS, out bool bNewConfig, out Int16 MaxHosts, out Int16 MaxCompanies, out Int16 MaxUsers, out bool IsDisabled, out string DisableReason, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            // Every out value is given an empty or zero start, so each exit path leaves them
            // assigned, as C# requires for out parameters.
            string sConfigurationCode = string.Empty;
            bNewConfig = false;
            MaxHosts = 0;
            MaxCompanies = 0;
            MaxUsers = 0;
            IsDisabled = false;
            DisableReason = string.Empty;

            string sql;
            bool bFirstSerial;

            //deve verificare per ogni codice seriale che la configurazione a cui è associato sia la stessa
            //per essere sicuri che l'associazione fra configurazione e moduli sia corretta
            sql = "SELECT S.[ConfigurationGUID], MIN(ISNULL(C.[MaxHosts], 0)), MIN(ISNULL(C.[MaxCompanies], 0)), MIN(ISNULL(C.[MaxUsers], 0)), MAX(ISNULL(C.[NFS],'" + ((bNFS) ? "1" : "0") + "')), MAX(ISNULL(C.[IsDisabled], '0')), MAX(ISNULL(C.[DisableReason], '')) FROM [dbo].[EB_Serials] S LEFT OUTER JOIN [dbo].[EB_Configurations] C ON C.[ConfigurationGUID]=S.[ConfigurationGUID] WHERE S.[Serial] IN (";
            // The query above groups the serials by configuration, so each returned row is one
            // distinct GUID. Unassigned serials share one row whose GUID is NULL, because the LEFT
            // JOIN finds no configuration. For that row the NFS column falls back to the bNFS
            // literal and so compares equal to bNFS. The loop builds the comma-separated IN list,
            // with no comma before the first serial.
            bFirstSerial = true;
            foreach (string s in Serials)
            {
                if (!bFirstSerial)
                {
                    sql += ",";
                }
                else
                {
                    bFirstSerial = false;
                }

                // Each serial becomes a quoted literal with its apostrophes doubled, so ab'c is
                // written as 'ab''c'.
                sql += "'" + s.Replace("'", "''") + "'";
            }
            // A serial with no EB_Serials row adds no group at all, so unknown serials do not
            // affect the outcome.
            sql += ")GROUP BY S.[ConfigurationGUID]";

            // The reader is declared outside the try so it can be closed after a failure as well
            // as after success.
            SqlDataReader reader = null;
            try
            {
                SqlCommand command = new SqlCommand(sql, aSQLConn);
                reader = command.ExecuteReader();
                // Rows arrive in no guaranteed order. The branches below are arranged to reach the
                // same answer whether the unassigned group comes before or after an assigned one.
                while (reader.Read())
                {
                    string idConfiguration = string.Empty;
                    // tmpNFS starts at bNFS, so a row with a NULL GUID counts as matching the
                    // requested NFS mode.
                    bool tmpNFS = bNFS;
                    // Limits and flags are read only for an assigned configuration. The SQL's
                    // ISNULL turns missing limit columns into 0, so a stored NULL limit reaches
                    // the caller as 0.
                    if (!reader.IsDBNull(0))
                    {
                        idConfiguration = reader.GetString(0);
                        if (!reader.IsDBNull(1))
                            MaxHosts = reader.GetInt16(1);
                        else
                            MaxHosts = 1;
                        if (!reader.IsDBNull(2))
                            MaxCompanies = reader.GetInt16(2);
                        else if (bNFS)
                            MaxCompanies = 3;
                        else
                            MaxCompanies = 1;
                        if (!reader.IsDBNull(3))
                            MaxUsers = reader.GetInt16(3);
                        else if (bNFS)
                            MaxUsers = 3;
                        else
                            MaxUsers = 1;
                        // The NFS and IsDisabled columns are compared with the string "1", so any
                        // other stored text reads as false.
                        if (!reader.IsDBNull(4))
                            tmpNFS = reader.GetString(4) == "1";
                        if (!reader.IsDBNull(5))
                            IsDisabled = reader.GetString(5) == "1";
                        if (!reader.IsDBNull(6))
                            DisableReason = reader.GetString(6);
                    }

                    // This is the unassigned group. It can only produce a new-configuration answer
                    // if no assigned GUID has been adopted yet.
                    if (string.IsNullOrWhiteSpace(idConfiguration) &&
                        tmpNFS == bNFS)
                    {
                        // Serials without configuration join the one already found for the others, in either row order
                        if (!string.IsNullOrWhiteSpace(sConfigurationCode))
                            continue;
                        // These are the defaults for a configuration still to be created: one
                        // host, and three companies and users in NFS mode or one each otherwise.
                        // An assigned row read later overwrites them and clears bNewConfig.
                        bNewConfig = true;
                        MaxHosts = 1;
                        if (bNFS)
                            MaxUsers = MaxCompanies = 3;
                        else
                            MaxUsers = MaxCompanies = 1;
                    }
                    else
                    {
                        // An assigned row cancels a new-configuration answer set by an unassigned
                        // row read earlier. This is how mixed old and new serials end up joining
                        // the existing configuration.
                        bNewConfig = false;
                        // The first assigned GUID whose NFS mode matches is adopted, together with
                        // the limits and flags just read from its row.
                        if (string.IsNullOrWhiteSpace(sConfigurationCode) && tmpNFS == bNFS)
                        {
                            sConfigurationCode = idConfiguration;
                        }
                        else if (sConfigurationCode != idConfiguration || tmpNFS != bNFS)
                        {
                            // A second, different GUID or an NFS mismatch means the serials cannot
                            // be tied to one configuration, so the code and limits are cleared and
                            // reading stops. Example: serials A and B under G1 and serial C under
                            // G2 return rows G1 and G2; the second row lands here and the method
                            // returns empty.
                            sConfigurationCode = string.Empty;
                            MaxHosts = MaxCompanies = MaxUsers = 0;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A database error yields an empty code. The other out values keep whatever the
                // rows read before the failure had set.
                sConfigurationCode = string.Empty;
                if (aLogger != null)
                {
                    aLogger.LogCritical(ex, ex.Message + " - GetConfigurationCodeFromSerials - {DT}", DateTime.UtcNow.ToLongDateString());
                }
            }
            // The close is skipped when ExecuteReader failed before any reader existed.
            if (reader != null && !reader.IsClosed)
                reader.Close();

            // An empty result can mean a new configuration, a conflict or an error. Callers tell
            // the new-configuration case apart through bNewConfig.
            return sConfigurationCode;
        }

        /// <summary>
        /// Looks up the configuration stored for a web subscription key, narrowed by the instance
        /// key when one is given. It returns the GUID with its limits, NFS mode and disable state.
        /// WebInstance is overwritten with the stored instance key of the matched row, so a caller
        /// that passed a blank one receives it. An empty string comes back when nothing matches or
        /// on a database error.
        /// </summary>
        internal static string GetConfigurationCodeFromWebSubscription(ref string WebInstance, string WebSubscription, out bool bNFS, out Int16 MaxHosts, out Int16 MaxCompanies, out Int16 MaxUsers, out bool IsDisabled, out string DisableReason, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            string sConfigurationCode = string.Empty;
            bNFS = false;
            MaxHosts = 0;
            MaxCompanies = 0;
            MaxUsers = 0;
            IsDisabled = false;
            DisableReason = string.Empty;

            string sql;

            //deve verificare che la Subscription Key o la Instance Key corrisponda solo ad un record
            sql = "SELECT [ConfigurationGUID], ISNULL([MaxHosts], 0), ISNULL([MaxCompanies], 0), ISNULL([MaxUsers], 0), ISNULL([NFS],'0'), ISNULL([IsDisabled], '0'), ISNULL([DisableReason], ''), ISNULL([WebInstance], '') FROM [dbo].[EB_Configurations] WHERE [WebSubscription] = '" + WebSubscription.Replace("'", "''") + "' ";
            // With a blank WebInstance only the subscription is filtered on, so several instances
            // under one subscription can all match the query.
            if (!string.IsNullOrWhiteSpace(WebInstance))
            {
                sql += "AND [WebInstance] = '" + WebInstance.Replace("'", "''") + "'";
            }

            SqlDataReader reader = null;
            try
            {
                SqlCommand command = new SqlCommand(sql, aSQLConn);
                reader = command.ExecuteReader();
                string idConfiguration = string.Empty;
                // Only the first row is read. When several rows match, which one is used depends
                // on the order SQL Server returns them in.
                if (reader.Read() && !reader.IsDBNull(0))
                {
                    idConfiguration = reader.GetString(0);
                    if (!reader.IsDBNull(1))
                        MaxHosts = reader.GetInt16(1);
                    else
                        MaxHosts = 1;
                    if (!reader.IsDBNull(2))
                        MaxCompanies = reader.GetInt16(2);
                    else if (bNFS)
                        MaxCompanies = 3;
                    else
                        MaxCompanies = 1;
                    if (!reader.IsDBNull(3))
                        MaxUsers = reader.GetInt16(3);
                    else if (bNFS)
                        MaxUsers = 3;
                    else
                        MaxUsers = 1;
                    if (!reader.IsDBNull(4))
                        bNFS = reader.GetString(4) == "1";
                    if (!reader.IsDBNull(5))
                        IsDisabled = reader.GetString(5) == "1";
                    if (!reader.IsDBNull(6))
                        DisableReason = reader.GetString(6);
                    // The stored instance key replaces the ref argument. The query's ISNULL makes
                    // it an empty string when the column is NULL.
                    if (!reader.IsDBNull(7))
                        WebInstance = reader.GetString(7);
                }

                // A blank GUID in the matched row is treated the same as no match.
                if (!string.IsNullOrWhiteSpace(idConfiguration))
                {
                    sConfigurationCode = idConfiguration;
                }
            }
            catch (Exception ex)
            {
                sConfigurationCode = string.Empty;
                if (aLogger != null)
                {
                    aLogger.LogCritical(ex, ex.Message + " - GetConfigurationCodeFromWebSubscription - {DT}", DateTime.UtcNow.ToLongDateString());
                }
            }
            if (reader != null && !reader.IsClosed)
                reader.Close();

            return sConfigurationCode;
        }

        /// <summary>
        /// Reads the notification settings that a configuration stores as name/value rows.
        /// bBackground selects which of the paired interactive or background keys feed eMail,
        /// eMailXml, eMailXmlDecrypt and DealereMail; keys of the other mode are read but ignored.
        /// If a subscription or instance key row is present, Name and Company are afterwards
        /// replaced from the linked customer record. Database errors are logged, and the values set
        /// up to that point are kept.
        /// </summary>
        internal static void GetMailInfo(string ConfigurationCode, bool bBackground, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger, out string Name, out string Company, out string eMailAddress, out string DealereMailAddress, out bool eMail, out bool eMailXml, out bool eMailXmlDecrypt, out bool DealereMail, out bool PrivacyRequired, out bool PrivacyOptional, out bool MagoWeb)
        {
            Name = string.Empty;
            Company = string.Empty;
            eMailAddress = string.Empty;
            DealereMailAddress = string.Empty;
            // With no matching rows, an interactive call defaults to sending mail with decryption
            // on, while a background call defaults to no mail. Privacy consent defaults to
            // required, optional consent to off, and the web flag to false.
            eMail = (!bBackground);
            eMailXml = false;
            eMailXmlDecrypt = (!bBackground);
            DealereMail = false;

            PrivacyRequired = true;
            PrivacyOptional = false;
            MagoWeb = false;

            string sql;

            // Only active rows are read. A NULL DisableDate is treated the same as the sentinel
            // date that marks rows never disabled.
            sql = "SELECT [Name], [Value] FROM [EB_ConfigurationsInformations] WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

            SqlDataReader reader = null;
            try
            {
                SqlCommand command = new SqlCommand(sql, aSQLConn);
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    // Rows with a NULL name or a NULL value are skipped entirely. A key row whose
                    // value is NULL therefore does not mark the configuration as web-based.
                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                    {
                        // If one name appears in several active rows, the last one read wins,
                        // because each case simply assigns its value.
                        switch (reader.GetString(0))
                        {
                            // The presence of either key is enough to flag the web configuration;
                            // the key's value is not used here.
                            case "SUBSCRIPTIONKEY":
                            case "INSTANCEKEY":
                                MagoWeb = true;
                                break;
                            case "NAME":
                                Name = reader.GetString(1);
                                break;
                            case "COMPANY":
                                Company = reader.GetString(1);
                                break;
                            case "EMAIL":
                                eMailAddress = reader.GetString(1);
                                break;
                            case "EMAILINTERACTIVE":
                                // Boolean.TryParse sets its out value to false when the text does
                                // not parse. An unreadable setting therefore turns the option off
                                // rather than keeping the default set above.
                                if (!bBackground)
                                    Boolean.TryParse(reader.GetString(1), out eMail);
                                break;
                            case "EMAILINTERACTIVEXML":
                                if (!bBackground)
                                    Boolean.TryParse(reader.GetString(1), out eMailXml);
                                break;
                            case "EMAILINTERACTIVEXMLDECRYPT":
                                if (!bBackground)
                                    Boolean.TryParse(reader.GetString(1), out eMailXmlDecrypt);
                                break;
                            case "EMAILBACKGROUND":
                                if (bBackground)
                                    Boolean.TryParse(reader.GetString(1), out eMail);
                                break;
                            case "EMAILBACKGROUNDXML":
                                if (bBackground)
                                    Boolean.TryParse(reader.GetString(1), out eMailXml);
                                break;
                            case "EMAILBACKGROUNDXMLDECRYPT":
                                if (bBackground)
                                    Boolean.TryParse(reader.GetString(1), out eMailXmlDecrypt);
                                break;
                            case "DEALEREMAIL":
                                DealereMailAddress = reader.GetString(1);
                                break;
                            case "DEALEREMAILINTERACTIVE":
                                if (!bBackground)
                                    Boolean.TryParse(reader.GetString(1), out DealereMail);
                                break;
                            case "DEALEREMAILBACKGROUND":
                                if (bBackground)
                                    Boolean.TryParse(reader.GetString(1), out DealereMail);
                                break;
                            case "PRIVACYREQUIRED":
                                // The two privacy flags are read in both modes, unlike the mail
                                // flags.
                                Boolean.TryParse(reader.GetString(1), out PrivacyRequired);
                                break;
                            case "PRIVACYOPTIONAL":
                                Boolean.TryParse(reader.GetString(1), out PrivacyOptional);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (aLogger != null)
                {
                    aLogger.LogCritical(ex, ex.Message + " - GetMailInfo - {DT}", DateTime.UtcNow.ToLongDateString());
                }
            }
            // The first reader must be closed before the second query runs, because a
            // SqlConnection serves one open reader at a time unless multiple active result sets
            // are enabled.
            if (reader != null && !reader.IsClosed)
                reader.Close();

            // For web configurations the contact person and company name come from the customer
            // record linked through WebCustomer. The query filters that record with the fixed
            // CustSuppType code.
            if (MagoWeb)
            {
                sql = "SELECT CS.[CompanyName], CS.[ContactPerson] FROM [MA_CustSupp] AS CS INNER JOIN [EB_Configurations] AS C ON CS.[CustSuppType]=3211264 AND CS.[CustSupp]=C.[WebCustomer] WHERE C.[ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "'";

                SqlDataReader reader2 = null;
                try
                {
                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                    reader2 = command.ExecuteReader();

                    if (reader2.Read())
                    {
                        // Both columns must be non-NULL. Otherwise Name and Company keep the
                        // values read from the information rows.
                        if (!reader2.IsDBNull(0) && !reader2.IsDBNull(1))
                        {
                            Name = reader2.GetString(1);
                            Company = reader2.GetString(0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (aLogger != null)
                    {
                        aLogger.LogCritical(ex, ex.Message + " - GetMailInfo - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
                if (reader2 != null && !reader2.IsClosed)
                    reader2.Close();
            }
        }

        /// <summary>
        /// Merges a configuration's active name/value rows into the Info children of the XML User
        /// element, following the FillType rules: missing Info elements are created, and database
        /// values that differ from the XML are recorded as oldvalue attributes. CustomerUserInfo is
        /// consumed, and ChangedCustomerInfo turns true when a listed name gets an oldvalue or
        /// remains in the XML without a row. With AddPrivacyStatements it also fills EMAIL and
        /// DEALEREMAIL and attaches the privacy texts; without it, those text elements are removed.
        /// </summary>
        internal static void FillUserInfo(string ConfigurationCode, FillType Type, ref XmlNode xCfg, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger, out bool ChangedCustomerInfo, StringCollection CustomerUserInfo, bool AddPrivacyStatements)
        {
            ChangedCustomerInfo = false;

            // Nothing happens without a User child. xCfg is never reassigned, so every edit lands
            // in the caller's tree in place.
            XmlNode xUser = xCfg.SelectSingleNode("User");
            if (xUser != null && xUser.OwnerDocument != null)
            {
                // A blank code skips the database merge. The CustomerUserInfo scan and the privacy
                // handling below still run.
                if (!string.IsNullOrWhiteSpace(ConfigurationCode))
                {
                    string sql;

                    sql = "SELECT [Name], [Value] FROM [EB_ConfigurationsInformations] WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

                    SqlDataReader reader = null;
                    try
                    {
                        SqlCommand command = new SqlCommand(sql, aSQLConn);
                        reader = command.ExecuteReader();

                        while (reader.Read())
                        {
                            string Name = string.Empty;
                            string Value = string.Empty;

                            // A row without a name is ignored. A NULL value is treated as an empty
                            // string, which then compares equal to a blank XML value.
                            if (!reader.IsDBNull(0))
                            {
                                Name = reader.GetString(0);
                                if (!reader.IsDBNull(1))
                                    Value = reader.GetString(1);

                                bool Created = false;

                                // Finds the Info element whose name attribute equals the row's
                                // name. When several exist, the first one in document order is
                                // used.
                                XmlNode xInfo = xCfg.SelectSingleNode("User/Info[@name='" + Name + "']");
                                // Under OnlyExisting no element is added here. At this point the
                                // new element gets only its name attribute.
                                if (xInfo == null && Type != FillType.OnlyExisting)
                                {
                                    xInfo = xUser.OwnerDocument.CreateElement("Info");
                                    xUser.AppendChild(xInfo);
                                    XmlAttribute xInfoAttr = xUser.OwnerDocument.CreateAttribute("name");
                                    xInfoAttr.Value = Name;
                                    if (xInfo.Attributes != null)
                                        xInfo.Attributes.Append(xInfoAttr);
                                    Created = true;
                                }
                                if (xInfo != null)
                                {
                                    // A newly created element is always filled. An existing one is
                                    // filled only when the type is not OnlyMissing.
                                    if (Created || Type != FillType.OnlyMissing)
                                    {
                                        string tmpS;
                                        XmlAttribute xInfoAttr;

                                        tmpS = string.Empty;
                                        // A missing or blank value attribute reads as empty text.
                                        if (xInfo.Attributes != null)
                                        {
                                            xInfoAttr = xInfo.Attributes["value"];
                                            if (xInfoAttr != null && !string.IsNullOrWhiteSpace(xInfoAttr.Value))
                                                tmpS = xInfoAttr.Value;
                                        }
                                        // An existing element is marked only when its value
                                        // differs and it has no oldvalue yet, so the first
                                        // recorded oldvalue survives repeated fills. Example under
                                        // All: XML value A and database value B produce oldvalue=B
                                        // beside value=A. UpdateUserInfo later disables row B and
                                        // stores A.
                                        if (Created || (tmpS != Value && (xInfo.Attributes == null || xInfo.Attributes["oldvalue"] == null)))
                                        {
                                            // A new element gets value under All and oldvalue
                                            // under OnlyMissing. An existing element always gets
                                            // oldvalue.
                                            xInfoAttr = xUser.OwnerDocument.CreateAttribute((Created && Type != FillType.OnlyMissing) ? "value" : "oldvalue");
                                            xInfoAttr.Value = Value;
                                            if (xInfo.Attributes != null)
                                                xInfo.Attributes.Append(xInfoAttr);
                                            // A change counts for ChangedCustomerInfo only when
                                            // the name is listed in CustomerUserInfo and the
                                            // attribute just written is oldvalue.
                                            if (CustomerUserInfo != null && xInfoAttr.Name == "oldvalue" && CustomerUserInfo.Contains(Name))
                                                ChangedCustomerInfo = true;
                                        }
                                    }
                                }
                                if (CustomerUserInfo != null)
                                {
                                    // Every name seen in the database leaves the list, changed or
                                    // not. After the loop the list holds only names that have no
                                    // active row.
                                    CustomerUserInfo.Remove(Name);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (aLogger != null)
                        {
                            aLogger.LogCritical(ex, ex.Message + " - FillUserInfo - {DT}", DateTime.UtcNow.ToLongDateString());
                        }
                    }
                    if (reader != null && !reader.IsClosed)
                        reader.Close();
                }

                // Names still listed have no database row. The first one found as an Info element
                // in the XML counts as a change and stops the scan; names absent from the XML are
                // dropped one by one. If a change was already found, the list keeps its remaining
                // names.
                if (CustomerUserInfo != null)
                {
                    while (!ChangedCustomerInfo && CustomerUserInfo.Count > 0)
                    {
                        if (xCfg.SelectSingleNode("User/Info[@name='" + CustomerUserInfo[0] + "']") != null)
                        {
                            ChangedCustomerInfo = true;
                            break;
                        }
                        CustomerUserInfo.RemoveAt(0);
                    }
                }

                //aggiornamento indirizzo e-mail e DealereMail
                if (AddPrivacyStatements)
                {
                    // The EMAIL and DEALEREMAIL elements and their value attributes are looked up
                    // before any query, so the checks below see the tree as the merge above left
                    // it.
                    XmlNode xEMail = xCfg.SelectSingleNode("User/Info[@name='EMAIL']");
                    XmlAttribute xEMailVal = null;
                    if (xEMail != null && xEMail.Attributes != null)
                    {
                        xEMailVal = xEMail.Attributes["value"];
                    }
                    XmlNode xDEALEREMail = xCfg.SelectSingleNode("User/Info[@name='DEALEREMAIL']");
                    XmlAttribute xDEALEREMailVal = null;
                    if (xDEALEREMail != null && xDEALEREMail.Attributes != null)
                    {
                        xDEALEREMailVal = xDEALEREMail.Attributes["value"];
                    }

                    SqlDataReader reader = null;
                    SqlDataReader reader2 = null;

                    string sql;

                    // WebCustomer and WebDealer link the configuration to customer/supplier
                    // records. Their EMail column supplies the addresses filled in below.
                    sql = "SELECT [WebCustomer], [WebDealer] FROM [EB_Configurations] WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "'";

                    try
                    {
                        SqlCommand command = new SqlCommand(sql, aSQLConn);
                        reader = command.ExecuteReader();

                        // When the configuration row is missing, the e-mail steps are skipped, but
                        // the privacy statements below are still attached.
                        if (reader.Read())
                        {
                            string WebCustomer = string.Empty;
                            string WebDealer = string.Empty;

                            if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)))
                            {
                                WebCustomer = reader.GetString(0);
                            }
                            if (!reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                            {
                                WebDealer = reader.GetString(1);
                            }
                            // The reader is closed early because the customer and dealer lookups
                            // below need the connection for their own readers.
                            reader.Close();

                            if (!string.IsNullOrWhiteSpace(WebCustomer))
                            {
                                // The customer's address is fetched only when EMAIL is missing or
                                // blank in the XML, so a non-blank address already in the tree is
                                // kept.
                                if (xEMail == null || xEMailVal == null || string.IsNullOrWhiteSpace(xEMailVal.Value))
                                {
                                    string sql2 = "SELECT [EMail] FROM [MA_CustSupp] WHERE [CustSuppType]=3211264 AND [CustSupp]='" + WebCustomer.Replace("'", "''") + "'";

                                    SqlCommand command2 = new SqlCommand(sql2, aSQLConn);
                                    reader2 = command2.ExecuteReader();

                                    if (reader2.Read() && !reader2.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader2.GetString(0)))
                                    {
                                        // The Info element and its value attribute are created
                                        // only once a non-blank address has been found. A customer
                                        // record without an address leaves the tree as it was.
                                        if (xEMail == null)
                                        {
                                            xEMail = xUser.OwnerDocument.CreateElement("Info");
                                            xUser.AppendChild(xEMail);
                                            if (xEMail.OwnerDocument != null)
                                            {
                                                XmlAttribute xEMailAttr = xEMail.OwnerDocument.CreateAttribute("name");
                                                xEMailAttr.Value = "EMAIL";
                                                if (xEMail.Attributes != null)
                                                    xEMail.Attributes.Append(xEMailAttr);
                                            }
                                        }
                                        if (xEMail != null && xEMail.OwnerDocument != null && xEMail.Attributes != null && xEMailVal == null)
                                        {
                                            xEMailVal = xEMail.OwnerDocument.CreateAttribute("value");
                                            xEMail.Attributes.Append(xEMailVal);
                                        }
                                        if (xEMailVal != null)
                                            xEMailVal.Value = reader2.GetString(0);
                                    }
                                    reader2.Close();
                                }
                                // Whatever EMAIL value results is copied into oldvalue,
                                // overwriting any oldvalue the merge recorded. UpdateUserInfo then
                                // sees equal old and new values and pings the row instead of
                                // disabling it.
                                if (xEMail != null && xEMail.OwnerDocument != null && xEMail.Attributes != null && xEMailVal != null)
                                {
                                    XmlAttribute xOldEMailVal = xEMail.Attributes["oldvalue"];
                                    if (xOldEMailVal == null)
                                    {
                                        xOldEMailVal = xEMail.OwnerDocument.CreateAttribute("oldvalue");
                                        xEMail.Attributes.Append(xOldEMailVal);
                                    }
                                    if (xOldEMailVal != null)
                                        xOldEMailVal.Value = xEMailVal.Value;
                                }
                            }
                            // Dealer handling runs when either link is set. The dealer's own
                            // address is preferred, and a configuration with a customer link but
                            // no dealer link falls back to the fixed address set in the else
                            // branch.
                            if (!string.IsNullOrWhiteSpace(WebDealer) || !string.IsNullOrWhiteSpace(WebCustomer))
                            {
                                // As with EMAIL, a non-blank DEALEREMAIL already in the tree is
                                // left alone.
                                if (xDEALEREMail == null || xDEALEREMailVal == null || string.IsNullOrWhiteSpace(xDEALEREMailVal.Value))
                                {
                                    if (!string.IsNullOrWhiteSpace(WebDealer))
                                    {
                                        string sql2 = "SELECT [EMail] FROM [MA_CustSupp] WHERE [CustSuppType]=3211264 AND [CustSupp]='" + WebDealer.Replace("'", "''") + "'";

                                        SqlCommand command2 = new SqlCommand(sql2, aSQLConn);
                                        reader2 = command2.ExecuteReader();

                                        // If the dealer record has no address, DEALEREMAIL stays
                                        // as it was; the fixed fallback applies only when there is
                                        // no dealer link at all.
                                        if (reader2.Read() && !reader2.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader2.GetString(0)))
                                        {
                                            if (xDEALEREMail == null)
                                            {
                                                xDEALEREMail = xUser.OwnerDocument.CreateElement("Info");
                                                xUser.AppendChild(xDEALEREMail);
                                                if (xDEALEREMail.OwnerDocument != null)
                                                {
                                                    XmlAttribute xDEALEREMailAttr = xDEALEREMail.OwnerDocument.CreateAttribute("name");
                                                    xDEALEREMailAttr.Value = "DEALEREMAIL";
                                                    if (xDEALEREMail.Attributes != null)
                                                        xDEALEREMail.Attributes.Append(xDEALEREMailAttr);
                                                }
                                            }
                                            if (xDEALEREMail != null && xDEALEREMail.OwnerDocument != null && xDEALEREMail.Attributes != null && xDEALEREMailVal == null)
                                            {
                                                xDEALEREMailVal = xDEALEREMail.OwnerDocument.CreateAttribute("value");
                                                xDEALEREMail.Attributes.Append(xDEALEREMailVal);
                                            }
                                            if (xDEALEREMailVal != null)
                                                xDEALEREMailVal.Value = reader2.GetString(0);
                                        }
                                        reader2.Close();
                                    }
                                    else // => !string.IsNullOrWhiteSpace(WebCustomer)
                                    {
                                        // This branch is reached only with a customer link and no
                                        // dealer link. The element and its value attribute are
                                        // created as needed and set to the fixed support address
                                        // in the literal below.
                                        if (xDEALEREMail == null)
                                        {
                                            xDEALEREMail = xUser.OwnerDocument.CreateElement("Info");
                                            xUser.AppendChild(xDEALEREMail);
                                            if (xDEALEREMail.OwnerDocument != null)
                                            {
                                                XmlAttribute xDEALEREMailAttr = xDEALEREMail.OwnerDocument.CreateAttribute("name");
                                                xDEALEREMailAttr.Value = "DEALEREMAIL";
                                                if (xDEALEREMail.Attributes != null)
                                                    xDEALEREMail.Attributes.Append(xDEALEREMailAttr);
                                            }
                                        }
                                        if (xDEALEREMail != null && xDEALEREMail.OwnerDocument != null && xDEALEREMail.Attributes != null && xDEALEREMailVal == null)
                                        {
                                            xDEALEREMailVal = xDEALEREMail.OwnerDocument.CreateAttribute("value");
                                            xDEALEREMail.Attributes.Append(xDEALEREMailVal);
                                        }
                                        if (xDEALEREMailVal != null)
                                            xDEALEREMailVal.Value = "support@vendor.example";
                                    }
                                }
                                // As for EMAIL, the resulting dealer value is mirrored into
                                // oldvalue, so the update step treats it as unchanged.
                                if (xDEALEREMail != null && xDEALEREMail.Attributes != null && xDEALEREMailVal != null)
                                {
                                    XmlAttribute xOldDEALEREMailVal = xDEALEREMail.Attributes["oldvalue"];
                                    if (xOldDEALEREMailVal == null && xDEALEREMail.OwnerDocument != null)
                                    {
                                        xOldDEALEREMailVal = xDEALEREMail.OwnerDocument.CreateAttribute("oldvalue");
                                        xDEALEREMail.Attributes.Append(xOldDEALEREMailVal);
                                    }
                                    if (xOldDEALEREMailVal != null)
                                        xOldDEALEREMailVal.Value = xDEALEREMailVal.Value;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (aLogger != null)
                        {
                            aLogger.LogCritical(ex, ex.Message + " - FillUserInfo - {DT}", DateTime.UtcNow.ToLongDateString());
                        }
                    }
                    // Both readers are closed again here in case a query threw while one was open.
                    // The privacy steps below run even after a database error.
                    if (reader != null && !reader.IsClosed)
                        reader.Close();
                    if (reader2 != null && !reader2.IsClosed)
                        reader2.Close();

                    // The required-statement element is created if missing, and its text goes into
                    // oldvalue. Append replaces an attribute of the same name, so any older text
                    // is swapped out. If the element still has no value attribute when it reaches
                    // UpdateUserInfo, that method disables the active row holding this text.
                    XmlNode xPrivacyStatement = xCfg.SelectSingleNode("User/Info[@name='PRIVACYREQUIREDSTATEMENT']");
                    if (xPrivacyStatement == null)
                    {
                        xPrivacyStatement = xUser.OwnerDocument.CreateElement("Info");
                        xUser.AppendChild(xPrivacyStatement);
                        if (xPrivacyStatement.OwnerDocument != null)
                        {
                            XmlAttribute xEMailAttr = xPrivacyStatement.OwnerDocument.CreateAttribute("name");
                            xEMailAttr.Value = "PRIVACYREQUIREDSTATEMENT";
                            if (xPrivacyStatement.Attributes != null)
                                xPrivacyStatement.Attributes.Append(xEMailAttr);
                        }
                    }
                    if (xPrivacyStatement != null && xPrivacyStatement.OwnerDocument != null && xPrivacyStatement.Attributes != null)
                    {
                        XmlAttribute xPrivacyAttr = xPrivacyStatement.OwnerDocument.CreateAttribute("oldvalue");
                        // The statement text comes from the project's resource strings, not from
                        // the database.
                        xPrivacyAttr.Value = K2_ServerAPI.Properties.Resources.PrivacyRequiredStatement;
                        xPrivacyStatement.Attributes.Append(xPrivacyAttr);
                    }

                    // The same steps as above, for the optional statement.
                    xPrivacyStatement = xCfg.SelectSingleNode("User/Info[@name='PRIVACYOPTIONALSTATEMENT']");
                    if (xPrivacyStatement == null)
                    {
                        xPrivacyStatement = xUser.OwnerDocument.CreateElement("Info");
                        xUser.AppendChild(xPrivacyStatement);
                        if (xPrivacyStatement.OwnerDocument != null)
                        {
                            XmlAttribute xEMailAttr = xPrivacyStatement.OwnerDocument.CreateAttribute("name");
                            xEMailAttr.Value = "PRIVACYOPTIONALSTATEMENT";
                            if (xPrivacyStatement.Attributes != null)
                                xPrivacyStatement.Attributes.Append(xEMailAttr);
                        }
                    }
                    if (xPrivacyStatement != null && xPrivacyStatement.OwnerDocument != null && xPrivacyStatement.Attributes != null)
                    {
                        XmlAttribute xPrivacyAttr = xPrivacyStatement.OwnerDocument.CreateAttribute("oldvalue");
                        xPrivacyAttr.Value = K2_ServerAPI.Properties.Resources.PrivacyOptionalStatement;
                        xPrivacyStatement.Attributes.Append(xPrivacyAttr);
                    }
                }
                else
                {
                    // Without privacy statements both statement elements are taken out of User.
                    // SelectSingleNode returns only the first match, so at most one of each kind
                    // is removed per call.
                    XmlNode xPrivacyStatement = xUser.SelectSingleNode("Info[@name='PRIVACYREQUIREDSTATEMENT']");
                    if (xPrivacyStatement != null)
                        xUser.RemoveChild(xPrivacyStatement);
                    xPrivacyStatement = xUser.SelectSingleNode("Info[@name='PRIVACYOPTIONALSTATEMENT']");
                    if (xPrivacyStatement != null)
                        xUser.RemoveChild(xPrivacyStatement);
                }
            }
        }

        /// <summary>
        /// Writes the Info elements back to the information table for one configuration, using
        /// TBModified as the timestamp. An element whose oldvalue differs from its value, or that
        /// has no value, disables the active row holding the old value. An element with a value
        /// then pings the active row holding it, or inserts a new active row when none exists. The
        /// first error or failed insert returns false, leaving earlier changes in place; otherwise
        /// the result is true, including for a null list.
        /// </summary>
        internal static bool UpdateUserInfo(string ConfigurationCode, DateTime TBModified, XmlNodeList UserInfo, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            if (UserInfo != null)
            {
                foreach (XmlNode xnInfo in UserInfo)
                {
                    if (xnInfo.Attributes != null)
                    {
                        XmlAttribute xnNameAttr = xnInfo.Attributes["name"];
                        // Elements without a non-blank name attribute are skipped.
                        if (xnNameAttr != null && !string.IsNullOrWhiteSpace(xnNameAttr.Value))
                        {
                            string Name = xnNameAttr.Value;
                            XmlAttribute xnInfoAttr = xnInfo.Attributes["oldvalue"];
                            // From here on xnNameAttr holds the value attribute, not the name
                            // attribute.
                            xnNameAttr = xnInfo.Attributes["value"];
                            if (xnInfoAttr != null)
                            {
                                // When oldvalue equals value the row stays enabled, and the ping
                                // below refreshes it.
                                if (xnNameAttr == null || xnNameAttr.Value != xnInfoAttr.Value)
                                {
                                    // The disable touches only still-active rows holding exactly
                                    // the old value, and matching no row is not an error. Dates
                                    // use format "s", a culture-independent yyyy-MM-ddTHH:mm:ss
                                    // text that SQL Server parses the same way under any language
                                    // setting.
                                    string sql = "UPDATE [EB_ConfigurationsInformations] SET [DisableDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND [Name]='" + Name.Replace("'", "''") + "' AND [Value]='" + xnInfoAttr.Value.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')= '17991231'";

                                    try
                                    {
                                        SqlCommand command = new SqlCommand(sql, aSQLConn);
                                        command.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        if (aLogger != null)
                                        {
                                            aLogger.LogCritical(ex, ex.Message + " - UpdateUserInfo - {DT}", DateTime.UtcNow.ToLongDateString());
                                        }
                                        return false;
                                    }
                                }
                            }
                            // This runs whether or not a disable happened. An element with only
                            // oldvalue stops after the disable.
                            if (xnNameAttr != null)
                            {
                                try
                                {
                                    string sql;

                                    sql = "UPDATE [EB_ConfigurationsInformations] SET [PingDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND [Name]='" + Name.Replace("'", "''") + "' AND [Value]='" + xnNameAttr.Value.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')= '17991231'";

                                    SqlCommand command = new SqlCommand(sql, aSQLConn);

                                    // Zero rows updated means no active row holds this value, for
                                    // example right after the disable above. A new row is then
                                    // inserted, enabled from TBModified, with DisableDate and
                                    // PingDate both set to the sentinel date rather than
                                    // TBModified.
                                    if (command.ExecuteNonQuery() == 0)
                                    {
                                        string sql2 = "INSERT INTO [EB_ConfigurationsInformations] ([ConfigurationGUID], [EnableDate], [Name], [Value], [DisableDate], [PingDate], [TBCreated], [TBModified], [TBCreatedID], [TBModifiedID]) VALUES('" + ConfigurationCode.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + Name.Replace("'", "''") + "', '" + xnNameAttr.Value.Replace("'", "''") + "', '17991231', '17991231', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', -1, -1)";

                                        SqlCommand command2 = new SqlCommand(sql2, aSQLConn);
                                        if (command2.ExecuteNonQuery() != 1)
                                            return false; // => Insert error
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (aLogger != null)
                                    {
                                        aLogger.LogCritical(ex, ex.Message + " - UpdateUserInfo - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Extracts the identifiers a configuration is licensed by, in one of two modes. With a
        /// SUBSCRIPTIONKEY value it returns the subscription, the instance key and the Fragment
        /// names, and returns true even with no fragments. Otherwise it detects not-for-sale marker
        /// modules, removes each marked family's modules from the tree, and returns the serial
        /// attributes of the remaining Module elements. That result is true only when the remaining
        /// set fits the mode and every remaining module carries a serial.
        /// </summary>
        internal static bool GetSerials(ref XmlNode xCfg, out List<string> Serials, out string WebInstance, out string WebSubscription, out bool bNFS)
        {
            bNFS = false;
            Serials = null;
            WebInstance = string.Empty;
            WebSubscription = string.Empty;

            // A null tree returns false, with every out value at its empty default.
            if (xCfg != null)
            {
                XmlNode xInfo = xCfg.SelectSingleNode("User/Info[@name='SUBSCRIPTIONKEY']");
                if (xInfo != null && xInfo.Attributes != null)
                {
                    XmlAttribute xAttr = xInfo.Attributes["value"];
                    if (xAttr != null && !string.IsNullOrWhiteSpace(xAttr.Value))
                    {
                        WebSubscription = xAttr.Value;
                    }
                }
                // Web mode returns here. The module checks below do not run for subscribed
                // configurations, and bNFS stays false.
                if (!string.IsNullOrWhiteSpace(WebSubscription))
                {
                    xInfo = xCfg.SelectSingleNode("User/Info[@name='INSTANCEKEY']");
                    if (xInfo != null && xInfo.Attributes != null)
                    {
                        XmlAttribute xAttr = xInfo.Attributes["value"];
                        if (xAttr != null && !string.IsNullOrWhiteSpace(xAttr.Value))
                        {
                            WebInstance = xAttr.Value;
                        }
                    }
                    XmlNodeList xFragments = xCfg.SelectNodes("Modules/Fragment");
                    if (xFragments != null && xFragments.Count > 0)
                    {
                        foreach (XmlNode xFragment in xFragments)
                        {
                            if (xFragment.Attributes != null)
                            {
                                XmlAttribute xNameAttr = xFragment.Attributes["name"];
                                if (xNameAttr != null && !string.IsNullOrWhiteSpace(xNameAttr.Value))
                                {
                                    // Serials stays null when no fragment has a name, so callers
                                    // must allow for a true result paired with a null list.
                                    if (Serials == null)
                                        Serials = new List<string>();
                                    Serials.Add(xNameAttr.Value);
                                }
                            }
                        }
                    }
                    return true;
                }

                // Counts how many marker checks matched. Each of the four families adds at most
                // one, even when both of its edition markers are present.
                Int16 ModulesNotForSale = 0;

                // The marker names use a hyphenated edition prefix, so the starts-with filter
                // below removes the family's modules but not the marker itself.
                if (xCfg.SelectSingleNode("Modules/Module[@name='ResKit2C-Ent.NotForSale' or @name='ResKit2C-Pro.NotForSale']") != null)
                {
                    ModulesNotForSale++;

                    bNFS = true;

                    XmlNodeList xModulesNFS = xCfg.SelectNodes("Modules/Module[starts-with(@name, 'ResKit2C.') or starts-with(@name, 'AccountingPlus.') or starts-with(@name, 'BuyPlus.') or starts-with(@name, 'InventoryPlus.') or starts-with(@name, 'ManufacturePlus.') or starts-with(@name, 'SellPlus.')]");
                    if (xModulesNFS != null)
                    {
                        foreach (XmlNode xModuleNFS in xModulesNFS)
                        {
                            // Each matched module is detached from its Modules parent, so the
                            // caller's tree loses those elements permanently.
                            if (xModuleNFS.ParentNode != null)
                                xModuleNFS.ParentNode.RemoveChild(xModuleNFS);
                        }
                    }
                }
                if (xCfg.SelectSingleNode("Modules/Module[@name='Express-Ent.NotForSale' or @name='Express-Pro.NotForSale']") != null)
                {
                    ModulesNotForSale++;

                    bNFS = true;

                    XmlNodeList xModulesNFS = xCfg.SelectNodes("Modules/Module[starts-with(@name, 'Express.')]");
                    if (xModulesNFS != null)
                    {
                        foreach (XmlNode xModuleNFS in xModulesNFS)
                        {
                            if (xModuleNFS.ParentNode != null)
                                xModuleNFS.ParentNode.RemoveChild(xModuleNFS);
                        }
                    }
                }
                if (xCfg.SelectSingleNode("Modules/Module[@name='QnR-Ent.NotForSale' or @name='QnR-Pro.NotForSale']") != null)
                {
                    ModulesNotForSale++;

                    bNFS = true;

                    XmlNodeList xModulesNFS = xCfg.SelectNodes("Modules/Module[starts-with(@name, 'QnR.')]");
                    if (xModulesNFS != null)
                    {
                        foreach (XmlNode xModuleNFS in xModulesNFS)
                        {
                            if (xModuleNFS.ParentNode != null)
                                xModuleNFS.ParentNode.RemoveChild(xModuleNFS);
                        }
                    }
                }
                if (xCfg.SelectSingleNode("Modules/Module[@name='UPie-Ent.NotForSale' or @name='UPie-Pro.NotForSale']") != null)
                {
                    ModulesNotForSale++;

                    bNFS = true;

                    XmlNodeList xModulesNFS = xCfg.SelectNodes("Modules/Module[starts-with(@name, 'UPie.')]");
                    if (xModulesNFS != null)
                    {
                        foreach (XmlNode xModuleNFS in xModulesNFS)
                        {
                            if (xModuleNFS.ParentNode != null)
                                xModuleNFS.ParentNode.RemoveChild(xModuleNFS);
                        }
                    }
                }

                // The modules are selected again after the removals. A normal configuration needs
                // at least one module, while an NFS configuration must be left with exactly as
                // many modules as matched markers. One marker plus two family modules leaves one
                // module against a count of one and passes. An extra unrelated module makes two
                // and fails, as do both edition markers of one family.
                XmlNodeList xModules = xCfg.SelectNodes("Modules/Module");
                if (xModules != null && ((xModules.Count > 0 && !bNFS) || (xModules.Count == ModulesNotForSale && bNFS)))
                {
                    foreach (XmlNode xModule in xModules)
                    {
                        if (xModule.Attributes != null)
                        {
                            XmlAttribute xSerialAttr = xModule.Attributes["serial"];
                            if (xSerialAttr != null && !string.IsNullOrWhiteSpace(xSerialAttr.Value))
                            {
                                if (Serials == null)
                                    Serials = new List<string>();
                                Serials.Add(xSerialAttr.Value);
                            }
                        }
                    }
                    // True only if every module contributed a serial: one module without a serial
                    // attribute makes the counts differ. If no module has a serial, Serials stays
                    // null and the method falls through to false.
                    if (Serials != null)
                        return (Serials.Count == xModules.Count);
                }
            }

            return false;
        }

        /// <summary>
        /// Binds serials that are not yet assigned to any configuration to ConfigurationCode, and
        /// stamps their ping and modification times. Serials already tied to a configuration,
        /// including this one, are left unchanged, and serials missing from the table are ignored.
        /// The method returns nothing; a database error is only logged.
        /// </summary>
        internal static void UpdateSerials(string ConfigurationCode, DateTime TBModified, List<string> Serials, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            if (Serials != null && Serials.Count > 0)
            {
                string sql;
                bool bFirstSerial;

                // The WHERE clause treats a NULL and an empty ConfigurationGUID alike as
                // unassigned, which is what keeps existing assignments from being moved.
                sql = "UPDATE [dbo].[EB_Serials] SET [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "', [PingDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE ISNULL([ConfigurationGUID],'')='' AND [Serial] IN (";
                bFirstSerial = true;
                foreach (string s in Serials)
                {
                    if (!bFirstSerial)
                    {
                        sql += ",";
                    }
                    else
                    {
                        bFirstSerial = false;
                    }

                    sql += "'" + s.Replace("'", "''") + "'";
                }
                sql += ")";

                try
                {
                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    if (aLogger != null)
                    {
                        aLogger.LogCritical(ex, ex.Message + " - UpdateSerials - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
            }
        }

        /// <summary>
        /// Refreshes PingDate for the listed serials that belong to ConfigurationID. The result is
        /// true only when the number of updated rows equals the list length: three serials, one of
        /// which belongs elsewhere, update two rows and give false. A serial listed twice updates
        /// one row but counts twice, so duplicates also give false. A null or empty list, or a
        /// database error, returns false.
        /// </summary>
        internal static bool PingSerials(string ConfigurationID, DateTime TBModified, List<string> Serials, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            if (Serials != null && Serials.Count > 0)
            {
                string sql;
                bool bFirstSerial;

                sql = "UPDATE [EB_Serials] SET [PingDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationID.Replace("'", "''") + "' AND [Serial] IN (";
                bFirstSerial = true;
                foreach (string s in Serials)
                {
                    if (!bFirstSerial)
                    {
                        sql += ",";
                    }
                    else
                    {
                        bFirstSerial = false;
                    }

                    sql += "'" + s.Replace("'", "''") + "'";
                }
                sql += ")";

                try
                {
                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                    return (command.ExecuteNonQuery() == Serials.Count);
                }
                catch (Exception ex)
                {
                    if (aLogger != null)
                    {
                        aLogger.LogCritical(ex, ex.Message + " - PingSerials - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the Modules element from the configuration's active web fragments. Its children
        /// and attributes are cleared, then one Fragment element with a name attribute is added for
        /// each non-blank fragment row. The same names are returned in Serials, which stays null
        /// when none are found. After a database error, Modules holds whatever fragments were added
        /// before the failure.
        /// </summary>
        internal static void FillWebFragments(string ConfigurationCode, ref XmlNode xCfg, out List<string> Serials, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            Serials = null;

            XmlNode xModules = xCfg.SelectSingleNode("Modules");
            // A missing Modules element is created and appended to xCfg before filling.
            if (xModules == null && xCfg.OwnerDocument != null)
            {
                xModules = xCfg.OwnerDocument.CreateElement("Modules");
                xCfg.AppendChild(xModules);
            }

            if (xModules != null)
            {
                // XmlNode.RemoveAll clears the attributes as well as the children, so anything the
                // client put under Modules is dropped, including module entries.
                xModules.RemoveAll();

                string sql;

                sql = "SELECT [WebFragment] FROM [EB_ConfigurationsWebFragments] WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

                SqlDataReader reader = null;
                try
                {
                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                    reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        string FragmentName = string.Empty;

                        // Rows with a NULL or blank fragment name add nothing to either the tree
                        // or Serials.
                        if (!reader.IsDBNull(0) && xCfg.OwnerDocument != null)
                        {
                            FragmentName = reader.GetString(0);

                            if (!string.IsNullOrWhiteSpace(FragmentName))
                            {
                                XmlNode xFragment = xCfg.OwnerDocument.CreateElement("Fragment");
                                xModules.AppendChild(xFragment);
                                XmlAttribute xFragmentAttr = xCfg.OwnerDocument.CreateAttribute("name");
                                xFragmentAttr.Value = FragmentName;
                                if (xFragment.Attributes != null)
                                    xFragment.Attributes.Append(xFragmentAttr);
                                if (Serials == null)
                                    Serials = new List<string>();
                                Serials.Add(FragmentName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (aLogger != null)
                    {
                        aLogger.LogCritical(ex, ex.Message + " - FillWebFragments - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
                if (reader != null && !reader.IsClosed)
                    reader.Close();
            }
        }

        /// <summary>
        /// Applies the counting rule of PingSerials to active fragment rows. The result is true
        /// only when the number of refreshed rows equals the number of listed fragments. A null or
        /// empty list, or a database error, gives false.
        /// </summary>
        internal static bool PingWebFragments(string ConfigurationCode, DateTime TBModified, List<string> Fragments, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            if (Fragments != null && Fragments.Count > 0)
            {
                string sql;
                bool bFirstSerial;

                sql = "UPDATE [EB_ConfigurationsWebFragments] SET [PingDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND ISNULL(DisableDate, '17991231')='17991231' AND [WebFragment] IN (";
                bFirstSerial = true;
                foreach (string s in Fragments)
                {
                    if (!bFirstSerial)
                    {
                        sql += ",";
                    }
                    else
                    {
                        bFirstSerial = false;
                    }

                    sql += "'" + s.Replace("'", "''") + "'";
                }
                sql += ")";

                try
                {
                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                    return (command.ExecuteNonQuery() == Fragments.Count);
                }
                catch (Exception ex)
                {
                    if (aLogger != null)
                    {
                        aLogger.LogCritical(ex, ex.Message + " - PingWebFragments - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
            }
            else
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Merges the configuration's active host rows into the Address children of the XML Hosts
        /// element, matching each row on host name and MAC. Missing addresses are created with
        /// their ID, name and MAC and, depending on FillType, the four network attributes;
        /// differing values on existing addresses get old-prefixed copies of the database values.
        /// With RemoveMultipleCurrent, current addresses that match a row are marked saved, and if
        /// any were, the other current addresses are removed at the end.
        /// </summary>
        internal static void FillHostAddresses(string ConfigurationCode, FillType Type, bool RemoveMultipleCurrent, ref XmlNode xCfg, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            XmlNode xHost = xCfg.SelectSingleNode("Hosts");
            // Nothing is done without a Hosts element.
            if (xHost != null)
            {
                // CreatedNew records whether some current address matched a database row. It gates
                // the removal pass at the end.
                bool CreatedNew = false;
                string sql;

                sql = "SELECT [HostName], [MACAddress], [M4GOHost], [M4GOInstance], [IPAddress], [DNSSuffix], [HostGUID] FROM [EB_ConfigurationsHosts] WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

                SqlDataReader reader = null;
                try
                {
                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                    reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        string sHostName = string.Empty;
                        string sMACAddress = string.Empty;
                        string sM4GOHost = string.Empty;
                        string sM4GOInstance = string.Empty;
                        string sIPAddress = string.Empty;
                        string sDNSSuffix = string.Empty;

                        // Rows with a blank host name or MAC cannot be matched and are skipped.
                        // Blank optional columns become empty strings.
                        if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)) && !reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                        {
                            sHostName = reader.GetString(0);
                            sMACAddress = reader.GetString(1);
                            if (!reader.IsDBNull(2) && !string.IsNullOrWhiteSpace(reader.GetString(2)))
                                sM4GOHost = reader.GetString(2);
                            if (!reader.IsDBNull(3) && !string.IsNullOrWhiteSpace(reader.GetString(3)))
                                sM4GOInstance = reader.GetString(3);
                            if (!reader.IsDBNull(4) && !string.IsNullOrWhiteSpace(reader.GetString(4)))
                                sIPAddress = reader.GetString(4);
                            if (!reader.IsDBNull(5) && !string.IsNullOrWhiteSpace(reader.GetString(5)))
                                sDNSSuffix = reader.GetString(5);

                            bool bCreated = false;
                            // XPathLiteral quotes both values, so names or MACs that contain
                            // apostrophes or quotes still form a valid expression.
                            XmlNode xAddress = xCfg.SelectSingleNode("Hosts/Address[@name=" + XPathLiteral(sHostName) + " and @MAC=" + XPathLiteral(sMACAddress) + "]");
                            if (xAddress != null && xAddress.Attributes != null)
                            {
                                // A saved flag left by an earlier call is cleared first, so it
                                // reflects matches from this call only.
                                if (xAddress.Attributes["saved"] != null)
                                    xAddress.Attributes.Remove(xAddress.Attributes["saved"]);

                                if (RemoveMultipleCurrent)
                                {
                                    bool Multi;
                                    XmlAttribute xAddressAttr = xAddress.Attributes["current"];
                                    // The current attribute must parse as true. The matched
                                    // address is then marked saved=True, so the cleanup pass keeps
                                    // it.
                                    if (xAddressAttr != null && Boolean.TryParse(xAddressAttr.Value, out Multi) && Multi)
                                    {
                                        if (xAddress.Attributes["saved"] == null && xAddress.OwnerDocument != null)
                                        {
                                            XmlAttribute xAddressAttr2 = xAddress.OwnerDocument.CreateAttribute("saved");
                                            xAddress.Attributes.Append(xAddressAttr2);
                                        }
                                        xAddressAttr = xAddress.Attributes["saved"];
                                        if (xAddressAttr != null)
                                        {
                                            xAddressAttr.Value = bool.TrueString;
                                            CreatedNew = true;
                                        }
                                    }
                                }
                            }

                            // New Address elements take the stored HostGUID as their ID when one
                            // exists. VerifyHostAddresses later compares that ID with the
                            // database.
                            if (xAddress == null && xHost.OwnerDocument != null && Type != FillType.OnlyExisting)
                            {
                                xAddress = xHost.OwnerDocument.CreateElement("Address");
                                xHost.AppendChild(xAddress);
                                if (xAddress.OwnerDocument != null && xAddress.Attributes != null)
                                {
                                    if (!reader.IsDBNull(6) && !string.IsNullOrWhiteSpace(reader.GetString(6)))
                                    {
                                        XmlAttribute xHostAttr = xAddress.OwnerDocument.CreateAttribute("ID");
                                        xHostAttr.Value = reader.GetString(6);
                                        xAddress.Attributes.Append(xHostAttr);
                                    }
                                    XmlAttribute xAddressAttr = xAddress.OwnerDocument.CreateAttribute("name");
                                    xAddressAttr.Value = sHostName;
                                    xAddress.Attributes.Append(xAddressAttr);
                                    XmlAttribute xAddressAttr2 = xAddress.OwnerDocument.CreateAttribute("MAC");
                                    xAddressAttr2.Value = sMACAddress;
                                    xAddress.Attributes.Append(xAddressAttr2);
                                    bCreated = true;
                                }
                            }
                            if (xAddress != null)
                            {
                                // The attribute merge runs for newly created elements under any
                                // type, and for existing ones unless the type is OnlyMissing.
                                if (bCreated || Type != FillType.OnlyMissing)
                                {
                                    string tmpS;
                                    XmlAttribute xAddressAttr;

                                    tmpS = string.Empty;
                                    if (xAddress.Attributes != null)
                                    {
                                        xAddressAttr = xAddress.Attributes["M4host"];
                                        if (xAddressAttr != null && !string.IsNullOrWhiteSpace(xAddressAttr.Value))
                                            tmpS = xAddressAttr.Value;
                                    }
                                    // Same rule as FillUserInfo. A created element receives M4host
                                    // under All or oldM4host under OnlyMissing, while an existing
                                    // one receives oldM4host only when its value differs and none
                                    // exists yet. The same pattern repeats for instance, IP and
                                    // DNS suffix; for example, XML IP A and database IP B give
                                    // oldIP=B.
                                    if (bCreated || (tmpS != sM4GOHost && (xAddress.Attributes == null || xAddress.Attributes["oldM4host"] == null)))
                                    {
                                        if (xAddress.OwnerDocument != null)
                                        {
                                            xAddressAttr = xAddress.OwnerDocument.CreateAttribute((bCreated && Type != FillType.OnlyMissing) ? "M4host" : "oldM4host");
                                            xAddressAttr.Value = sM4GOHost;
                                            if (xAddress.Attributes != null)
                                                xAddress.Attributes.Append(xAddressAttr);
                                        }
                                    }
                                    tmpS = string.Empty;
                                    if (xAddress.Attributes != null)
                                    {
                                        xAddressAttr = xAddress.Attributes["M4instance"];
                                        if (xAddressAttr != null && !string.IsNullOrWhiteSpace(xAddressAttr.Value))
                                            tmpS = xAddressAttr.Value;
                                    }
                                    if (bCreated || (tmpS != sM4GOInstance && (xAddress.Attributes == null || xAddress.Attributes["oldM4instance"] == null)))
                                    {
                                        if (xAddress.OwnerDocument != null)
                                        {
                                            xAddressAttr = xAddress.OwnerDocument.CreateAttribute((bCreated && Type != FillType.OnlyMissing) ? "M4instance" : "oldM4instance");
                                            xAddressAttr.Value = sM4GOInstance;
                                            if (xAddress.Attributes != null)
                                                xAddress.Attributes.Append(xAddressAttr);
                                        }
                                    }
                                    tmpS = string.Empty;
                                    if (xAddress.Attributes != null)
                                    {
                                        xAddressAttr = xAddress.Attributes["IP"];
                                        if (xAddressAttr != null && !string.IsNullOrWhiteSpace(xAddressAttr.Value))
                                            tmpS = xAddressAttr.Value;
                                    }
                                    if (bCreated || (tmpS != sIPAddress && (xAddress.Attributes == null || xAddress.Attributes["oldIP"] == null)))
                                    {
                                        if (xAddress.OwnerDocument != null)
                                        {
                                            xAddressAttr = xAddress.OwnerDocument.CreateAttribute((bCreated && Type != FillType.OnlyMissing) ? "IP" : "oldIP");
                                            xAddressAttr.Value = sIPAddress;
                                            if (xAddress.Attributes != null)
                                                xAddress.Attributes.Append(xAddressAttr);
                                        }
                                    }
                                    tmpS = string.Empty;
                                    if (xAddress.Attributes != null)
                                    {
                                        xAddressAttr = xAddress.Attributes["DNSsuffix"];
                                        if (xAddressAttr != null && !string.IsNullOrWhiteSpace(xAddressAttr.Value))
                                            tmpS = xAddressAttr.Value;
                                    }
                                    if (bCreated || (tmpS != sDNSSuffix && (xAddress.Attributes == null || xAddress.Attributes["oldDNSsuffix"] == null)))
                                    {
                                        if (xAddress.OwnerDocument != null)
                                        {
                                            xAddressAttr = xAddress.OwnerDocument.CreateAttribute((bCreated && Type != FillType.OnlyMissing) ? "DNSsuffix" : "oldDNSsuffix");
                                            xAddressAttr.Value = sDNSSuffix;
                                            if (xAddress.Attributes != null)
                                                xAddress.Attributes.Append(xAddressAttr);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (aLogger != null)
                    {
                        aLogger.LogCritical(ex, ex.Message + " - FillHostAddresses - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
                if (reader != null && !reader.IsClosed)
                    reader.Close();

                // Cleanup pass: an Address flagged current is removed unless its saved attribute
                // parses as true, and an unparseable saved value keeps the element. Example:
                // current H1 matched a row and got saved=True, current H2 had no row, so H2 is
                // removed. The saved attribute stays on kept elements until the next call clears
                // it.
                if (RemoveMultipleCurrent && CreatedNew)
                {
                    // remove old "current" elements!
                    for (int i = 0; i < xHost.ChildNodes.Count; i++)
                    {
                        XmlNode xAddress = xHost.ChildNodes[i];
                        if (xAddress != null && xAddress.NodeType == XmlNodeType.Element && xAddress.Name == "Address" && xAddress.Attributes != null)
                        {
                            bool Current = false;
                            bool Saved = false;
                            XmlAttribute xAddressAttr = xAddress.Attributes["current"];
                            if (xAddressAttr != null && Boolean.TryParse(xAddressAttr.Value, out Current) && Current)
                            {
                                xAddressAttr = xAddress.Attributes["saved"];
                                if (xAddressAttr == null || (Boolean.TryParse(xAddressAttr.Value, out Saved) && !Saved))
                                {
                                    xHost.RemoveChild(xAddress);
                                    // Stepping the index back keeps it on the sibling that moved
                                    // into the removed slot, because ChildNodes is a live list.
                                    i--;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the XML addresses back to the hosts table and decides the current host. For each
        /// address with a name and MAC, it looks up the active HostGUID, disables the row described
        /// by any old-prefixed attributes, then pings the row matching the current attribute values
        /// or inserts it. The result is true only when at least one address is flagged current,
        /// with CurrentHost holding a GUID; the first error returns false.
        /// </summary>
        internal static bool UpdateHostAddresses(string ConfigurationCode, DateTime TBModified, XmlNodeList HostAddresses, out string CurrentHost, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            CurrentHost = string.Empty;
            if (HostAddresses != null)
            {
                foreach (XmlNode xnAddress in HostAddresses)
                {
                    if (xnAddress.Attributes != null)
                    {
                        XmlAttribute NameAttr = xnAddress.Attributes["name"];
                        XmlAttribute MACAttr = xnAddress.Attributes["MAC"];
                        if (NameAttr != null && !string.IsNullOrWhiteSpace(NameAttr.Value) && MACAttr != null && !string.IsNullOrWhiteSpace(MACAttr.Value))
                        {
                            string HostName = NameAttr.Value;
                            string MACAddress = MACAttr.Value;
                            string HostGUID = string.Empty;

                            // The lookup happens before the disable below so the GUID carries
                            // over. Once the old row is disabled, the ping finds no match, and the
                            // inserted replacement reuses this HostGUID.
                            string sql2 = "SELECT TOP 1 [HostGUID] FROM [EB_ConfigurationsHosts] WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND [HostName]='" + HostName.Replace("'", "''") + "' AND [MACAddress]='" + MACAddress.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

                            SqlDataReader reader = null;
                            try
                            {
                                SqlCommand command = new SqlCommand(sql2, aSQLConn);
                                reader = command.ExecuteReader();

                                if (reader.Read() && !reader.IsDBNull(0))
                                {
                                    HostGUID = reader.GetString(0);
                                }
                                reader.Close();
                            }
                            catch (Exception ex)
                            {
                                if (aLogger != null)
                                {
                                    aLogger.LogCritical(ex, ex.Message + " - UpdateHostAddresses - {DT}", DateTime.UtcNow.ToLongDateString());
                                }
                                // The reader is closed on failure as well, so the connection is
                                // not left with an open reader.
                                if (reader != null && !reader.IsClosed)
                                    reader.Close();
                                return false;
                            }

                            XmlAttribute M4HostAttr = xnAddress.Attributes["M4host"];
                            XmlAttribute M4InstanceAttr = xnAddress.Attributes["M4instance"];
                            XmlAttribute IPAttr = xnAddress.Attributes["IP"];
                            XmlAttribute DNSSuffixAttr = xnAddress.Attributes["DNSsuffix"];

                            // Any old-prefixed attribute triggers the disable. Fields without an
                            // old value are matched on their current value, and fields with
                            // neither are matched against an empty string.
                            if (xnAddress.Attributes["oldM4host"] != null || xnAddress.Attributes["oldM4instance"] != null || xnAddress.Attributes["oldIP"] != null || xnAddress.Attributes["oldDNSsuffix"] != null)
                            {
                                string M4host = string.Empty;
                                XmlAttribute xnAddressAttr = xnAddress.Attributes["oldM4host"];
                                if (xnAddressAttr != null)
                                {
                                    M4host = xnAddressAttr.Value;
                                }
                                else if (M4HostAttr != null)
                                {
                                    M4host = M4HostAttr.Value;
                                }
                                string M4instance = string.Empty;
                                xnAddressAttr = xnAddress.Attributes["oldM4instance"];
                                if (xnAddressAttr != null)
                                {
                                    M4instance = xnAddressAttr.Value;
                                }
                                else if (M4InstanceAttr != null)
                                {
                                    M4instance = M4InstanceAttr.Value;
                                }
                                string IP = string.Empty;
                                xnAddressAttr = xnAddress.Attributes["oldIP"];
                                if (xnAddressAttr != null)
                                {
                                    IP = xnAddressAttr.Value;
                                }
                                else if (IPAttr != null)
                                {
                                    IP = IPAttr.Value;
                                }
                                string DNSSuffix = string.Empty;
                                xnAddressAttr = xnAddress.Attributes["oldDNSsuffix"];
                                if (xnAddressAttr != null)
                                {
                                    DNSSuffix = xnAddressAttr.Value;
                                }
                                else if (DNSSuffixAttr != null)
                                {
                                    DNSSuffix = DNSSuffixAttr.Value;
                                }

                                string sql = "UPDATE [EB_ConfigurationsHosts] SET [DisableDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND [HostName]='" + HostName.Replace("'", "''") + "' AND [MACAddress]='" + MACAddress.Replace("'", "''") + "' AND [M4GOHost]='" + M4host.Replace("'", "''") + "' AND [M4GOInstance]='" + M4instance.Replace("'", "''") + "' AND [IPAddress]='" + IP.Replace("'", "''") + "' AND [DNSSuffix]='" + DNSSuffix.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')= '17991231'";

                                try
                                {
                                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                                    // Matching no row here is not treated as an error.
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    if (aLogger != null)
                                    {
                                        aLogger.LogCritical(ex, ex.Message + " - UpdateHostAddresses - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                    return false;
                                }
                            }

                            // Pinging or inserting needs all four current attributes. An address
                            // missing one of them is at most disabled.
                            if (M4HostAttr != null && M4InstanceAttr != null && IPAttr != null && DNSSuffixAttr != null) // => ==> Record valido :-)
                            {
                                bool Current = false;
                                XmlAttribute xnAddressAttr = xnAddress.Attributes["current"];
                                if (xnAddressAttr != null)
                                {
                                    Boolean.TryParse(xnAddressAttr.Value, out Current);
                                }

                                // Without a stored GUID, a current address reuses the GUID of a
                                // current address processed earlier, so several current addresses
                                // share one host identity; other addresses get a new uppercase
                                // GUID. Example: two current addresses with no rows both end up
                                // with the first one's new GUID.
                                if (string.IsNullOrWhiteSpace(HostGUID))
                                {
                                    if (Current && !string.IsNullOrWhiteSpace(CurrentHost))
                                    {
                                        HostGUID = CurrentHost;
                                    }
                                    else
                                    {
                                        HostGUID = Guid.NewGuid().ToString().ToUpper();
                                    }
                                }
                                // CurrentHost follows the last current address processed, even one
                                // that has its own stored GUID.
                                if (Current)
                                {
                                    CurrentHost = HostGUID;
                                }

                                // For a current address the HostGUID column is forced to
                                // CurrentHost. For other addresses a stored GUID is kept and only
                                // an empty one is filled in.
                                string sql = "UPDATE [EB_ConfigurationsHosts] SET [PingDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', " + ((Current && !string.IsNullOrWhiteSpace(CurrentHost)) ? "[HostGUID]='" + CurrentHost.Replace("'", "''") + "', " : "[HostGUID]=CASE WHEN ISNULL([HostGUID], '')<>'' THEN [HostGUID] ELSE '" + HostGUID.Replace("'", "''") + "' END, ") + "[TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND [HostName]='" + HostName.Replace("'", "''") + "' AND [MACAddress]='" + MACAddress.Replace("'", "''") + "' AND [M4GOHost]='" + M4HostAttr.Value.Replace("'", "''") + "' AND [M4GOInstance]='" + M4InstanceAttr.Value.Replace("'", "''") + "' AND [IPAddress]='" + IPAttr.Value.Replace("'", "''") + "' AND [DNSSuffix]='" + DNSSuffixAttr.Value.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')='17991231'";

                                try
                                {
                                    SqlCommand command = new SqlCommand(sql, aSQLConn);

                                    // Zero rows means this exact combination is not active, so a
                                    // new active row is inserted with sentinel DisableDate and
                                    // PingDate. An insert that affects anything other than one row
                                    // returns false.
                                    if (command.ExecuteNonQuery() == 0)
                                    {
                                        string sql3 = "INSERT INTO [EB_ConfigurationsHosts] ([ConfigurationGUID], [EnableDate], [HostName], [MACAddress], [M4GOHost], [M4GOInstance], [IPAddress], [DNSSuffix], [DisableDate], [PingDate], [HostGUID], [TBCreated], [TBModified], [TBCreatedID], [TBModifiedID]) VALUES('" + ConfigurationCode.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + HostName.Replace("'", "''") + "', '" + MACAddress.Replace("'", "''") + "', '" + M4HostAttr.Value.Replace("'", "''") + "', '" + M4InstanceAttr.Value.Replace("'", "''") + "', '" + IPAttr.Value.Replace("'", "''") + "', '" + DNSSuffixAttr.Value.Replace("'", "''") + "', '17991231', '17991231', '" + HostGUID.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', -1, -1)";
                                        SqlCommand command2 = new SqlCommand(sql3, aSQLConn);
                                        if (command2.ExecuteNonQuery() != 1)
                                            return false; // => Insert error
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (aLogger != null)
                                    {
                                        aLogger.LogCritical(ex, ex.Message + " - UpdateHostAddresses - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return (!string.IsNullOrWhiteSpace(CurrentHost));
        }

        /// <summary>
        /// Checks the client's addresses against the stored hosts and applies their changes. It
        /// returns null on a database error, a message from the resources or a literal for the
        /// first failing address (stopping there), or an empty string once the loop completes.
        /// Addresses must not be null, because it is enumerated without a check.
        /// </summary>
        internal static string VerifyHostAddresses(string ConfigurationID, DateTime TBModified, XmlNodeList Addresses, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            foreach (XmlNode xnAddress in Addresses)
            {
                if (xnAddress.Attributes != null)
                {
                    XmlAttribute IDAttr = xnAddress.Attributes["ID"];
                    bool skippingCheck = false;
                    // An address without a non-blank ID, name or MAC fails with the hostInvalid
                    // resource text.
                    if (IDAttr != null && !string.IsNullOrWhiteSpace(IDAttr.Value))
                    {
                        XmlAttribute NameAttr = xnAddress.Attributes["name"];
                        XmlAttribute MACAttr = xnAddress.Attributes["MAC"];
                        if (NameAttr != null && !string.IsNullOrWhiteSpace(NameAttr.Value) && MACAttr != null && !string.IsNullOrWhiteSpace(MACAttr.Value))
                        {
                            string RequestID = IDAttr.Value;
                            string id = string.Empty;
                            string HostName = NameAttr.Value;
                            string MACAddress = MACAttr.Value;

                            string sql2 = "SELECT TOP 1 [HostGUID] FROM [EB_ConfigurationsHosts] WHERE [ConfigurationGUID]='" + ConfigurationID.Replace("'", "''") + "' AND [HostName]='" + HostName.Replace("'", "''") + "' AND [MACAddress]='" + MACAddress.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

                            SqlDataReader reader = null;
                            try
                            {
                                SqlCommand command = new SqlCommand(sql2, aSQLConn);
                                reader = command.ExecuteReader();

                                if (reader.Read() && !reader.IsDBNull(0))
                                {
                                    id = reader.GetString(0);
                                }
                                reader.Close();
                            }
                            catch (Exception ex)
                            {
                                if (aLogger != null)
                                {
                                    aLogger.LogCritical(ex, ex.Message + " - VerifyHostAddresses - {DT}", DateTime.UtcNow.ToLongDateString());
                                }
                                // The reader is closed before returning, so the connection is not
                                // left with an open reader.
                                if (reader != null && !reader.IsClosed)
                                    reader.Close();
                                return null; // => DB Error
                            }

                            // The ID must equal the stored HostGUID. A host with no stored row is
                            // tolerated only when several addresses are sent; it is then skipped
                            // without any database change. As the only address it fails: one
                            // address with ID X and no row gives hostIDInvalid, as does any stored
                            // GUID that differs.
                            if (id != RequestID)
                            {
                                if (string.IsNullOrEmpty(id) && Addresses.Count != 1)
                                {
                                    skippingCheck = true;
                                }
                                else
                                {
                                    return K2_ServerAPI.Properties.Resources.hostIDInvalid;
                                }
                            }

                            if (!skippingCheck)
                            {
                                XmlAttribute M4HostAttr = xnAddress.Attributes["M4host"];
                                XmlAttribute M4InstanceAttr = xnAddress.Attributes["M4instance"];
                                XmlAttribute IPAttr = xnAddress.Attributes["IP"];
                                XmlAttribute DNSSuffixAttr = xnAddress.Attributes["DNSsuffix"];
                                bool Disabled = false;

                                // The old values are assembled as in UpdateHostAddresses,
                                // preferring each old-prefixed attribute and falling back to the
                                // current one.
                                if (xnAddress.Attributes["oldM4host"] != null || xnAddress.Attributes["oldM4instance"] != null || xnAddress.Attributes["oldIP"] != null || xnAddress.Attributes["oldDNSsuffix"] != null)
                                {
                                    string M4host = string.Empty;
                                    XmlAttribute xnAddressAttr = xnAddress.Attributes["oldM4host"];
                                    if (xnAddressAttr != null)
                                    {
                                        M4host = xnAddressAttr.Value;
                                    }
                                    else if (M4HostAttr != null)
                                    {
                                        M4host = M4HostAttr.Value;
                                    }
                                    string M4instance = string.Empty;
                                    xnAddressAttr = xnAddress.Attributes["oldM4instance"];
                                    if (xnAddressAttr != null)
                                    {
                                        M4instance = xnAddressAttr.Value;
                                    }
                                    else if (M4InstanceAttr != null)
                                    {
                                        M4instance = M4InstanceAttr.Value;
                                    }
                                    string IP = string.Empty;
                                    xnAddressAttr = xnAddress.Attributes["oldIP"];
                                    if (xnAddressAttr != null)
                                    {
                                        IP = xnAddressAttr.Value;
                                    }
                                    else if (IPAttr != null)
                                    {
                                        IP = IPAttr.Value;
                                    }
                                    string DNSSuffix = string.Empty;
                                    xnAddressAttr = xnAddress.Attributes["oldDNSsuffix"];
                                    if (xnAddressAttr != null)
                                    {
                                        DNSSuffix = xnAddressAttr.Value;
                                    }
                                    else if (DNSSuffixAttr != null)
                                    {
                                        DNSSuffix = DNSSuffixAttr.Value;
                                    }

                                    string sql = "UPDATE [EB_ConfigurationsHosts] SET [DisableDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationID.Replace("'", "''") + "' AND [HostName]='" + HostName.Replace("'", "''") + "' AND [MACAddress]='" + MACAddress.Replace("'", "''") + "' AND [M4GOHost]='" + M4host.Replace("'", "''") + "' AND [M4GOInstance]='" + M4instance.Replace("'", "''") + "' AND [IPAddress]='" + IP.Replace("'", "''") + "' AND [DNSSuffix]='" + DNSSuffix.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')= '17991231'";

                                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                                    try
                                    {
                                        // Unlike UpdateHostAddresses, the disable must affect
                                        // exactly one row. Zero or several rows return a message
                                        // instead of continuing.
                                        if (command.ExecuteNonQuery() != 1)
                                            return "Unable to disable host address";
                                        Disabled = true;
                                    }
                                    catch (Exception ex)
                                    {
                                        if (aLogger != null)
                                        {
                                            aLogger.LogCritical(ex, ex.Message + " - VerifyHostAddresses - {DT}", DateTime.UtcNow.ToLongDateString());
                                        }
                                        return null;
                                    }
                                }

                                // Disabled decides whether the insert below may run. A missing
                                // active row is accepted only as the replacement of the row just
                                // disabled.
                                if (M4HostAttr != null && M4InstanceAttr != null && IPAttr != null && DNSSuffixAttr != null) // => ==> Record valido :-)
                                {
                                    // An empty stored HostGUID is filled with the requested ID,
                                    // and a non-empty one is kept.
                                    string sql = "UPDATE [EB_ConfigurationsHosts] SET [PingDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [HostGUID]=CASE WHEN ISNULL([HostGUID], '')<>'' THEN [HostGUID] ELSE '" + RequestID.Replace("'", "''") + "' END, [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationID.Replace("'", "''") + "' AND [HostName]='" + HostName.Replace("'", "''") + "' AND [MACAddress]='" + MACAddress.Replace("'", "''") + "' AND [M4GOHost]='" + M4HostAttr.Value.Replace("'", "''") + "' AND [M4GOInstance]='" + M4InstanceAttr.Value.Replace("'", "''") + "' AND [IPAddress]='" + IPAttr.Value.Replace("'", "''") + "' AND [DNSSuffix]='" + DNSSuffixAttr.Value.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')= '17991231'";

                                    try
                                    {
                                        SqlCommand command = new SqlCommand(sql, aSQLConn);

                                        if (command.ExecuteNonQuery() == 0)
                                        {
                                            string sql3 = "INSERT INTO [EB_ConfigurationsHosts] ([ConfigurationGUID], [EnableDate], [HostName], [MACAddress], [M4GOHost], [M4GOInstance], [IPAddress], [DNSSuffix], [DisableDate], [PingDate], [HostGUID], [TBCreated], [TBModified], [TBCreatedID], [TBModifiedID]) VALUES('" + ConfigurationID.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + HostName.Replace("'", "''") + "', '" + MACAddress.Replace("'", "''") + "', '" + M4HostAttr.Value.Replace("'", "''") + "', '" + M4InstanceAttr.Value.Replace("'", "''") + "', '" + IPAttr.Value.Replace("'", "''") + "', '" + DNSSuffixAttr.Value.Replace("'", "''") + "', '17991231', '17991231', '" + RequestID.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', -1, -1)";
                                            SqlCommand command2 = new SqlCommand(sql3, aSQLConn);
                                            // The condition short-circuits: when nothing was
                                            // disabled, the insert is not executed and the message
                                            // is returned.
                                            if (!Disabled || command2.ExecuteNonQuery() != 1)
                                                return "Unable to enable or ping host address";
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (aLogger != null)
                                        {
                                            aLogger.LogCritical(ex, ex.Message + " - VerifyHostAddresses - {DT}", DateTime.UtcNow.ToLongDateString());
                                        }
                                        return null;
                                    }
                                }
                            }
                        }
                        else
                        {
                            return K2_ServerAPI.Properties.Resources.hostInvalid;
                        }
                    }
                    else
                    {
                        return K2_ServerAPI.Properties.Resources.hostInvalid;
                    }
                }
            }
            // The empty string signals success. Callers tell it apart from null, which means a
            // database error.
            return "";
        }

        /// <summary>
        /// Merges active company rows into the Database children of the Companies element, matching
        /// each row on server and company name. It uses the same FillType and old-prefixed
        /// attribute rules as FillHostAddresses for name (the database name), companyname,
        /// taxidnumber and fiscalcode. There is no current or saved handling. New elements take the
        /// stored CompanyGUID as their ID when present.
        /// </summary>
        internal static void FillCompanyDatabases(string ConfigurationCode, FillType Type, ref XmlNode xCfg, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            XmlNode xCompanies = xCfg.SelectSingleNode("Companies");
            if (xCompanies != null)
            {
                string sql;

                sql = "SELECT [DBServer], [Name], [DBName], [CompanyName], [TaxIdNumber], [FiscalCode], [CompanyGUID] FROM [EB_ConfigurationsCompanies] WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

                SqlDataReader reader = null;
                try
                {
                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                    reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        string DBServer = string.Empty;
                        string Name = string.Empty;
                        string DBName = string.Empty;
                        string CompanyName = string.Empty;
                        string TaxIdNumber = string.Empty;
                        string FiscalCode = string.Empty;

                        // Rows with a blank server or company name are skipped. Blank optional
                        // columns become empty strings.
                        if (!reader.IsDBNull(0) && !string.IsNullOrWhiteSpace(reader.GetString(0)) && !reader.IsDBNull(1) && !string.IsNullOrWhiteSpace(reader.GetString(1)))
                        {
                            DBServer = reader.GetString(0);
                            Name = reader.GetString(1);
                            if (!reader.IsDBNull(2) && !string.IsNullOrWhiteSpace(reader.GetString(2)))
                                DBName = reader.GetString(2);
                            if (!reader.IsDBNull(3) && !string.IsNullOrWhiteSpace(reader.GetString(3)))
                                CompanyName = reader.GetString(3);
                            if (!reader.IsDBNull(4) && !string.IsNullOrWhiteSpace(reader.GetString(4)))
                                TaxIdNumber = reader.GetString(4);
                            if (!reader.IsDBNull(5) && !string.IsNullOrWhiteSpace(reader.GetString(5)))
                                FiscalCode = reader.GetString(5);

                            bool Created = false;

                            XmlNode xCompany = xCfg.SelectSingleNode("Companies/Database[@server=" + XPathLiteral(DBServer) + " and @company=" + XPathLiteral(Name) + "]");
                            // Under OnlyExisting no element is created, and an unmatched row
                            // changes nothing.
                            if (xCompany == null && Type != FillType.OnlyExisting && xCfg.OwnerDocument != null)
                            {
                                xCompany = xCfg.OwnerDocument.CreateElement("Database");
                                xCompanies.AppendChild(xCompany);
                                if (!reader.IsDBNull(6) && !string.IsNullOrWhiteSpace(reader.GetString(6)))
                                {
                                    XmlAttribute xCompanyAttr = xCfg.OwnerDocument.CreateAttribute("ID");
                                    xCompanyAttr.Value = reader.GetString(6);
                                    if (xCompany.Attributes != null)
                                        xCompany.Attributes.Append(xCompanyAttr);
                                }
                                XmlAttribute xServerAttr = xCfg.OwnerDocument.CreateAttribute("server");
                                xServerAttr.Value = DBServer;
                                if (xCompany.Attributes != null)
                                    xCompany.Attributes.Append(xServerAttr);
                                XmlAttribute xCompanyAttr2 = xCfg.OwnerDocument.CreateAttribute("company");
                                xCompanyAttr2.Value = Name;
                                if (xCompany.Attributes != null)
                                    xCompany.Attributes.Append(xCompanyAttr2);
                                Created = true;
                            }
                            if (xCompany != null)
                            {
                                if (Created || Type != FillType.OnlyMissing)
                                {
                                    string tmpS;
                                    XmlAttribute xCompanyAttr;

                                    tmpS = string.Empty;
                                    if (xCompany.Attributes != null)
                                    {
                                        xCompanyAttr = xCompany.Attributes["name"];
                                        if (xCompanyAttr != null && !string.IsNullOrWhiteSpace(xCompanyAttr.Value))
                                            tmpS = xCompanyAttr.Value;
                                    }
                                    // Example under All: XML name A and database name B give
                                    // oldname=B beside name=A, and a second fill keeps that first
                                    // oldname.
                                    if (Created || (tmpS != DBName && (xCompany.Attributes == null || xCompany.Attributes["oldname"] == null)))
                                    {
                                        if (xCfg.OwnerDocument != null)
                                        {
                                            xCompanyAttr = xCfg.OwnerDocument.CreateAttribute((Created && Type != FillType.OnlyMissing) ? "name" : "oldname");
                                            xCompanyAttr.Value = DBName;
                                            if (xCompany.Attributes != null)
                                                xCompany.Attributes.Append(xCompanyAttr);
                                        }
                                    }
                                    tmpS = string.Empty;
                                    if (xCompany.Attributes != null)
                                    {
                                        xCompanyAttr = xCompany.Attributes["companyname"];
                                        if (xCompanyAttr != null && !string.IsNullOrWhiteSpace(xCompanyAttr.Value))
                                            tmpS = xCompanyAttr.Value;
                                    }
                                    if (Created || (tmpS != CompanyName && (xCompany.Attributes == null || xCompany.Attributes["oldcompanyname"] == null)))
                                    {
                                        if (xCfg.OwnerDocument != null)
                                        {
                                            xCompanyAttr = xCfg.OwnerDocument.CreateAttribute((Created && Type != FillType.OnlyMissing) ? "companyname" : "oldcompanyname");
                                            xCompanyAttr.Value = CompanyName;
                                            if (xCompany.Attributes != null)
                                                xCompany.Attributes.Append(xCompanyAttr);
                                        }
                                    }
                                    tmpS = string.Empty;
                                    if (xCompany.Attributes != null)
                                    {
                                        xCompanyAttr = xCompany.Attributes["taxidnumber"];
                                        if (xCompanyAttr != null && !string.IsNullOrWhiteSpace(xCompanyAttr.Value))
                                            tmpS = xCompanyAttr.Value;
                                    }
                                    if (Created || (tmpS != TaxIdNumber && (xCompany.Attributes == null || xCompany.Attributes["oldtaxidnumber"] == null)))
                                    {
                                        if (xCfg.OwnerDocument != null)
                                        {
                                            xCompanyAttr = xCfg.OwnerDocument.CreateAttribute((Created && Type != FillType.OnlyMissing) ? "taxidnumber" : "oldtaxidnumber");
                                            xCompanyAttr.Value = TaxIdNumber;
                                            if (xCompany.Attributes != null)
                                                xCompany.Attributes.Append(xCompanyAttr);
                                        }
                                    }
                                    tmpS = string.Empty;
                                    if (xCompany.Attributes != null)
                                    {
                                        xCompanyAttr = xCompany.Attributes["fiscalcode"];
                                        if (xCompanyAttr != null && !string.IsNullOrWhiteSpace(xCompanyAttr.Value))
                                            tmpS = xCompanyAttr.Value;
                                    }
                                    if (Created || (tmpS != FiscalCode && (xCompany.Attributes == null || xCompany.Attributes["oldfiscalcode"] == null)))
                                    {
                                        if (xCfg.OwnerDocument != null)
                                        {
                                            xCompanyAttr = xCfg.OwnerDocument.CreateAttribute((Created && Type != FillType.OnlyMissing) ? "fiscalcode" : "oldfiscalcode");
                                            xCompanyAttr.Value = FiscalCode;
                                            if (xCompany.Attributes != null)
                                                xCompany.Attributes.Append(xCompanyAttr);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (aLogger != null)
                    {
                        aLogger.LogCritical(ex, ex.Message + " - FillCompanyDatabases - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
                if (reader != null && !reader.IsClosed)
                    reader.Close();
            }
        }

        /// <summary>
        /// The company counterpart of UpdateHostAddresses. It looks up the CompanyGUID by server
        /// and company name, disables the row described by old-prefixed attributes, then pings or
        /// inserts the row matching the current name, companyname, taxidnumber and fiscalcode.
        /// CurrentCompany gets the GUID of the last company flagged current, and current companies
        /// without a stored GUID share it. The result is true only if some company was flagged
        /// current.
        /// </summary>
        internal static bool UpdateCompanyDatabases(string ConfigurationCode, DateTime TBModified, XmlNodeList Companies, out string CurrentCompany, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            CurrentCompany = string.Empty;
            if (Companies != null)
            {
                foreach (XmlNode xnCompany in Companies)
                {
                    if (xnCompany.Attributes != null)
                    {
                        XmlAttribute ServerAttr = xnCompany.Attributes["server"];
                        XmlAttribute CompanyAttr = xnCompany.Attributes["company"];
                        if (ServerAttr != null && !string.IsNullOrWhiteSpace(ServerAttr.Value) && CompanyAttr != null && !string.IsNullOrWhiteSpace(CompanyAttr.Value))
                        {
                            string DBServer = ServerAttr.Value;
                            string Name = CompanyAttr.Value;
                            string CompanyGUID = string.Empty;

                            // The GUID is looked up before the disable, so a replacement row keeps
                            // the same CompanyGUID.
                            string sql2 = "SELECT TOP 1 [CompanyGUID] FROM [EB_ConfigurationsCompanies] WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND [DBServer]='" + DBServer.Replace("'", "''") + "' AND [Name]='" + Name.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

                            SqlDataReader reader = null;
                            try
                            {
                                SqlCommand command = new SqlCommand(sql2, aSQLConn);
                                reader = command.ExecuteReader();

                                if (reader.Read() && !reader.IsDBNull(0))
                                {
                                    CompanyGUID = reader.GetString(0);
                                }
                                reader.Close();
                            }
                            catch (Exception ex)
                            {
                                if (aLogger != null)
                                {
                                    aLogger.LogCritical(ex, ex.Message + " - UpdateCompanyDatabases - {DT}", DateTime.UtcNow.ToLongDateString());
                                }
                                if (reader != null && !reader.IsClosed)
                                    reader.Close();
                                return false;
                            }

                            XmlAttribute DBNameAttr = xnCompany.Attributes["name"];
                            XmlAttribute CompanyNameAttr = xnCompany.Attributes["companyname"];
                            XmlAttribute TaxIdAttr = xnCompany.Attributes["taxidnumber"];
                            XmlAttribute FiscalCodeAttr = xnCompany.Attributes["fiscalcode"];

                            // Any old-prefixed attribute triggers the disable, and missing old
                            // values fall back to the current ones.
                            if (xnCompany.Attributes["oldname"] != null || xnCompany.Attributes["oldcompanyname"] != null || xnCompany.Attributes["oldtaxidnumber"] != null || xnCompany.Attributes["oldfiscalcode"] != null)
                            {
                                string DBName = string.Empty;
                                XmlAttribute xnCompanyAttr = xnCompany.Attributes["oldname"];
                                if (xnCompanyAttr != null)
                                {
                                    DBName = xnCompanyAttr.Value;
                                }
                                else if (DBNameAttr != null)
                                {
                                    DBName = DBNameAttr.Value;
                                }
                                string CompanyName = string.Empty;
                                xnCompanyAttr = xnCompany.Attributes["oldcompanyname"];
                                if (xnCompanyAttr != null)
                                {
                                    CompanyName = xnCompanyAttr.Value;
                                }
                                else if (CompanyNameAttr != null)
                                {
                                    CompanyName = CompanyNameAttr.Value;
                                }
                                string TaxIdNumber = string.Empty;
                                xnCompanyAttr = xnCompany.Attributes["oldtaxidnumber"];
                                if (xnCompanyAttr != null)
                                {
                                    TaxIdNumber = xnCompanyAttr.Value;
                                }
                                else if (TaxIdAttr != null)
                                {
                                    TaxIdNumber = TaxIdAttr.Value;
                                }
                                string FiscalCode = string.Empty;
                                xnCompanyAttr = xnCompany.Attributes["oldfiscalcode"];
                                if (xnCompanyAttr != null)
                                {
                                    FiscalCode = xnCompanyAttr.Value;
                                }
                                else if (FiscalCodeAttr != null)
                                {
                                    FiscalCode = FiscalCodeAttr.Value;
                                }

                                string sql = "UPDATE [EB_ConfigurationsCompanies] SET [DisableDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND [DBServer]='" + DBServer.Replace("'", "''") + "' AND [Name]='" + Name.Replace("'", "''") + "' AND [DBName]='" + DBName.Replace("'", "''") + "' AND [CompanyName]='" + CompanyName.Replace("'", "''") + "' AND [TaxIdNumber]='" + TaxIdNumber.Replace("'", "''") + "' AND [FiscalCode]='" + FiscalCode.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')= '17991231'";

                                try
                                {
                                    SqlCommand command = new SqlCommand(sql, aSQLConn);
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    if (aLogger != null)
                                    {
                                        aLogger.LogCritical(ex, ex.Message + " - UpdateCompanyDatabases - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                    return false;
                                }
                            }

                            // All four current attributes are needed to ping or insert a row.
                            if (DBNameAttr != null && CompanyNameAttr != null && TaxIdAttr != null && FiscalCodeAttr != null) // => ==> Record valido :-)
                            {
                                bool Current = false;
                                XmlAttribute xnCompanyAttr = xnCompany.Attributes["current"];
                                if (xnCompanyAttr != null)
                                {
                                    Boolean.TryParse(xnCompanyAttr.Value, out Current);
                                }

                                // Same sharing rule as for hosts: a current company without a
                                // stored GUID reuses CurrentCompany, and any other company gets a
                                // new uppercase GUID.
                                if (string.IsNullOrWhiteSpace(CompanyGUID))
                                {
                                    if (Current && !string.IsNullOrWhiteSpace(CurrentCompany))
                                    {
                                        CompanyGUID = CurrentCompany;
                                    }
                                    else
                                    {
                                        CompanyGUID = Guid.NewGuid().ToString().ToUpper();
                                    }
                                }
                                if (Current)
                                {
                                    CurrentCompany = CompanyGUID;
                                }

                                // For a current company the CompanyGUID column is forced to
                                // CurrentCompany. Otherwise a stored GUID is kept.
                                string sql = "UPDATE [EB_ConfigurationsCompanies] SET [PingDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', " + ((Current && !string.IsNullOrWhiteSpace(CurrentCompany)) ? "[CompanyGUID]='" + CurrentCompany.Replace("'", "''") + "', " : "[CompanyGUID]=CASE WHEN ISNULL([CompanyGUID], '')<>'' THEN [CompanyGUID] ELSE '" + CompanyGUID.Replace("'", "''") + "' END, ") + "[TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationCode.Replace("'", "''") + "' AND [DBServer]='" + DBServer.Replace("'", "''") + "' AND [Name]='" + Name.Replace("'", "''") + "' AND [DBName]='" + DBNameAttr.Value.Replace("'", "''") + "' AND [CompanyName]='" + CompanyNameAttr.Value.Replace("'", "''") + "' AND [TaxIdNumber]='" + TaxIdAttr.Value.Replace("'", "''") + "' AND [FiscalCode]='" + FiscalCodeAttr.Value.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')= '17991231'";

                                try
                                {
                                    SqlCommand command = new SqlCommand(sql, aSQLConn);

                                    // Zero rows updated leads to an insert with sentinel
                                    // DisableDate and PingDate, and an insert not affecting
                                    // exactly one row returns false.
                                    if (command.ExecuteNonQuery() == 0)
                                    {
                                        string sql3 = "INSERT INTO [EB_ConfigurationsCompanies] ([ConfigurationGUID], [EnableDate], [DBServer], [Name], [DBName], [CompanyName], [TaxIdNumber], [FiscalCode], [DisableDate], [PingDate], [CompanyGUID], [TBCreated], [TBModified], [TBCreatedID], [TBModifiedID]) VALUES('" + ConfigurationCode.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + DBServer.Replace("'", "''") + "', '" + Name.Replace("'", "''") + "', '" + DBNameAttr.Value.Replace("'", "''") + "', '" + CompanyNameAttr.Value.Replace("'", "''") + "', '" + TaxIdAttr.Value.Replace("'", "''") + "', '" + FiscalCodeAttr.Value.Replace("'", "''") + "', '17991231', '17991231', '" + CompanyGUID.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', -1, -1)";
                                        SqlCommand command2 = new SqlCommand(sql3, aSQLConn);
                                        if (command2.ExecuteNonQuery() != 1)
                                            return false; // => Insert error
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (aLogger != null)
                                    {
                                        aLogger.LogCritical(ex, ex.Message + " - UpdateCompanyDatabases - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return (!string.IsNullOrWhiteSpace(CurrentCompany));
        }

        /// <summary>
        /// The company counterpart of VerifyHostAddresses, with one difference: a company whose ID
        /// does not equal its stored CompanyGUID always fails, even when several companies are
        /// listed. It returns null on a database error, an empty string on success and a message
        /// for the first failure. Companies must not be null.
        /// </summary>
        internal static string VerifyCompanyDatabases(string ConfigurationID, DateTime TBModified, XmlNodeList Companies, SqlConnection aSQLConn, Microsoft.Extensions.Logging.ILogger aLogger)
        {
            foreach (XmlNode xnCompany in Companies)
            {
                if (xnCompany.Attributes != null)
                {
                    XmlAttribute IDAttr = xnCompany.Attributes["ID"];
                    if (IDAttr != null && !string.IsNullOrWhiteSpace(IDAttr.Value))
                    {
                        XmlAttribute ServerAttr = xnCompany.Attributes["server"];
                        XmlAttribute NameAttr = xnCompany.Attributes["company"];
                        if (ServerAttr != null && !string.IsNullOrWhiteSpace(ServerAttr.Value) && NameAttr != null && !string.IsNullOrWhiteSpace(NameAttr.Value))
                        {
                            string RequestID = IDAttr.Value;
                            string id = string.Empty;
                            string DBServer = ServerAttr.Value;
                            string Name = NameAttr.Value;

                            string sql2 = "SELECT TOP 1 [CompanyGUID] FROM [EB_ConfigurationsCompanies] WHERE [ConfigurationGUID]='" + ConfigurationID.Replace("'", "''") + "' AND [DBServer]='" + DBServer.Replace("'", "''") + "' AND [Name]='" + Name.Replace("'", "''") + "' AND ISNULL([DisableDate], '17991231')='17991231'";

                            SqlDataReader reader = null;
                            try
                            {
                                SqlCommand command = new SqlCommand(sql2, aSQLConn);
                                reader = command.ExecuteReader();

                                if (reader.Read() && !reader.IsDBNull(0))
                                {
                                    id = reader.GetString(0);
                                }
                                reader.Close();
                            }
                            catch (Exception ex)
                            {
                                if (aLogger != null)
                                {
                                    aLogger.LogCritical(ex, ex.Message + " - VerifyCompanyDatabases - {DT}", DateTime.UtcNow.ToLongDateString());
                                }
                                if (reader != null && !reader.IsClosed)
                                    reader.Close();
                                return null; // => DB Error
                            }

                            // Any mismatch, including a company with no stored row, returns the
                            // comapnyIDInvalid resource text.
                            if (id != RequestID)
                            {
                                return K2_ServerAPI.Properties.Resources.comapnyIDInvalid;
                            }

                            XmlAttribute DBNameAttr = xnCompany.Attributes["name"];
                            XmlAttribute CompanyNameAttr = xnCompany.Attributes["companyname"];
                            XmlAttribute TaxIdAttr = xnCompany.Attributes["taxidnumber"];
                            XmlAttribute FiscalCodeAttr = xnCompany.Attributes["fiscalcode"];
                            bool Disabled = false;

                            if (xnCompany.Attributes["oldname"] != null || xnCompany.Attributes["oldcompanyname"] != null || xnCompany.Attributes["oldtaxidnumber"] != null || xnCompany.Attributes["oldfiscalcode"] != null)
                            {
                                string DBName = string.Empty;
                                XmlAttribute xnCompanyAttr = xnCompany.Attributes["oldname"];
                                if (xnCompanyAttr != null)
                                {
                                    DBName = xnCompanyAttr.Value;
                                }
                                else if (DBNameAttr != null)
                                {
                                    DBName = DBNameAttr.Value;
                                }
                                string CompanyName = string.Empty;
                                xnCompanyAttr = xnCompany.Attributes["oldcompanyname"];
                                if (xnCompanyAttr != null)
                                {
                                    CompanyName = xnCompanyAttr.Value;
                                }
                                else if (CompanyNameAttr != null)
                                {
                                    CompanyName = CompanyNameAttr.Value;
                                }
                                string TaxIdNumber = string.Empty;
                                xnCompanyAttr = xnCompany.Attributes["oldtaxidnumber"];
                                if (xnCompanyAttr != null)
                                {
                                    TaxIdNumber = xnCompanyAttr.Value;
                                }
                                else if (TaxIdAttr != null)
                                {
                                    TaxIdNumber = TaxIdAttr.Value;
                                }
                                string FiscalCode = string.Empty;
                                xnCompanyAttr = xnCompany.Attributes["oldfiscalcode"];
                                if (xnCompanyAttr != null)
                                {
                                    FiscalCode = xnCompanyAttr.Value;
                                }
                                else if (FiscalCodeAttr != null)
                                {
                                    FiscalCode = FiscalCodeAttr.Value;
                                }

                                string sql = "UPDATE [EB_ConfigurationsCompanies] SET [DisableDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationID.Replace("'", "''") + "' AND [DBServer]='" + DBServer.Replace("'", "''") + "' AND [Name]='" + Name.Replace("'", "''") + "' AND [DBName]='" + DBName.Replace("'", "''") + "' AND [CompanyName]='" + CompanyName.Replace("'", "''") + "' AND [TaxIdNumber]='" + TaxIdNumber.Replace("'", "''") + "' AND [FiscalCode]='" + FiscalCode.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')= '17991231'";

                                SqlCommand command = new SqlCommand(sql, aSQLConn);
                                try
                                {
                                    // The disable must affect exactly one row; otherwise the
                                    // message is returned.
                                    if (command.ExecuteNonQuery() != 1)
                                        return "Unable to disable company database";
                                    Disabled = true;
                                }
                                catch (Exception ex)
                                {
                                    if (aLogger != null)
                                    {
                                        aLogger.LogCritical(ex, ex.Message + " - VerifyCompanyDatabases - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                    return null;
                                }
                            }

                            if (DBNameAttr != null && CompanyNameAttr != null && TaxIdAttr != null && FiscalCodeAttr != null) // => ==> Record valido :-)
                            {
                                // An empty stored CompanyGUID is filled with the requested ID, and
                                // a non-empty one is kept.
                                string sql = "UPDATE [EB_ConfigurationsCompanies] SET [PingDate]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [CompanyGUID]=CASE WHEN ISNULL([CompanyGUID], '')<>'' THEN [CompanyGUID] ELSE '" + RequestID.Replace("'", "''") + "' END, [TBModified]='" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', [TBModifiedID]=-1 WHERE [ConfigurationGUID]='" + ConfigurationID.Replace("'", "''") + "' AND [DBServer]='" + DBServer.Replace("'", "''") + "' AND [Name]='" + Name.Replace("'", "''") + "' AND [DBName]='" + DBNameAttr.Value.Replace("'", "''") + "' AND [CompanyName]='" + CompanyNameAttr.Value.Replace("'", "''") + "' AND [TaxIdNumber]='" + TaxIdAttr.Value.Replace("'", "''") + "' AND [FiscalCode]='" + FiscalCodeAttr.Value.Replace("'", "''") + "' AND ISNULL([DisableDate],'17991231')='17991231'";

                                try
                                {
                                    SqlCommand command = new SqlCommand(sql, aSQLConn);

                                    if (command.ExecuteNonQuery() == 0)
                                    {
                                        string sql3 = "INSERT INTO [EB_ConfigurationsCompanies] ([ConfigurationGUID], [EnableDate], [DBServer], [Name], [DBName], [CompanyName], [TaxIdNumber], [FiscalCode], [DisableDate], [PingDate], [CompanyGUID], [TBCreated], [TBModified], [TBCreatedID], [TBModifiedID]) VALUES('" + ConfigurationID.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + DBServer.Replace("'", "''") + "', '" + Name.Replace("'", "''") + "', '" + DBNameAttr.Value.Replace("'", "''") + "', '" + CompanyNameAttr.Value.Replace("'", "''") + "', '" + TaxIdAttr.Value.Replace("'", "''") + "', '" + FiscalCodeAttr.Value.Replace("'", "''") + "', '17991231', '17991231', '" + RequestID.Replace("'", "''") + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', '" + TBModified.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "', -1, -1)";
                                        SqlCommand command2 = new SqlCommand(sql3, aSQLConn);
                                        // Without a preceding disable the insert is skipped and
                                        // the message returned, so a missing row is accepted only
                                        // as a replacement.
                                        if (!Disabled || command2.ExecuteNonQuery() != 1)
                                            return "Unable to enable or ping company database";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (aLogger != null)
                                    {
                                        aLogger.LogCritical(ex, ex.Message + " - VerifyCompanyDatabases - {DT}", DateTime.UtcNow.ToLongDateString());
                                    }
                                    return null;
                                }
                            }
                        }
                        else
                        {
                            // A company with an ID but a blank server or company name fails with
                            // the comapnyInvalid text.
                            return K2_ServerAPI.Properties.Resources.comapnyInvalid;
                        }
                    }
                    else
                    {
                        return K2_ServerAPI.Properties.Resources.comapnyInvalid;
                    }
                }
            }
            // The empty string means every listed company passed.
            return "";
        }

        #endregion
    }
}
