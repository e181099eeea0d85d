/*
 * Exposes configuration operations as an ASMX web service, each handled the same way: build a
 * K2WebConfigManager from the current HTTP request, let it fill the XML response document, then
 * clear the manager. The response comes from the manager's constructor and is then passed by
 * reference to the matching LocalAPI method.
 */
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Xml;
using K2Config;

namespace K2_Server
{
	[WebService(Namespace = "http://www.belmevia.example/M4GOConfigurations/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	public class RemoteConfig : System.Web.Services.WebService
	{
		/// <summary>
		/// Set by InitManager and cleared by FinalizeManager, so it is non-null only during one web
		/// method call.
		/// </summary>
		K2WebConfigManager m_K2Config;

		protected void InitManager(HttpRequest Request, out System.Xml.XmlDocument xmlResponse)
		{
			// Drops any manager left over before building a new one.
			FinalizeManager();
			// The constructor gets the namespace name, the verbose-logging setting and the
			// request, and creates the initial response.
			m_K2Config = new K2Config.K2WebConfigManager(GetType().Namespace, Properties.Settings.Default.LogVerbose, Request, out xmlResponse);
		}

		protected void FinalizeManager()
		{
			m_K2Config = null;
		}

		[WebMethod]
		public System.Xml.XmlDocument GetToken(string Request)
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);


			// If setup produced no manager or no response, the operation is skipped and that
			// response, possibly null, is returned as is.
			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_GetToken(ref xmlResponse);
			}

			FinalizeManager();
			return xmlResponse;
		}

		[WebMethod]
		public System.Xml.XmlDocument GetConfiguration(string Request, string Token)
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);

			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_GetConfiguration(ref xmlResponse, Request, Token);
			}
			FinalizeManager();
			return xmlResponse;
		}

		[WebMethod]
		public System.Xml.XmlDocument UpdateConfiguration(string Request, string Token)
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);


			if (m_K2Config != null && xmlResponse != null)
			{
				// Passes the literal tag "ASMX" along with the caller's request and token.
				m_K2Config.LocalAPI_UpdateConfiguration(ref xmlResponse, Request, Token, "ASMX");
			}
			FinalizeManager();
			return xmlResponse;
		}

		[WebMethod]
		public System.Xml.XmlDocument VerifyConfiguration(string Request, string Token)
		{
			XmlDocument xmlResponse;
			InitManager(HttpContext.Current.Request, out xmlResponse);

			if (m_K2Config != null && xmlResponse != null)
			{
				m_K2Config.LocalAPI_VerifyConfiguration(ref xmlResponse, Request, Token, "ASMX");
			}
			FinalizeManager();
			return xmlResponse;
		}

	}
}
