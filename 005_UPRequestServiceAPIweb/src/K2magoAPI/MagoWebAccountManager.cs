using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using K2Data;
using Microsoft.Extensions.Logging;

namespace K2magoAPI
{
  /// <summary>
  /// The application that signs users in without their password (a producer of the ERP server)
  /// </summary>
  public class MagoWebProducerHeader
  {
    public string AppKey { get; set; }
  }

  /// <summary>
  /// The user and the subscription to sign in to; overwrite replaces the producer's earlier login of the user
  /// </summary>
  public class MagoWebLoginRequest
  {
    public string accountName { get; set; }
    public string subscriptionKey { get; set; }
    public bool overwrite { get; set; }
  }

  /// <summary>
  /// Keeps the account managers by subscription; a subscription without one answers null
  /// </summary>
  public class MagoWebAccountManagerCollection
  {
    private Dictionary<string, MagoWebAccountManager> m_AccountManagers;

    public MagoWebAccountManagerCollection(bool CaseSensitive)
    {
      m_AccountManagers = new Dictionary<string, MagoWebAccountManager>(CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
    }

    public int Count { get { return m_AccountManagers.Count; } }

    public IEnumerable<MagoWebAccountManager> AllAccountManagerValues { get { return m_AccountManagers.Values; } }

    public MagoWebAccountManager this[string Subscription]
    {
      get
      {
        MagoWebAccountManager AccountManager;
        return m_AccountManagers.TryGetValue(Subscription, out AccountManager) ? AccountManager : null;
      }
      set { m_AccountManagers[Subscription] = value; }
    }
  }

  /// <summary>
  /// The login on the ERP server of a subscription's web service: its key, which the calls carry, and the TB server that
  /// its contexts use
  /// </summary>
  public class MagoWebAccountManager
  {
    private EventLog m_Log;
    private ILogger m_Logger;
    private bool m_Verbose;
    private string m_AccountName;

    public K2WebService WebService { get; private set; }

    /// <summary>
    /// Key of the login; null when signed out
    /// </summary>
    public string LoginKey { get; private set; }

    /// <summary>
    /// Value of the Authorization header of the calls made for the login
    /// </summary>
    public string AuthorizationHeader { get { return LoginKey; } }

    /// <summary>
    /// TB server of the last context, asked for again by the next one
    /// </summary>
    public string TBServerName { get; set; }

    public MagoWebAccountManager(K2WebService WebService, EventLog Log, ILogger Logger, bool Verbose)
    {
      this.WebService = WebService;
      m_Log = Log;
      m_Logger = Logger;
      m_Verbose = Verbose;
    }

    /// <summary>
    /// Signs the account in for the producer, unless it is signed in already; another account's login is closed first
    /// </summary>
    public bool Login(MagoWebProducerHeader Producer, MagoWebLoginRequest Request, string Application, string Function)
    {
      if (LoginKey != null && String.Compare(m_AccountName, Request.accountName, true) == 0)
        return true;
      Logout();
      XmlElement Answer = MagoWebClient.Post(WebService, "login", "AppKey", Producer.AppKey, m_Log, m_Logger, "user", Request.accountName, "subscription", Request.subscriptionKey,
        "overwrite", Request.overwrite ? "true" : "false", "application", Application, "function", Function);
      if (Answer == null)
        return false;
      LoginKey = Answer.GetAttribute("token");
      m_AccountName = Request.accountName;
      K2ServiceLog.LogInformation(m_Log, m_Logger, GetType().Name, "Login", "Logged in to subscription " + WebService.subscription + " as " + m_AccountName + ".", m_Verbose);
      return true;
    }

    public void Logout()
    {
      if (LoginKey != null)
      {
        MagoWebClient.Post(WebService, "logout", "Authorization", AuthorizationHeader, m_Log, m_Logger);
        K2ServiceLog.LogInformation(m_Log, m_Logger, GetType().Name, "Logout", "Logged out of subscription " + WebService.subscription + ".", m_Verbose);
      }
      LoginKey = null;
      TBServerName = null;
    }
  }
}
