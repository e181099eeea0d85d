using System;
using System.Configuration;

namespace UPRequestServiceAPIweb.Properties
{
  internal sealed partial class Settings
  {
    /// <summary>
    /// Mono's settings provider leaves the user-scoped settings at their built-in defaults and ignores the userSettings
    /// of the program's configuration file: on Mono they are taken from there.
    /// </summary>
    protected override void OnSettingsLoaded(object sender, SettingsLoadedEventArgs e)
    {
      base.OnSettingsLoaded(sender, e);
      ClientSettingsSection Section = ConfigurationManager.GetSection("userSettings/" + GetType().FullName) as ClientSettingsSection;
      if (Type.GetType("Mono.Runtime") != null && Section != null)
      {
        foreach (SettingElement Setting in Section.Settings)
          this[Setting.Name] = Setting.Value.ValueXml.InnerText;
      }
    }
  }
}
