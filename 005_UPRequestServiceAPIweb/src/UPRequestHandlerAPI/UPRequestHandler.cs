using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using K2Data;
using UPData;

namespace UPRequestHandlerAPI
{
  /// <summary>
  /// Base of the request services: every few seconds it reads the companies of the UP_OnLine folder and hands each due
  /// request of their databases (Status 0, RunAt missing or past) to DoExecute, one at a time on the service's thread.
  /// Pause holds the polling until continue.
  /// </summary>
  public abstract class UPRequestHandler : ServiceBase
  {
    // Seconds between two polls of the companies
    private const int m_PollSeconds = 5;

    private string m_DisplayName;
    private string m_Culture;
    private string m_K2ServerFolder;
    private string m_UPOnLineFolder;
    private Thread m_Poller;
    private ManualResetEvent m_Stop = new ManualResetEvent(false);
    private volatile bool m_Paused;

    protected K2Settings m_K2Settings;
    protected EventLog m_ServiceLog;
    protected bool m_LogVerbose;
    protected Guid m_ServiceGUID = Guid.NewGuid();

    protected UPRequestHandler(string ServiceName, string DisplayName, bool LogVerbose, string Culture, string K2ServerFolder, string UPOnLineFolder, bool AutoLog)
    {
      this.ServiceName = ServiceName;
      this.AutoLog = AutoLog;
      CanPauseAndContinue = true;
      m_DisplayName = DisplayName;
      m_LogVerbose = LogVerbose;
      m_Culture = Culture;
      // Relative folders are taken from the program's folder
      m_K2ServerFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, K2ServerFolder);
      m_UPOnLineFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, UPOnLineFolder);
      // The service's own event log (Application, source ServiceName)
      m_ServiceLog = EventLog;
    }

    /// <summary>
    /// Called when the service stops, after the polling ended
    /// </summary>
    protected virtual void Stopping()
    {
    }

    protected abstract void DoExecute(UPRequest Request, UPCompany Company);

    /// <summary>
    /// Writes the outcome of the request (Status and Log) to the company's database
    /// </summary>
    protected void UpdateRequest(UPCompany Company, UPRequest Request)
    {
      UPDatabase.Execute(Company, "UPDATE [dbo].[UP_Requests] SET [Status] = @Status, [Log] = @Log WHERE [RequestGUID] = @RequestGUID AND [RequestDate] = @RequestDate", null,
        "@Status", Request.status, "@Log", Request.log, "@RequestGUID", Request.guid, "@RequestDate", Request.date);
    }

    protected override void OnStart(string[] args)
    {
      // The web services are read once here; changing them takes effect only after a restart
      try
      {
        m_K2Settings = K2Settings.Load(m_K2ServerFolder);
      }
      catch (Exception exception)
      {
        K2ServiceLog.LogException(m_ServiceLog, null, GetType().Name, "OnStart", exception);
        throw;
      }
      m_Stop.Reset();
      m_Paused = false;
      m_Poller = new Thread(Poll) { IsBackground = true };
      m_Poller.Start();
      K2ServiceLog.LogInformation(m_ServiceLog, null, GetType().Name, "OnStart", m_DisplayName + " started.");
    }

    protected override void OnStop()
    {
      m_Stop.Set();
      // A request under way is given time to end
      m_Poller.Join(TimeSpan.FromSeconds(30));
      Stopping();
      K2ServiceLog.LogInformation(m_ServiceLog, null, GetType().Name, "OnStop", m_DisplayName + " stopped.");
    }

    protected override void OnPause()
    {
      m_Paused = true;
      K2ServiceLog.LogInformation(m_ServiceLog, null, GetType().Name, "OnPause", m_DisplayName + " paused.", m_LogVerbose);
    }

    protected override void OnContinue()
    {
      m_Paused = false;
      K2ServiceLog.LogInformation(m_ServiceLog, null, GetType().Name, "OnContinue", m_DisplayName + " continued.", m_LogVerbose);
    }

    // Polls the companies every m_PollSeconds until the service stops; paused, it skips the polls
    private void Poll()
    {
      if (!String.IsNullOrWhiteSpace(m_Culture))
        Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = new CultureInfo(m_Culture);
      do
      {
        if (m_Paused)
          continue;
        UPCompany[] Companies;
        try
        {
          Companies = UPCompany.Load(m_UPOnLineFolder);
        }
        catch (Exception exception)
        {
          K2ServiceLog.LogException(m_ServiceLog, null, GetType().Name, "Poll", exception);
          continue;
        }
        foreach (UPCompany Company in Companies)
        {
          // A company whose database fails is logged and polled again the next time
          try
          {
            foreach (UPRequest Request in DueRequests(Company))
            {
              if (m_Paused || m_Stop.WaitOne(0))
                break;
              DoExecute(Request, Company);
            }
          }
          catch (Exception exception)
          {
            K2ServiceLog.LogException(m_ServiceLog, null, GetType().Name, "Poll", exception);
          }
        }
      }
      while (!m_Stop.WaitOne(m_PollSeconds * 1000));
    }

    // The requests of the company to run now, oldest first
    private List<UPRequest> DueRequests(UPCompany Company)
    {
      List<UPRequest> Requests = new List<UPRequest>();
      UPDatabase.Execute(Company, "SELECT [RequestGUID], [RequestDate], [Login], [Job], [Parameters], [RunAt] FROM [dbo].[UP_Requests] " +
        "WHERE [Status] = 0 AND ([RunAt] IS NULL OR [RunAt] <= @Now) ORDER BY [RequestDate]",
        Reader => Requests.Add(new UPRequest
        {
          guid = Reader.GetString(0),
          date = Reader.GetDateTime(1),
          user = Reader.GetString(2),
          job = Reader.GetString(3),
          parameters = Reader.IsDBNull(4) ? null : Reader.GetString(4),
          runat = Reader.IsDBNull(5) ? (DateTime?)null : Reader.GetDateTime(5)
        }), "@Now", DateTime.Now);
      return Requests;
    }
  }
}
