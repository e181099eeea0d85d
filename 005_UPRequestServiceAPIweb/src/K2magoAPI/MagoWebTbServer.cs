using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using K2Data;
using Microsoft.Extensions.Logging;

namespace K2magoAPI
{
  /// <summary>
  /// A context (TB session) of a login on the ERP server: its TB server and the token that the calls made in it carry
  /// </summary>
  public class MagoWebTbServer
  {
    private K2WebService m_WebService;
    private EventLog m_Log;
    private ILogger m_Logger;
    private bool m_Verbose;

    public string TBServerName { get; private set; }

    /// <summary>
    /// Token of the context; null when none is open
    /// </summary>
    public string ServerHeader { get; private set; }

    public MagoWebTbServer(K2WebService WebService, EventLog Log, ILogger Logger, bool Verbose)
    {
      m_WebService = WebService;
      m_Log = Log;
      m_Logger = Logger;
      m_Verbose = Verbose;
    }

    /// <summary>
    /// Opens a context of the subscription at the application date, on the TB server named when given
    /// </summary>
    public bool UseContext(string AuthorizationHeader, string Subscription, DateTime ApplicationDate, string Server)
    {
      XmlElement Answer = MagoWebClient.Post(m_WebService, "tb/create", "Authorization", AuthorizationHeader, m_Log, m_Logger,
        "date", ApplicationDate.ToString("s", CultureInfo.InvariantCulture), "subscription", Subscription, "server", Server);
      if (Answer == null)
        return false;
      ServerHeader = Answer.GetAttribute("token");
      TBServerName = Answer.GetAttribute("server");
      K2ServiceLog.LogInformation(m_Log, m_Logger, GetType().Name, "UseContext", "Context of " + Subscription + " on " + TBServerName + " at " + Answer.GetAttribute("date") + ".", m_Verbose);
      return true;
    }

    public void ReleaseContext(string AuthorizationHeader)
    {
      if (ServerHeader != null)
        MagoWebClient.Post(m_WebService, "tb/close", "Authorization", AuthorizationHeader, m_Log, m_Logger, "token", ServerHeader);
      ServerHeader = null;
    }
  }
}
