/*
 * Runs requests for companies not flagged M4GO through a MagoWeb session. It gets or creates the
 * account manager for the subscription, logs in, opens a TB server context and locks the request.
 * It then runs the SpeedUP online call, saves the updated request, and unlocks and releases the
 * context. Account managers are cached per subscription across requests. Single-login services log
 * out after each request, while the others stay logged in until Stopping logs them out.
 */
using System;
using System.Text;

using K2Data;
using K2magoAPI;
using UPData;
using UPmagoAPI;
using UPRequestHandlerAPI;
using Microsoft.Extensions.Logging;

namespace UPRequestServiceAPIweb
{
  class UPRequestHandlerWeb : UPRequestHandler
  {
    /// <summary>
    /// Cache of account managers keyed by subscription, filled on first use in DoExecute and reused
    /// so sessions that are not single-login persist between requests.
    /// </summary>
    private MagoWebAccountManagerCollection m_AccountManagers = new MagoWebAccountManagerCollection(false);

    /// <summary>
    /// The service name passed here matches the ServiceName set by the installer.
    /// </summary>
    public UPRequestHandlerWeb(bool LogVerbose, string Culture, string K2ServerFolder, string UPOnLineFolder)
      : base("UPRequestHandlerWeb", "SpeedUP requests handler (MagoWeb)", LogVerbose, Culture, K2ServerFolder, UPOnLineFolder, false)
    {
    }

    protected override void Stopping()
    {
      if (m_AccountManagers != null && m_AccountManagers.Count > 0)
      {
        foreach (MagoWebAccountManager accountManager in m_AccountManagers.AllAccountManagerValues)
        {
          // A null singlelogin counts as not single-login; single-login sessions were already
          // logged out at the end of each DoExecute.
          if (!accountManager.WebService.singlelogin.HasValue || !accountManager.WebService.singlelogin.Value)
            accountManager.Logout();
        }
      }
    }

    ~UPRequestHandlerWeb()
    {
      // Finalization repeats the Stopping logout for any sessions still held in the cache.
      this.Stopping();
    }

    protected override void DoExecute(UPRequest Request, UPCompany Company)
    {
      StringBuilder requests;

      // M4GO companies are skipped entirely: nothing is logged or executed for them.
      if (!Company.M4GO)
      {
        MagoWebAccountManager aMagoWebAccountManager = m_AccountManagers[Company.subscription];
        if (aMagoWebAccountManager == null)
        {
          // On a cache miss the subscription's web service settings are looked up; if none exist
          // an error is logged and the request is not executed.
          K2WebService aWebService = m_K2Settings.Get(Company.subscription);

          if (aWebService != null)
          {
            aMagoWebAccountManager = new MagoWebAccountManager(aWebService, m_ServiceLog, null, m_LogVerbose);
            m_AccountManagers[Company.subscription] = aMagoWebAccountManager;
          }
          else
            K2ServiceLog.LogError(this.m_ServiceLog, null, this.GetType().Name, "DoExecute", UPTranslate.noSubscriptionWS(Company.subscription));
        }

        if (aMagoWebAccountManager != null)
        {
          MagoWebProducerHeader aMagoWebProducerHeader = new MagoWebProducerHeader { AppKey = ServiceName };
          MagoWebLoginRequest aMagoWebLoginRequest = new MagoWebLoginRequest { accountName = Request.user, overwrite = true, subscriptionKey = Company.subscription };
          bool loggedOn = aMagoWebAccountManager.Login(aMagoWebProducerHeader, aMagoWebLoginRequest, "UPie", "fnUP_OnLine");
          if (loggedOn)
          {
            MagoWebTbServer aMagoWebTbServer = new MagoWebTbServer(aMagoWebAccountManager.WebService, m_ServiceLog, null, m_LogVerbose);

            // A null Request.runat falls back to the current time; the cached TBServerName is
            // offered, and the server actually used is stored back below.
            if (aMagoWebTbServer.UseContext(aMagoWebAccountManager.AuthorizationHeader, Company.subscription, Request.runat ?? DateTime.Now, aMagoWebAccountManager.TBServerName))
            {
              aMagoWebAccountManager.TBServerName = aMagoWebTbServer.TBServerName;
              bool locked;
              // The lock key is the upper-cased guid, plus ":" and the date in sortable "s" form
              // (yyyy-MM-ddTHH:mm:ss) when Request.date has a value.
              string guid = Request.guid.ToUpper() + (Request.date.HasValue ? ":" + Request.date.Value.ToString("s", System.Globalization.DateTimeFormatInfo.InvariantInfo) : String.Empty);
              MagoWebLocksTable aLockTable = new MagoWebLocksTable(ServiceName, m_ServiceGUID.ToString(), m_ServiceLog, null, m_LogVerbose);

              // If the lock is not obtained, the request is not run, but the context is still
              // released afterwards.
              if (aLockTable.Lock(Company, Request.user, "UP_OnLine_Requests", guid, aMagoWebAccountManager.LoginKey, aMagoWebTbServer.TBServerName, out locked))
              {
                K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "DoExecute", UPTranslate.requestLocked(), true);
                SpeedUPOnLine currAPI = new SpeedUPOnLine(m_K2Settings.Get(Company.subscription), m_ServiceLog, null, m_LogVerbose);
                // DoRequest takes Request by ref, so UpdateRequest saves the version it returns.
                if (currAPI.DoRequest(ref Request, aMagoWebAccountManager.AuthorizationHeader, aMagoWebTbServer.ServerHeader))
                {
                  try
                  {
                    // A failure to save is only logged, so the request is still reported as
                    // executed and the lock is still released.
                    UpdateRequest(Company, Request);
                  }
                  catch (Exception exception)
                  {
                    K2ServiceLog.LogException(m_ServiceLog, null, this.GetType().Name, "DoExecute", exception);
                  }
                  requests = new StringBuilder(200);
                  requests.AppendLine(UPTranslate.requestExecuted());
                  // The request description is added to the log entry only when verbose logging is
                  // off.
                  if (!m_LogVerbose)
                    requests.Append(Request.GetLogDescription());
                  K2ServiceLog.LogInformation(this.m_ServiceLog, null, this.GetType().Name, "DoExecute", requests.ToString());
                }
                // Unlock runs whenever Lock succeeded, whether or not DoRequest returned true.
                aLockTable.Unlock(Company, Request.user, "UP_OnLine_Requests", guid, aMagoWebAccountManager.LoginKey);
              }
              aMagoWebTbServer.ReleaseContext(aMagoWebAccountManager.AuthorizationHeader);
            }

            // Single-login services are logged out after every request, even when the context or
            // lock steps failed.
            if (aMagoWebAccountManager.WebService.singlelogin.HasValue && aMagoWebAccountManager.WebService.singlelogin.Value)
              aMagoWebAccountManager.Logout();
          }
        }
      }
    }
    
  }
}
