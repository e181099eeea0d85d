using System.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace UPRequestServiceAPIweb.Properties
{
	[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.13.0.0")]
	[CompilerGenerated]
	internal sealed partial class Settings : ApplicationSettingsBase
	{
		private static Settings defaultInstance = (Settings)(object)SettingsBase.Synchronized(new Settings());

		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("")]
		public string Culture
		{
			get
			{
				return (string)this["Culture"];
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("E:\\SimpleTools\\UP_OnLineAPI")]
		public string UPOnLineFolder
		{
			get
			{
				return (string)this["UPOnLineFolder"];
			}
			set
			{
				this["UPOnLineFolder"] = value;
			}
		}

		[ApplicationScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("True")]
		public bool LogVerbose
		{
			get
			{
				return (bool)this["LogVerbose"];
			}
		}

		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("E:\\SimpleTools\\K2_ServerAPI")]
		public string K2ServerFolder
		{
			get
			{
				return (string)this["K2ServerFolder"];
			}
			set
			{
				this["K2ServerFolder"] = value;
			}
		}
	}
}
