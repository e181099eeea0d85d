using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using K2Data;
using K2magoAPI;
using Microsoft.Extensions.Logging;
using UPData;

namespace UPmagoAPI
{
  /// <summary>
  /// The UP_OnLine component of a subscription's ERP server, which executes the requests
  /// </summary>
  public class SpeedUPOnLine
  {
    private K2WebService m_WebService;
    private EventLog m_Log;
    private ILogger m_Logger;
    private bool m_Verbose;

    public SpeedUPOnLine(K2WebService WebService, EventLog Log, ILogger Logger, bool Verbose)
    {
      m_WebService = WebService;
      m_Log = Log;
      m_Logger = Logger;
      m_Verbose = Verbose;
    }

    /// <summary>
    /// Executes the request for the login (AuthorizationHeader) in its context (ServerHeader); the request gets the
    /// outcome, its status (1 executed, 2 failed) and log
    /// </summary>
    /// <returns>Returns false when the ERP server did not answer the request (logged), which then stays to run</returns>
    public bool DoRequest(ref UPRequest Request, string AuthorizationHeader, string ServerHeader)
    {
      XmlElement Answer = MagoWebClient.Post(m_WebService, "up/execute", "Authorization", AuthorizationHeader, m_Log, m_Logger, "token", ServerHeader,
        "user", Request.user, "guid", Request.guid, "date", Request.date.HasValue ? Request.date.Value.ToString("s", CultureInfo.InvariantCulture) : null,
        "job", Request.job, "parameters", Request.parameters);
      if (Answer == null)
        return false;
      Request.status = Int16.Parse(Answer.GetAttribute("status"));
      Request.log = Answer.GetAttribute("log");
      K2ServiceLog.LogInformation(m_Log, m_Logger, GetType().Name, "DoRequest", Request.GetLogDescription(), m_Verbose);
      return true;
    }
  }
}
