using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace K2Data
{
  /// <summary>
  /// Represent the web service of a subscription on the ERP server
  /// </summary>
  public class K2WebService
  {
    /// <summary>
    /// Gets or sets the subscription served
    /// </summary>
    public string subscription { get; set; }

    /// <summary>
    /// Gets or sets the base URL of the ERP server
    /// </summary>
    public string url { get; set; }

    /// <summary>
    /// Gets or sets whether the login is closed after every request (otherwise when the service stops)
    /// </summary>
    public bool? singlelogin { get; set; }
  }

  /// <summary>
  /// Represent the settings that the request service reads from K2_ServerAPI's customsettings.json: the web services
  /// </summary>
  public class K2Settings
  {
    // The settings file, whose other values are K2_ServerAPI's own
    [DataContract]
    private class K2SettingsFile
    {
      [DataMember]
      public K2Settings settings { get; set; }
    }

    /// <summary>
    /// Gets or sets the web services configured
    /// </summary>
    public List<K2WebService> webservices { get; set; }

    /// <summary>
    /// Gets the web service of the subscription
    /// </summary>
    /// <returns>Returns the first match (case-insensitive) otherwise null</returns>
    public K2WebService Get(string subscription)
    {
      if (webservices != null)
      {
        foreach (K2WebService webservice in webservices)
        {
          if (String.Compare(webservice.subscription, subscription, true) == 0)
            return webservice;
        }
      }
      return null;
    }

    /// <summary>
    /// Reads customsettings.json of the K2_ServerAPI folder; throws if the file is missing or not valid
    /// </summary>
    public static K2Settings Load(string K2ServerFolder)
    {
      using (FileStream Stream = File.OpenRead(Path.Combine(K2ServerFolder, "customsettings.json")))
        return ((K2SettingsFile)new DataContractJsonSerializer(typeof(K2SettingsFile)).ReadObject(Stream)).settings ?? new K2Settings();
    }
  }
}
