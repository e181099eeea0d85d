/*
 * Serves six web methods that all follow one pattern. Each builds a new K2WebConfigManager for the
 * current HTTP request, which also hands back the response document. One of the manager's
 * LocalAPI_ methods then fills that document, the manager is dropped, and the document is
 * returned. The m_K2Config field carries the manager between InitManager, the LocalAPI_ call and
 * FinalizeManager, so that order must hold within a call. When there is no manager or no document,
 * the LocalAPI_ call is skipped and the document is returned as it stands, null included.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Xml;
using K2Config;

namespace K2_Server
{
	[WebService(Namespace = "http://www.belmevia.example/ResourceKit")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	public class LocalConfig : System.Web.Services.WebService
	{
		/// <summary>
		/// Holds a manager only while one web method call runs; each call replaces it and clears it
		/// before returning.
		/// </summary>
		K2WebConfigManager m_K2Config;

		/// <summary>
		/// The manager is named after this class's namespace and takes its verbosity from the
		/// LogVerbose setting; xmlResponse is whatever document the manager's constructor hands
		/// out.
		/// </summary>
		protected void InitManager(HttpRequest Request, out System.Xml.XmlDocument xmlResponse)
		{
			FinalizeManager();
			m_K2Config = new K2Config.K2WebConfigManager(GetType().Namespace, Properties.Settings.Default.LogVerbose, Request, out xmlResponse);
		}

		protected void FinalizeManager()
		{
			m_K2Config = null;
		}

		[WebMethod]
		public System.Xml.XmlDocument GetHost()
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);

			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_GetHost(ref xmlResponse);
			}
			FinalizeManager();
			return xmlResponse;
		}

		[WebMethod]
		public System.Xml.XmlDocument GetUserInfo()
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);

			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_GetUserInfo(ref xmlResponse);
			}
			FinalizeManager();
			return xmlResponse;
		}

		[WebMethod]
		public System.Xml.XmlDocument GetModules(string Application)
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);

			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_GetModules(ref xmlResponse, Application);
			}
			FinalizeManager();
			return xmlResponse;
		}

		[WebMethod]
		public System.Xml.XmlDocument GetWSConfiguration()
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);

			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_GetWSConfiguration(ref xmlResponse);
			}
			FinalizeManager();
			return xmlResponse;
		}

		[WebMethod]
		public System.Xml.XmlDocument EnumUsers()
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);

			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_EnumUsers(ref xmlResponse);
			}
			FinalizeManager();
			return xmlResponse;
		}

		[WebMethod]
		public System.Xml.XmlDocument IsValidEscapeToken(string ConfigurationID, string HostID, string ClientToken, DateTime EscapeTo, string ServerToken)
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);

			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_IsValidEscapeToken(ref xmlResponse, ConfigurationID, HostID, ClientToken, EscapeTo, ServerToken);
			}
			FinalizeManager();
			return xmlResponse;
		}
	}
}
