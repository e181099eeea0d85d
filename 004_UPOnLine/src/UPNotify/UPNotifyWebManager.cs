/*
 * Backs the notify web methods on the UP_Notifies table of the loaded companies: listing notifies
 * and deleting one. Both check the caller's address first and run their SQL through the base
 * ExecuteOnCompanies. Both append the web log last, so a refusal or an error still reaches the
 * caller.
 */
using System;
using System.Collections;
using System.Xml;
using UP_OnLine.Properties;
using UPService;

namespace UPNotify
{
    /// <summary>
    /// Notifies of the users, kept in the UP_Notifies table of each company's database
    /// </summary>
    public class UPNotifyWebManager : UPWebServiceManager
    {
        public override string WSFolder { get { return "UP_OnLineWS"; } }

        public UPNotifyWebManager(string Name, bool Verbose, System.Web.HttpRequest Request, out XmlDocument xmlResponse)
            : base(Name, Verbose, Request, out xmlResponse) { }

        public override void LoadCompanies(ref ArrayList aBadCompanies)
        {
            LoadDatabaseCompanies(ref aBadCompanies);
        }

        #region Web Methods
        public void EnumNotifies(ref XmlDocument xmlResponse, string Company, string User)
        {
            // A null or empty User becomes '', so every login matches; with EmptyForAny true, an
            // empty Company reads each loaded company, its rows as Notify elements below its
            // Company element.
            if (WebServiceManager.IsRequestAllowed(true, this))
                ExecuteOnCompanies(ref xmlResponse, Company, true, "Notify", "SELECT [NotifyGUID], [NotifyDate], [Login], [Description] FROM [dbo].[UP_Notifies] WHERE (@Login = '' OR [Login] = @Login) ORDER BY [NotifyDate]",
                    "@Login", User ?? string.Empty);
            AddWebLogToXml(ref xmlResponse);
        }

        public void DeleteNotify(ref XmlDocument xmlResponse, string Company, string User, DateTime Date, string GUID)
        {
            // With no Row the count is rows deleted: 0 means nothing matched and is reported here,
            // while -1 (unknown company or failed SQL) was already reported by ExecuteOnCompanies.
            if (WebServiceManager.IsRequestAllowed(true, this) &&
                ExecuteOnCompanies(ref xmlResponse, Company, false, null, "DELETE FROM [dbo].[UP_Notifies] WHERE [Login] = @Login AND [NotifyDate] = @NotifyDate AND [NotifyGUID] = @NotifyGUID",
                    "@Login", User, "@NotifyDate", Date, "@NotifyGUID", GUID) == 0)
                ReportError(Resources.notifyNotFound);
            AddWebLogToXml(ref xmlResponse);
        }
        #endregion Web Methods
    }
}
