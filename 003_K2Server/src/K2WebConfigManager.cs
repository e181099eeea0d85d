using System;
using System.Globalization;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Xml;

namespace K2Config
{
	/// <summary>
	/// Forwards the web methods to the K2_ServerAPI REST actions, on behalf of the caller's address. Each answer goes
	/// into the response document as an element named after its action (RemoteConfig.token, LocalConfig.host, ...).
	/// </summary>
	public class K2WebConfigManager
	{
		string m_Name;
		bool m_Verbose;
		string m_Address;
		string m_K2ServerAPI;

		public K2WebConfigManager(string Name, bool Verbose, HttpRequest Request, out XmlDocument xmlResponse)
		{
			m_Name = Name;
			m_Verbose = Verbose;
			m_Address = Request.UserHostAddress;
			m_K2ServerAPI = K2_Server.Properties.Settings.Default.K2ServerAPI.TrimEnd('/');

			// The response root is named after the web service, the answers are added below it
			xmlResponse = new XmlDocument();
			xmlResponse.AppendChild(xmlResponse.CreateElement(Name));
		}

		public void LocalAPI_GetToken(ref XmlDocument xmlResponse)
		{
			Forward(ref xmlResponse, "RemoteConfig.token", "", null);
		}

		public void LocalAPI_GetConfiguration(ref XmlDocument xmlResponse, string Request, string Token)
		{
			Forward(ref xmlResponse, "RemoteConfig.getconfiguration", "&Token=" + HttpUtility.UrlEncode(Token), Request ?? "");
		}

		public void LocalAPI_UpdateConfiguration(ref XmlDocument xmlResponse, string Request, string Token, string Service)
		{
			Forward(ref xmlResponse, "RemoteConfig.updateconfiguration", "&Token=" + HttpUtility.UrlEncode(Token) + "&Service=" + HttpUtility.UrlEncode(Service), Request ?? "");
		}

		public void LocalAPI_VerifyConfiguration(ref XmlDocument xmlResponse, string Request, string Token, string Service)
		{
			Forward(ref xmlResponse, "RemoteConfig.verifyconfiguration", "&Token=" + HttpUtility.UrlEncode(Token) + "&Service=" + HttpUtility.UrlEncode(Service), Request ?? "");
		}

		public void LocalAPI_GetHost(ref XmlDocument xmlResponse)
		{
			Forward(ref xmlResponse, "LocalConfig.host", "", null);
		}

		public void LocalAPI_GetUserInfo(ref XmlDocument xmlResponse)
		{
			Forward(ref xmlResponse, "LocalConfig.user", "", null);
		}

		public void LocalAPI_GetModules(ref XmlDocument xmlResponse, string Application)
		{
			Forward(ref xmlResponse, "LocalConfig.modules", "&Application=" + HttpUtility.UrlEncode(Application), null);
		}

		public void LocalAPI_GetWSConfiguration(ref XmlDocument xmlResponse)
		{
			Forward(ref xmlResponse, "LocalConfig.configuration", "", null);
		}

		public void LocalAPI_EnumUsers(ref XmlDocument xmlResponse)
		{
			Forward(ref xmlResponse, "LocalConfig.locks", "", null);
		}

		public void LocalAPI_IsValidEscapeToken(ref XmlDocument xmlResponse, string ConfigurationID, string HostID, string ClientToken, DateTime EscapeTo, string ServerToken)
		{
			Forward(ref xmlResponse, "LocalConfig.checkescape", "&ConfigurationID=" + HttpUtility.UrlEncode(ConfigurationID) + "&HostID=" + HttpUtility.UrlEncode(HostID) +
				"&ClientToken=" + HttpUtility.UrlEncode(ClientToken) + "&EscapeTo=" + EscapeTo.ToString("s", CultureInfo.InvariantCulture) + "&ServerToken=" + HttpUtility.UrlEncode(ServerToken), null);
		}

		/// <summary>
		/// Calls the action (GET, or POST of Request when not null) and adds its answer: RemoteConfig's URL-encoded XML as
		/// that XML, a JSON answer as the XML of JsonReaderWriterFactory, plain text as the element's text.
		/// A failed call adds an Error element with its message instead.
		/// </summary>
		private void Forward(ref XmlDocument xmlResponse, string Action, string Query, string Request)
		{
			string Url = m_K2ServerAPI + "/api/" + Action.Replace('.', '/') + "?Address=" + HttpUtility.UrlEncode(m_Address) + Query;
			try
			{
				string Answer;
				string Type;
				using (WebClient Client = new WebClient() { Encoding = Encoding.UTF8 })
				{
					Log("-> " + Url);
					if (Request == null)
					{
						Answer = Client.DownloadString(Url);
					}
					else
					{
						// The body is a JSON string; URL encoding leaves no character that JSON must escape
						Client.Headers[HttpRequestHeader.ContentType] = "application/json";
						Answer = Client.UploadString(Url, "\"" + HttpUtility.UrlEncode(Request) + "\"");
					}
					Type = Client.ResponseHeaders[HttpResponseHeader.ContentType] ?? "";
					Log("<- " + Answer);
				}

				XmlNode Result = xmlResponse.CreateElement(Action);
				if (Request != null && !string.IsNullOrEmpty(Answer))
				{
					XmlDocument xmlAnswer = new XmlDocument();
					xmlAnswer.LoadXml(HttpUtility.UrlDecode(Answer));
					Result = xmlResponse.ImportNode(xmlAnswer.DocumentElement, true);
				}
				else if (Type.StartsWith("application/json") && !string.IsNullOrEmpty(Answer))
				{
					XmlDocument xmlAnswer = new XmlDocument();
					using (XmlDictionaryReader Reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(Answer), XmlDictionaryReaderQuotas.Max))
						xmlAnswer.Load(Reader);
					foreach (XmlNode Node in xmlAnswer.DocumentElement.ChildNodes)
						Result.AppendChild(xmlResponse.ImportNode(Node, true));
				}
				else
				{
					Result.InnerText = Answer;
				}
				xmlResponse.DocumentElement.AppendChild(Result);
			}
			catch (Exception ex)
			{
				Log(Url + ": " + ex.Message, true);
				xmlResponse.DocumentElement.AppendChild(xmlResponse.CreateElement("Error")).InnerText = ex.Message;
			}
		}

		// Writes to the host's log (fastcgi-mono-server's output): errors always, the rest when verbose
		private void Log(string Message, bool Error = false)
		{
			if (Error || m_Verbose)
				Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + m_Name + " " + Message);
		}
	}
}
