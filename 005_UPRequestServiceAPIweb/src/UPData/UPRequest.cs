using System;
using System.Globalization;

namespace UPData
{
  /// <summary>
  /// Represent a due request of the UP_Requests table of a company's database, as the request service reads it, and
  /// its outcome
  /// </summary>
  public class UPRequest
  {
    /// <summary>
    /// Gets or sets the GUID of the request
    /// </summary>
    public string guid { get; set; }

    /// <summary>
    /// Gets or sets the date of the request (the GUID and the date name it)
    /// </summary>
    public DateTime? date { get; set; }

    /// <summary>
    /// Gets or sets the login of the user that the request runs for
    /// </summary>
    public string user { get; set; }

    /// <summary>
    /// Gets or sets the job to run
    /// </summary>
    public string job { get; set; }

    /// <summary>
    /// Gets or sets the parameters of the job (XML)
    /// </summary>
    public string parameters { get; set; }

    /// <summary>
    /// Gets or sets when the request is due (at once when null)
    /// </summary>
    public DateTime? runat { get; set; }

    /// <summary>
    /// Gets or sets the outcome: 0 to run, 1 executed, 2 failed
    /// </summary>
    public short status { get; set; }

    /// <summary>
    /// Gets or sets the log of the execution
    /// </summary>
    public string log { get; set; }

    /// <summary>
    /// Describes the request and its outcome for the service's log
    /// </summary>
    public string GetLogDescription()
    {
      return String.Format(CultureInfo.InvariantCulture, "Request {0} of {1:s} by {2}, job {3}: status {4} {5}", guid, date, user, job, status, log);
    }
  }
}
