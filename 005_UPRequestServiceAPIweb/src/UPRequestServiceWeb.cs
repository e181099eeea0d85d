/*
 * Entry point that runs the handler as a Windows service, building it from the LogVerbose,
 * Culture, K2ServerFolder and UPOnLineFolder application settings.
 */
using System.ServiceProcess;
using UPRequestServiceAPIweb.Properties;

namespace UPRequestServiceAPIweb
{
  static class UPRequestServiceWeb
  {
    /// <summary> 
    /// Punto di ingresso principale dell'applicazione.
    /// </summary>
    static void Main()
    {
      ServiceBase.Run(new ServiceBase[] { 
        new UPRequestHandlerWeb(Settings.Default.LogVerbose, Settings.Default.Culture, Settings.Default.K2ServerFolder, Settings.Default.UPOnLineFolder) 
      });
    }
  }
}
