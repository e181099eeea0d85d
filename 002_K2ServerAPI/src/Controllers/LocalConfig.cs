/*
 * Exposes HTTP GET endpoints under api/LocalConfig that report this machine's name and IPv4
 * addresses, read XML files from an app data folder, fetch and decrypt a remote configuration,
 * verify a date-bound token, and track users per application. Every action first calls Allowed,
 * which looks up a rule in Settings by request name and verb and checks the caller; a refused call
 * returns null or false instead of an error. GetUser and GetModules share the lazily resolved
 * m_AppDataFolder. Lock, Unlock and Locks share a static list of K2App entries that outlives each
 * controller instance. Errors while reading XML are logged, not thrown.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Text;
using System.Text.Json;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using K2Service;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace K2_ServerAPI.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class LocalConfig : ControllerBase
    {
        private readonly ILogger m_Logger;
        private readonly Settings m_Settings;

        public LocalConfig(ILogger<ControllerBase> Logger, IOptions<Settings> Settings)
        {
            m_Logger = Logger;
            m_Settings = Settings.Value;
        }

        /// <summary>
        /// Gate used by every action: Settings.Get returns the rule for this request name and verb,
        /// and a missing rule or a failed IsAllowedFrom check refuses the call. Address is passed
        /// by ref, so IsAllowedFrom may replace the caller's value before the action uses it.
        /// HttpContext may be null outside a request, so the connection is passed with a
        /// null-conditional.
        /// </summary>
        protected bool Allowed(ref string Address, string Request, string Verb = "GET")
        {
            Request r = m_Settings.Get(Request, Verb);
            if (r == null || !r.IsAllowedFrom(ref Address, HttpContext?.Connection) )
                return false;
            // Only allowed calls reach the debug log; the date goes in as a structured {DT}
            // argument.
            m_Logger.LogDebug(Verb + " " + Request + " - {DT}", DateTime.UtcNow.ToLongDateString());

            return true;
        }

        #region host
        /// <summary>
        /// Returns null when the call is refused. Otherwise the host name is upper-cased and ips
        /// stays null if no interface has an IPv4 address.
        /// </summary>
        [HttpGet("host")]
        public K2Host GetHost(string Address)
        {
            K2Host H = null;
            if (Allowed(ref Address, "LocalConfig.host"))
            {
                // Host
                H = new K2Host();
                H.name = Dns.GetHostName().ToUpper();

                // Network interfaces
                NetworkInterface[] NIs = NetworkInterface.GetAllNetworkInterfaces();

                // Loopback interfaces and interfaces that are not Up are skipped, so only live
                // external adapters are reported.
                foreach (NetworkInterface NI in NIs)
                    if (NI.NetworkInterfaceType != NetworkInterfaceType.Loopback && NI.OperationalStatus == OperationalStatus.Up)
                    {
                        // Network interface physical and IP addresses
                        IPInterfaceProperties ip = NI.GetIPProperties();
                        // Only IPv4 unicast addresses are kept; IPv6 entries on the same adapter
                        // are dropped.
                        foreach (UnicastIPAddressInformation address in ip.UnicastAddresses)
                            if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // Each address becomes one entry carrying its adapter's MAC and
                                // DNS suffix, so an adapter with two IPv4 addresses yields two
                                // entries with the same MAC. The first entry is a one-element
                                // Select sequence and later ones are chained with Append; both are
                                // deferred, so the values are read when the sequence is
                                // enumerated, for example during serialization.
                                if (H.ips != null)
                                    H.ips = H.ips.Append(new K2HostIP()
                                    {
                                        mac = NI.GetPhysicalAddress().ToString().ToUpper(),
                                        dnssuffix = ip.DnsSuffix.ToUpper(),
                                        address = address.Address.ToString().ToUpper()
                                    });
                                else
                                    H.ips = Enumerable.Range(1, 1).Select(index => new K2HostIP()
                                    {
                                        mac = NI.GetPhysicalAddress().ToString().ToUpper(),
                                        dnssuffix = ip.DnsSuffix.ToUpper(),
                                        address = address.Address.ToString().ToUpper()
                                    });
                            }
                    }
            }
            return H;
        }
        #endregion
        #region user
        /// <summary>
        /// Root element names excluded from GetUser. They are stored upper-case because names are
        /// upper-cased before the case-sensitive Contains test.
        /// </summary>
        private StringCollection m_UserInfoIgnored = new StringCollection() { "ACTIVITYCODE", "USERIDINFOS", "INTERNALAGREEMENT", "EXTENSIVEAGREEMENT", "USERSLISTAGREEMENT", "PRODUCTHASHCODE", "ISPUBLICCOMPANY" };
        /// <summary>
        /// Resolved on first use by SetAppDataFolder and then reused by GetUser and GetModules on
        /// this instance.
        /// </summary>
        private string m_AppDataFolder;

        /// <summary>
        /// Derives the folder from the application base directory by swapping one fixed
        /// install-path segment for another. If the base directory lacks that segment it is used
        /// unchanged. The whitespace test means the work runs only once per instance.
        /// </summary>
        private void SetAppDataFolder()
        {
            if (string.IsNullOrWhiteSpace(m_AppDataFolder))
            {
                m_AppDataFolder = AppDomain.CurrentDomain.BaseDirectory;
                // Set for release
                m_AppDataFolder = m_AppDataFolder.Replace(@"\Applications\NorsaTra\K2_Server\K2_ServerAPI\", @"\Taskbuilder\WebFramework\LoginManager\App_Data\");
            }
        }
        /// <summary>
        /// Confines a built path to a folder. Both paths are made absolute first, so a name such as
        /// "..\x" that climbs out of Folder fails the prefix test.
        /// </summary>
        private static bool IsInsideFolder(string Folder, string FilePath)
        {
            try
            {
                string Base = Path.GetFullPath(Folder);
                // The trailing separator stops a sibling folder that shares the prefix, such as
                // "Data2" beside "Data", from counting as inside.
                if (!Base.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    Base += Path.DirectorySeparatorChar;
                // Windows file names are case-insensitive, so the prefix test ignores case there
                // and is exact elsewhere.
                return Path.GetFullPath(FilePath).StartsWith(Base, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
            }
            catch (Exception)
            {
                // GetFullPath throws on malformed paths; such a path is treated as outside the
                // folder.
                return false;
            }
        }
        /// <summary>
        /// Returns name/value pairs from the direct children of UserInfo.config's root element,
        /// both upper-cased. The result is null if the call is refused, the file is missing or
        /// unreadable, or no child qualifies.
        /// </summary>
        [HttpGet("user")]
        public IEnumerable<K2Info> GetUser(string Address)
        {
            IEnumerable<K2Info> IE = null;
            if (Allowed(ref Address, "LocalConfig.user"))
            {
                SetAppDataFolder();
                if (!string.IsNullOrWhiteSpace(m_AppDataFolder))
                {
                    string UserInfo = Path.Combine(m_AppDataFolder, "UserInfo.config");

                    if (System.IO.File.Exists(UserInfo))
                    {
                        XmlDocument XD = new XmlDocument();
                        try
                        {
                            XD.Load(UserInfo);
                            if (XD.DocumentElement != null)
                            {
                                // A child is kept only if it has a name, is not in
                                // m_UserInfoIgnored and has non-blank text. For example,
                                // <Company>abc</Company> yields COMPANY=ABC.
                                foreach (XmlElement info in XD.DocumentElement.ChildNodes)
                                    if (!string.IsNullOrWhiteSpace(info.Name) && !m_UserInfoIgnored.Contains(info.Name.ToUpper()) && !string.IsNullOrWhiteSpace(info.InnerText))
                                    {
                                        if (IE != null)
                                            IE = IE.Append(new K2Info() { name = info.Name.ToUpper(), value = info.InnerText.ToUpper() });
                                        else
                                            IE = Enumerable.Range(1, 1).Select(index => new K2Info() { name = info.Name.ToUpper(), value = info.InnerText.ToUpper() });
                                    }
                            }

                            // The success message comes from resources and is logged only if it is
                            // not blank; the file path and date fill its placeholders.
                            string Success = Properties.Resources.ResourceManager.GetString(nameof(Properties.Resources.licFile));
                            if (!string.IsNullOrWhiteSpace(Success))
                                m_Logger.LogInformation(new EventId(267), Success + " - {DT}", UserInfo, DateTime.UtcNow.ToLongDateString());
                        }
                        catch (Exception X)
                        {
                            // A load or parse error is logged as critical and the method still
                            // returns whatever IE held at that point.
                            m_Logger.LogCritical(new EventId(779), X, X.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                        }
                    }
                    else
                    {
                        // A missing file is logged as an error with its path, not thrown.
                        string Missing = Properties.Resources.ResourceManager.GetString(nameof(Properties.Resources.licMissing));
                        if (!string.IsNullOrWhiteSpace(Missing))
                            m_Logger.LogError(new EventId(780), Missing + " - {DT}", UserInfo, DateTime.UtcNow.ToLongDateString());
                    }
                }
            }
            return IE;
        }
        #endregion
        #region modules
        /// <summary>
        /// Reads "&lt;Application&gt;.Licensed.config" from the app data folder into one K2Product
        /// with its modules. The result is null when the call is refused, the file is missing or
        /// outside the folder, or the root has no Product child with attributes.
        /// </summary>
        [HttpGet("modules")]
        public K2Product GetModules(string Application, string Address)
        {
            K2Product KP = null;
            if (Allowed(ref Address, "LocalConfig.modules"))
            {
                SetAppDataFolder();
                if (!string.IsNullOrWhiteSpace(m_AppDataFolder))
                {
                    // Application comes straight from the query string, so the combined path can
                    // point anywhere until IsInsideFolder checks it.
                    string LicFile = Path.Combine(m_AppDataFolder, Application + ".Licensed.config");

                    // Rejecting paths outside m_AppDataFolder keeps a crafted Application value
                    // from reading other files.
                    if (IsInsideFolder(m_AppDataFolder, LicFile) && System.IO.File.Exists(LicFile))
                    {
                        XmlDocument XD = new XmlDocument();
                        try
                        {
                            XD.Load(LicFile);
                            if (XD.DocumentElement != null)
                            {
                                // Only the first Product element under the root is read.
                                XmlNode N = XD.DocumentElement.SelectSingleNode("Product");
                                if (N != null && N.Attributes != null)
                                {
                                    KP = new K2Product();

                                    // Attribute names match the K2Product property names through
                                    // nameof, so renaming a property also changes the XML
                                    // attribute looked up. Blank or absent attributes leave the
                                    // property at its default.
                                    XmlAttribute refA = N.Attributes[nameof(K2Product.name)];
                                    if (refA != null && !string.IsNullOrWhiteSpace(refA.Value))
                                        KP.name = refA.Value;
                                    refA = N.Attributes[nameof(K2Product.activationversion)];
                                    if (refA != null && !string.IsNullOrWhiteSpace(refA.Value))
                                        KP.activationversion = refA.Value;
                                    refA = N.Attributes[nameof(K2Product.completename)];
                                    if (refA != null && !string.IsNullOrWhiteSpace(refA.Value))
                                        KP.completename = refA.Value;
                                    refA = N.Attributes[nameof(K2Product.release)];
                                    if (refA != null && !string.IsNullOrWhiteSpace(refA.Value))
                                        KP.release = refA.Value;

                                    // Only SalesModule children count. The exact, case-sensitive
                                    // name compare means "salesmodule" is ignored.
                                    foreach (XmlElement E in N.ChildNodes)
                                        if (string.Compare(E.Name, "SalesModule") == 0 && E.Attributes != null)
                                        {
                                            // Each Serial under a SalesModule becomes its own
                                            // K2Module that repeats the SalesModule's name and
                                            // producer. A SalesModule with three Serials yields
                                            // three modules; one with no Serial yields none.
                                            XmlNodeList NL = E.SelectNodes("Serial");
                                            if (NL != null)
                                                foreach (XmlElement M in NL)
                                                {
                                                    K2Module Module = new K2Module();

                                                    refA = E.Attributes[nameof(K2Module.name)];
                                                    if (refA != null && !string.IsNullOrWhiteSpace(refA.Value))
                                                        Module.name = refA.Value;
                                                    refA = E.Attributes[nameof(K2Module.producer)];
                                                    if (refA != null && !string.IsNullOrWhiteSpace(refA.Value))
                                                        Module.producer = refA.Value;

                                                    if (!string.IsNullOrWhiteSpace(M.InnerText))
                                                        Module.serial = M.InnerText;

                                                    // Same deferred one-element-then-Append pattern as
                                                    // GetHost. Module is a fresh object on each pass, so
                                                    // each element keeps its own values.
                                                    if (KP.modules != null)
                                                        KP.modules = KP.modules.Append(Module);
                                                    else
                                                        KP.modules = Enumerable.Range(1, 1).Select(index => Module);
                                                }
                                        }
                                }
                            }

                            string Success = Properties.Resources.ResourceManager.GetString(nameof(Properties.Resources.licFile));
                            if (!string.IsNullOrWhiteSpace(Success))
                                m_Logger.LogInformation(new EventId(267), Success + " - {DT}", LicFile, DateTime.UtcNow.ToLongDateString());
                        }
                        catch (Exception X)
                        {
                            m_Logger.LogCritical(new EventId(779), X, X.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                        }
                    }
                    else if (string.Compare(Application, "NorsaTra", true) == 0)
                    {
                        // Reached when the file is missing or outside the folder, but logged only
                        // for one application name compared case-insensitively; for any other name
                        // a missing file passes silently.
                        string Missing = Properties.Resources.ResourceManager.GetString(nameof(Properties.Resources.licMissing));
                        if (!string.IsNullOrWhiteSpace(Missing))
                            m_Logger.LogError(new EventId(780), Missing + " - {DT}", LicFile, DateTime.UtcNow.ToLongDateString());
                    }
                }
            }
            return KP;
        }
        #endregion
        #region configuration
        /// <summary>
        /// Loads an XML document from a fixed remote address and returns its decrypted RemoteWS and
        /// RemoteAPI values. KU stays null if neither attribute exists or the call is refused.
        /// </summary>
        [HttpGet("configuration")]
        public K2URL GetConfiguration(string Address)
        {
            K2URL KU = null;
            if (Allowed(ref Address, "LocalConfig.configuration"))
            {
                try
                {
                    XmlDocument XD = new XmlDocument();
                    XD.Load("http://www.config-host.example/remote.xml");
                    // The root must be named Config; any other root gives a null result without an
                    // error.
                    if (XD.DocumentElement != null && XD.DocumentElement.Name == "Config" && XD.DocumentElement.Attributes != null)
                    {
                        // Values are stored encrypted and go through
                        // K2ServiceManager.DecryptConfigValue. KU is created by whichever
                        // attribute is found first, so either value can be present without the
                        // other.
                        XmlAttribute refA = XD.DocumentElement.Attributes["RemoteWS"];
                        if (refA != null)
                            KU = new K2URL() { remotews = K2ServiceManager.DecryptConfigValue(refA.Value) };
                        refA = XD.DocumentElement.Attributes["RemoteAPI"];
                        if (refA != null)
                            if (KU == null)
                                KU = new K2URL() { remoteapi = K2ServiceManager.DecryptConfigValue(refA.Value) };
                            else
                                KU.remoteapi = K2ServiceManager.DecryptConfigValue(refA.Value);
                    }
                }
                catch (Exception X)
                {
                    // Network, parse and decrypt failures all end here; they are logged as
                    // critical and the method returns the KU built so far, or null.
                    m_Logger.LogCritical(new EventId(794), X, X.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                }
            }
            return KU;
        }
        #endregion
        #region checkescape
        /// <summary>
        /// Accepts exactly ten characters, each an ASCII digit. Anything else fails CheckEscape
        /// before any token is computed.
        /// </summary>
        private bool ClientTokenIsValid(string ClientToken)
        {
            if (!string.IsNullOrWhiteSpace(ClientToken) && ClientToken.Length == 10)
            {
                for (int i = 0; i < ClientToken.Length; i++)
                    if (ClientToken[i] < '0' || ClientToken[i] > '9')
                        return false;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Builds one output character per client digit by picking from Token. Digits 0-3 take an
        /// upper-case letter, 4-7 a lower-case letter, and 8-9 a digit. Each class keeps its own
        /// cursor, which starts at the front (+1) if that class first appears at an even index and
        /// at the back (-1) if it first appears at an odd one.
        /// </summary>
        private string ComputeServerToken(string ClientToken, string Token)
        {
            string Result = string.Empty;
            int cP = 0;
            int cL = 0;
            int cN = 0;

            // Example with Token "aB3cD" and client digits 0,4,8,0,1: '0' at i=0 starts at
            // Token[0] 'a' and moves on to 'B'. '4' at i=1 starts from the end at 'D' and moves
            // back to 'c'. '8' at i=2 moves through 'a' and 'B' to '3'. The second '0' steps to
            // position 3 and moves on to 'D'. For '1' the cursor passes the end, so nothing is
            // added and the result is "Bc3D".
            for (int i = 0; i < ClientToken.Length; i++)
            {
                // Char in the shared token.
                if (ClientToken[i] >= '0' && ClientToken[i] <= '3')
                {
                    // Char with even index in the client token.
                    if (cP == 0)
                        if (i / 2D == i / 2)
                            cP = 1;
                        else
                            cP = -1;
                    else if (cP > 0)
                        cP++;
                    else
                        cP--;
                    // A positive cursor n reads Token[n-1], reading forward. A negative cursor n
                    // reads Token[Length+n], so -1 is the last character, reading backward.
                    bool bFound = false;
                    // When the cursor runs past either end, the loop stops without adding a
                    // character, so Result can be shorter than ClientToken.
                    while (Math.Abs(cP) <= Token.Length && !bFound)
                    {
                        char c;
                        if (cP > 0)
                            c = Token[cP - 1];
                        else
                            c = Token[Token.Length + cP];
                        // A match leaves the cursor on the matched character, and the class's next
                        // digit starts one step beyond it.
                        if (c >= 'A' && c <= 'Z')
                        {
                            Result += c;
                            bFound = true;
                        }
                        else if (cP > 0)
                            cP++;
                        else
                            cP--;
                    }
                }
                else if (ClientToken[i] >= '4' && ClientToken[i] <= '7')
                {
                    // Char with even index in the client token.
                    if (cL == 0)
                        if (i / 2D == i / 2)
                            cL = 1;
                        else
                            cL = -1;
                    else if (cL > 0)
                        cL++;
                    else
                        cL--;
                    // Same walk as the upper-case branch, with its own cursor cL, for lower-case
                    // letters.
                    bool bFound = false;
                    while (Math.Abs(cL) <= Token.Length && !bFound)
                    {
                        char c;
                        if (cL > 0)
                            c = Token[cL - 1];
                        else
                            c = Token[Token.Length + cL];
                        if (c >= 'a' && c <= 'z')
                        {
                            Result += c;
                            bFound = true;
                        }
                        else if (cL > 0)
                            cL++;
                        else
                            cL--;
                    }
                }
                else
                {
                    // Char with even index in the client token.
                    if (cN == 0)
                        if (i / 2D == i / 2)
                            cN = 1;
                        else
                            cN = -1;
                    else if (cN > 0)
                        cN++;
                    else
                        cN--;
                    // Same walk, with cursor cN, for digits 0-9, used by client digits 8 and 9.
                    bool bFound = false;
                    while (Math.Abs(cN) <= Token.Length && !bFound)
                    {
                        char c;
                        if (cN > 0)
                            c = Token[cN - 1];
                        else
                            c = Token[Token.Length + cN];
                        if (c >= '0' && c <= '9')
                        {
                            Result += c;
                            bFound = true;
                        }
                        else if (cN > 0)
                            cN++;
                        else
                            cN--;
                    }
                }
            }
            // Comparing this value with a client's server token requires exactly the same
            // skip-and-exhaust behaviour on both sides.
            return Result;
        }

        /// <summary>
        /// Returns true only when ServerToken equals the value derived from the IDs, the client
        /// token and the escape date. Any missing or invalid input returns false.
        /// </summary>
        [HttpGet("checkescape")]
        public bool CheckEscape(string ConfigurationID, string HostID, string ClientToken, DateTime EscapeTo, string ServerToken, string Address)
        {
            bool ok = false;
            // EscapeTo is accepted until one day after it. For example, EscapeTo at midnight on
            // the 10th passes until midnight on the 11th, local time.
            if (Allowed(ref Address, "LocalConfig.checkescape") && !string.IsNullOrWhiteSpace(ConfigurationID) && !string.IsNullOrWhiteSpace(HostID) && ClientTokenIsValid(ClientToken) &&
                !string.IsNullOrWhiteSpace(ServerToken) && EscapeTo.AddDays(1) > DateTime.Now)
            {
                // Compute the decryption token
                string ComputedServerToken = string.Empty;

                // Dashes are removed so that character positions in the IDs line up with positions
                // in the 32-character key built next.
                ConfigurationID = ConfigurationID.Replace("-", "");
                HostID = HostID.Replace("-", "");
                // Set base escape token from client token.
                string Token = "XXX0000000000KKKXXX0000000000KKK".Replace("0000000000", ClientToken);
                // The template is XXX, ten digits, KKK, XXX, ten digits, KKK, and both digit runs
                // become ClientToken. Each X or K at position i is replaced by the ID character at
                // the same position i. So positions 16-18 take ConfigurationID[16..18], not
                // [3..5]. A placeholder past the end of a short ID stays as the literal X or K.
                for (int i = 0; i < Token.Length; i++)
                    if (Token[i] == 'X' && i < ConfigurationID.Length)
                        Token = Token.Substring(0, i) + ConfigurationID[i].ToString() + Token.Substring(i + 1);
                    else if (Token[i] == 'K' && i < HostID.Length)
                        Token = Token.Substring(0, i) + HostID[i].ToString() + Token.Substring(i + 1);

                // Encrypt to
                string EncryptedTo = Crypt.EncryptString(EscapeTo.ToString("d", System.Globalization.DateTimeFormatInfo.InvariantInfo), Token);

                // Server token cipher to encrypted and decrypted format.
                ComputedServerToken = ComputeServerToken(ClientToken, EncryptedTo);

                // The comparison is ordinal and case-sensitive, so a token differing only in
                // letter case is rejected.
                ok = string.Compare(ServerToken, ComputedServerToken, false) == 0;
            }
            return ok;
        }
        #endregion
        #region lock
        /// <summary>
        /// Static, so one list is shared by every request and every controller instance for the
        /// life of the process. It stays null until the first Lock.
        /// </summary>
        private static ICollection<K2App> lockedApps { get; set; }

        /// <summary>
        /// Finds or creates the K2App named App and delegates the per-user decision to its User
        /// method with MaxUsers. The result is false when the call is refused.
        /// </summary>
        [HttpGet("lock")]
        public bool Lock(string User, string App, short MaxUsers, string Address)
        {
            if (Allowed(ref Address, "LocalConfig.lock"))
            {
                K2App requestedApp = null;

                // The first Lock in the process creates the list with this application as its only
                // entry.
                if (lockedApps == null)
                {
                    // Locking this user on this application for the first time.
                    requestedApp = new K2App() { name = App };
                    lockedApps = new List<K2App>() { requestedApp };
                }
                else
                {
                    // Searching for the reqested application.
                    foreach (K2App kA in lockedApps)
                        if (kA.name == App)
                            requestedApp = kA;
                    // App names are matched exactly and case-sensitively; if several entries
                    // matched, the loop would keep the last one.
                    if (requestedApp == null)
                    {
                        // Locking this user on this application for the first time.
                        requestedApp = new K2App() { name = App };
                        // A new list is built with the app appended instead of adding to the old
                        // one, and the static reference is then replaced.
                        lockedApps = new List<K2App>(lockedApps.Append(requestedApp));
                    }
                }
                return requestedApp == null ? false : requestedApp.User(User, MaxUsers);
            }
            return false;
        }
        /// <summary>
        /// Removes User from every tracked application, since no application name is given.
        /// </summary>
        [HttpGet("unlock")]
        public bool Unlock(string User, string Address)
        {
            if (Allowed(ref Address, "LocalConfig.unlock"))
            {
                if (lockedApps != null)
                    foreach (K2App kA in lockedApps)
                    {
                        kA.Remove(User);
                    }
                // Allowed calls report true even when nothing was locked or the user was not
                // present.
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns a copy of the list so callers cannot change the shared collection; the K2App
        /// objects themselves are shared. Returns null if the call is refused or nothing has been
        /// locked yet.
        /// </summary>
        [HttpGet("locks")]
        public IEnumerable<K2App> Locks(string Address)
        {
            if (Allowed(ref Address, "LocalConfig.locks") && lockedApps != null)
                return new List<K2App>(lockedApps);
            return null;
        }
        #endregion
    }
}
