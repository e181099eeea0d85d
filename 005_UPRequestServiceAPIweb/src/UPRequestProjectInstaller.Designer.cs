using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace UPRequestServiceAPIweb
{
  partial class UPRequestProjectInstaller
  {
    /// <summary>
    /// Variabile di progettazione necessaria.
    /// </summary>
    private IContainer components = null;

    /// <summary>
    /// Pulire le risorse in uso.
    /// </summary>
    /// <param name="disposing">ha valore true se le risorse gestite devono essere eliminate, false in caso contrario.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Codice generato da Progettazione componenti

    /// <summary>
    /// Metodo necessario per il supporto della finestra di progettazione. Non modificare
    /// il contenuto del metodo con l'editor di codice.
    /// </summary>
    private void InitializeComponent()
    {
      this.UPRequestInstaller = new System.ServiceProcess.ServiceInstaller();
      this.UPRequestProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
      // 
      // UPRequestInstaller
      // 
      this.UPRequestInstaller.Description = "SpeedUP request handler";
      this.UPRequestInstaller.DisplayName = "SpeedUP request";
      this.UPRequestInstaller.ServiceName = "UPRequestHandlerWeb";
      this.UPRequestInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
      // 
      // UPRequestProcessInstaller
      // 
      this.UPRequestProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
      this.UPRequestProcessInstaller.Password = null;
      this.UPRequestProcessInstaller.Username = null;
      // 
      // UPRequestProjectInstaller
      // 
      this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.UPRequestInstaller,
            this.UPRequestProcessInstaller});

    }

    #endregion

    private ServiceInstaller UPRequestInstaller;
    private ServiceProcessInstaller UPRequestProcessInstaller;
  }
}
