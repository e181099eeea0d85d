using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Xml;
using K2Data;
using Microsoft.Extensions.Logging;

namespace K2magoAPI
{
  /// <summary>
  /// Form posts to the ERP server of a web service (K2WebService.url), which answers an XML element whose result
  /// attribute says whether the call succeeded (message tells why not)
  /// </summary>
  internal static class MagoWebClient
  {
    /// <summary>
    /// Posts the name, value pairs to the action with the header given
    /// </summary>
    /// <returns>Returns the answer, or null when the call failed (logged)</returns>
    internal static XmlElement Post(K2WebService WebService, string Action, string Header, string HeaderValue, EventLog Log, ILogger Logger, params string[] Values)
    {
      try
      {
        NameValueCollection Form = new NameValueCollection();
        for (int i = 0; i < Values.Length; i += 2)
          Form.Add(Values[i], Values[i + 1] ?? String.Empty);
        XmlDocument Answer = new XmlDocument();
        using (WebClient Client = new WebClient())
        {
          Client.Headers[Header] = HeaderValue;
          Answer.LoadXml(Encoding.UTF8.GetString(Client.UploadValues(WebService.url.TrimEnd('/') + "/" + Action, Form)));
        }
        if (Answer.DocumentElement.GetAttribute("result") == "true")
          return Answer.DocumentElement;
        K2ServiceLog.LogError(Log, Logger, "MagoWebClient", Action, Answer.DocumentElement.GetAttribute("message"));
      }
      catch (Exception exception)
      {
        K2ServiceLog.LogException(Log, Logger, "MagoWebClient", Action, exception);
      }
      return null;
    }
  }
}
