/*
 * Registers the service for installer tools, with its setup coming from InitializeComponent.
 */
using System.ComponentModel;
using System.Configuration.Install;

namespace UPRequestServiceAPIweb
{
  [RunInstaller(true)]
  public partial class UPRequestProjectInstaller : System.Configuration.Install.Installer
  {
    public UPRequestProjectInstaller()
    {
      InitializeComponent();
    }
  }
}
