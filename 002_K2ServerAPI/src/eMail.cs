using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Collections.Generic;

namespace K2_ServerAPI
{
    /// <summary>
    /// Represent the email configuration
    /// </summary>
    public class eMail
    {
        /// <summary>
        /// Dinamyc attachments collection
        /// </summary>
        private Attachment[] m_SMTPAttachments;

        /// <summary>
        /// Gets or sets if email AIM integration will be use or SMTP (must set AIM configuration or SMTP configuration)
        /// </summary>
        public bool useaim { get; set; }

        /// <summary>
        /// Gets or sets the sender email.
        /// </summary>
        public eMailAddress from { get; set; }

        /// <summary>
        /// Gets or sets the destination email list.
        /// </summary>
        public IEnumerable<eMailAddress> to { get; set; }
        /// <summary>
        /// Gets or sets the carbon copy destination email list.
        /// </summary>
        public IEnumerable<eMailAddress> cc { get; set; }
        /// <summary>
        /// Gets or sets the blind carbon copy destination email list.
        /// </summary>
        public IEnumerable<eMailAddress> bcc { get; set; }
        /// <summary>
        /// Gets or sets the SMTP configuration.
        /// </summary>
        public eMailSMTP smtp { get; set; }

        /// <summary>
        /// Clear all attachments for message.
        /// </summary>
        public void ClearAttachments()
        {
            // Attachments stay in the array across sends until this is called, so a later Send
            // includes them again; here they are released.
            if (m_SMTPAttachments != null)
            {
                foreach (Attachment att in m_SMTPAttachments)
                    att.Dispose();
            }
            m_SMTPAttachments = null;
        }

        /// <summary>
        /// Add new string attachment for message.
        /// </summary>
        /// <param name="Content">Content in text string</param>
        /// <param name="Name">Name of file</param>
        /// <param name="Logger">Logger provider instance</param>
        public void AddAttachment(string Content, string Name, ILogger Logger)
        {
            ContentType ct = new ContentType();
            ct.MediaType = "text/plain";
            ct.Name = Name;
            // The extension is added only when Name has none, for example "report" becomes
            // "report.txt" while "log.csv" is kept.
            if (String.IsNullOrEmpty(Path.GetExtension(Name)))
                ct.Name += ".txt";
            try
            {
                // With AIM selected the content is not stored as an attachment; the case is only
                // logged.
                if (useaim)
                {
                    if (Logger != null)
                    {
                        Logger.LogError(new EventId(774), "AIM not supported jet - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
                else
                {
                    Attachment att = Attachment.CreateAttachmentFromString(Content, ct);
                    if (att != null)
                    {
                        // The array grows by one slot per attachment, which keeps the order in
                        // which attachments were added.
                        if (m_SMTPAttachments == null)
                            m_SMTPAttachments = new Attachment[1];
                        else
                            Array.Resize(ref m_SMTPAttachments, m_SMTPAttachments.Length + 1);
                        m_SMTPAttachments[m_SMTPAttachments.Length - 1] = att;
                    }
                }
            }
            catch (Exception exc)
            {
                if (Logger != null)
                {
                    Logger.LogCritical(new EventId(774), exc, exc.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                }
            }
        }

        /// <summary>
        /// Add new xml attachment for message.
        /// </summary>
        /// <param name="xmlNode">Xml node instance</param>
        /// <param name="Name">Name of file</param>
        /// <param name="Logger">Logger provider instance</param>
        public void AddAttachment(XmlNode xmlNode, string Name, ILogger Logger)
        {
            ContentType ct = new ContentType();
            ct.MediaType = "text/xml";
            ct.Name = Name;
            // "data" becomes "data.xml", while a name that already has an extension is kept
            // unchanged.
            if (String.IsNullOrEmpty(Path.GetExtension(Name)))
                ct.Name += ".xml";
            try
            {
                if (useaim)
                {
                    if (Logger != null)
                    {
                        Logger.LogError(new EventId(774), "AIM not supported jet - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
                else
                {
                    // Only the node's OuterXml text is attached, not its owner document.
                    Attachment att = Attachment.CreateAttachmentFromString(xmlNode.OuterXml, ct);
                    if (att != null)
                    {
                        if (m_SMTPAttachments == null)
                            m_SMTPAttachments = new Attachment[1];
                        else
                            Array.Resize(ref m_SMTPAttachments, m_SMTPAttachments.Length + 1);
                        m_SMTPAttachments[m_SMTPAttachments.Length - 1] = att;
                    }
                }
            }
            catch (Exception exc)
            {
                if (Logger != null)
                {
                    Logger.LogCritical(new EventId(774), exc, exc.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                }
            }
        }

        /// <summary>
        /// Add new stream attachment for message from URL Request 
        /// </summary>
        /// <param name="URL">Valid HTTP URI to execute GET method </param>
        /// <param name="Name">Name of file</param>
        /// <param name="Logger">Logger provider instance</param>
        public void AddAttachmentFromURL(string URL, string Name, ILogger Logger)
        {
            try
            {
                // The download blocks until the response stream is available and runs before the
                // AIM check, so it happens in either mode.
                using HttpClient client = new HttpClient();
                Task<Stream> _stream = client.GetStreamAsync(URL);
                _stream.ConfigureAwait(false);
                _stream.Wait();
                using Stream response = _stream.Result;
                if (useaim)
                {
                    if (Logger != null)
                    {
                        Logger.LogError(new EventId(774), "AIM not supported jet - {DT}", DateTime.UtcNow.ToLongDateString());
                    }
                }
                else
                {
                    // The content is copied, so that each Send reads it again. Name is used exactly
                    // as given, with no extension added.
                    MemoryStream content = new MemoryStream();
                    response.CopyTo(content);
                    content.Position = 0;
                    Attachment att = new Attachment(content, Name);
                    if (att != null)
                    {
                        if (m_SMTPAttachments == null)
                            m_SMTPAttachments = new Attachment[1];
                        else
                            Array.Resize(ref m_SMTPAttachments, m_SMTPAttachments.Length + 1);
                        m_SMTPAttachments[m_SMTPAttachments.Length - 1] = att;
                    }
                }
            }
            catch (Exception exc)
            {
                if (Logger != null)
                {
                    Logger.LogCritical(new EventId(774), exc, exc.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                }
            }
        }

        /// <summary>
        /// Send email using the valid configuration.
        /// </summary>
        /// <param name="sTo">Additional destination email</param>
        /// <param name="sCc">Additional carbon copy destination email</param>
        /// <param name="sBcc">Additional blind carbon copy destination email</param>
        /// <param name="Subject">Subject test</param>
        /// <param name="Body">Body text</param>
        /// <param name="Logger">Logger provider instance</param>
        /// <returns>Returns true if email is delivered with success otherwise false</returns>
        public async Task<bool> Send(string sTo, string sCc, string sBcc, string Subject, string Body, ILogger Logger)
        {
            // A missing or unparsable sender returns false without logging anything.
            if (from != null)
            {
                MailAddress addr = from.Get();
                if (addr != null)
                {
                    if (useaim)
                    {
                        if (Logger != null)
                        {
                            Logger.LogError(new EventId(774), "AIM not supported jet - {DT}", DateTime.UtcNow.ToLongDateString());
                        }
                        return false;
                    }
                    else
                        return await SendSMTP(addr, sTo, sCc, sBcc, Subject, Body, Logger).ConfigureAwait(false);
                }
            }
            return false;
        }

        /// <summary>
        /// Send email using SMTP service.
        /// </summary>
        /// <param name="From">Sender email</param>
        /// <param name="sTo">Additional destination email</param>
        /// <param name="sCc">Additional carbon copy destination email</param>
        /// <param name="sBcc">Additional blind carbon copy destination email</param>
        /// <param name="Subject">Subject test</param>
        /// <param name="Body">Body text</param>
        /// <param name="Logger">Logger provider instance</param>
        /// <returns>Returns true if email is delivered with success other false for error</returns>
        private async Task<bool> SendSMTP(MailAddress From, string sTo, string sCc, string sBcc, string Subject, string Body, ILogger Logger)
        {
            try
            {
                // If no SMTP settings are present or the host is empty, the method returns false
                // without logging.
                if (smtp != null)
                {
                    using var smtpClient = smtp.NewClient();
                    if (smtpClient != null)
                    {
                        var message = new MailMessage();

                        // Configured recipients are added first, then the extra ones passed by the
                        // caller.
                        if (to != null)
                        {
                            MailAddress addr;
                            foreach (var dest in to)
                            {
                                if ((addr = dest.Get()) != null)
                                    message.To.Add(addr);
                            }
                        }
                        if (!String.IsNullOrWhiteSpace(sTo))
                        {
                            var _addr = new MailAddressCollection();
                            // The string may hold several addresses separated by commas; a
                            // malformed one throws, and the send is reported as false.
                            _addr.Add(sTo);
                            if (_addr != null && _addr.Count > 0)
                            {
                                foreach (var addr in _addr)
                                {
                                    message.To.Add(addr);
                                }
                            }
                        }

                        if (cc != null)
                        {
                            MailAddress addr;
                            foreach (var dest in cc)
                            {
                                if ((addr = dest.Get()) != null)
                                    message.CC.Add(addr);
                            }
                        }
                        if (!String.IsNullOrWhiteSpace(sCc))
                        {
                            var _addr = new MailAddressCollection();
                            _addr.Add(sCc);
                            if (_addr != null && _addr.Count > 0)
                            {
                                foreach (var addr in _addr)
                                {
                                    message.CC.Add(addr);
                                }
                            }
                        }

                        if (bcc != null)
                        {
                            MailAddress addr;
                            foreach (var dest in bcc)
                            {
                                if ((addr = dest.Get()) != null)
                                    message.Bcc.Add(addr);
                            }
                        }
                        if (!String.IsNullOrWhiteSpace(sBcc))
                        {
                            var _addr = new MailAddressCollection();
                            _addr.Add(sBcc);
                            if (_addr != null && _addr.Count > 0)
                            {
                                foreach (var addr in _addr)
                                {
                                    message.Bcc.Add(addr);
                                }
                            }
                        }

                        message.From = From;

                        StringBuilder sb = new StringBuilder(200);
                        // With no To recipient, the sender receives the mail, and a notice is
                        // placed before the body.
                        if (message.To.Count == 0)
                        {
                            message.To.Add(From);
                            sb.AppendLine(Properties.Resources.mbNOReceiver);
                            sb.AppendLine();
                        }

                        sb.Append(Body);

                        message.Body = sb.ToString();
                        message.BodyEncoding = Encoding.UTF8;
                        message.Subject = Subject;
                        message.SubjectEncoding = Encoding.UTF8;

                        if (m_SMTPAttachments != null)
                        {
                            foreach (Attachment att in m_SMTPAttachments)
                            {
                                message.Attachments.Add(att);
                            }
                        }
                        // Any SMTP failure lands in the catch block, so callers only ever see
                        // false and never an exception.
                        await smtpClient.SendMailAsync(message).ConfigureAwait(false);
                        if (Logger != null)
                        {
                            // The subject and full body are written to the information log, as text.
                            Logger.LogInformation(new EventId(264), "{Subject}\r\n\r\n{Body}\r\n\r\n{DT}", message.Subject, message.Body, DateTime.UtcNow.ToLongDateString());
                        }
                        // The attachments stay for a later Send, until ClearAttachments.
                        message.Attachments.Clear();
                        message.Dispose();
                        smtpClient.Dispose();
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                if (Logger != null)
                {
                    Logger.LogCritical(new EventId(774), exc, exc.Message + " - {DT}", DateTime.UtcNow.ToLongDateString());
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Represent the shared email address instance.
    /// </summary>
    public class eMailAddress
    {
        /// <summary>
        /// Gets or sets the email address
        /// </summary>
        public string address { get; set; }

        /// <summary>
        /// Gets or sets the email display name
        /// </summary>
        public string display { get; set; }

        /// <summary>
        /// Gets a valid MailAddress instance if both address and display are valid, otherwise null.
        /// </summary>
        /// <returns>returns a valid MailAddress instance if parsed with success otherwise null</returns>
        public MailAddress Get()
        {
            MailAddress mAddr = null;
            // display may be null; TryCreate rejects malformed addresses instead of throwing.
            if (!String.IsNullOrWhiteSpace(address) && MailAddress.TryCreate(address, display, out mAddr))
                return mAddr;
            else
                return null;
        }
    }
    /// <summary>
    /// Represent the shared SMTP configuration
    /// </summary>
    public class eMailSMTP
    {
        /// <summary>
        /// Gets or sets the host IP or Name
        /// </summary>
        public string host { get; set; }

        /// <summary>
        /// Gets or sets the port to use for contacting host. Default is 25
        /// </summary>
        public int port { get; set; } = 25;

        /// <summary>
        /// Gets or sets the username credential
        /// </summary>
        public string user { get; set; }

        /// <summary>
        /// Gets or sets the password credential
        /// </summary>
        public string password { get; set; }

        /// <summary>
        /// Gets or sets the SSL use
        /// </summary>
        public bool ssl { get; set; }

        /// <summary>
        /// Gets or sets the timeout SMTP operation. Default is 100000
        /// </summary>
        public int timeout { get; set; } = 100000;

        /// <summary>
        /// Instantiate a new SMTP client with current configuration
        /// </summary>
        /// <returns>Returns a valid SmtpClient instance otherwise null</returns>
        public SmtpClient NewClient()
        {
            if (!String.IsNullOrWhiteSpace(host))
            {
                var smtpClient = new SmtpClient(host, port);
                // Credentials are set only when a user is given, and password is passed as is.
                if (!String.IsNullOrWhiteSpace(user))
                    smtpClient.Credentials = new NetworkCredential(user, password);
                smtpClient.EnableSsl = ssl;
                // SmtpClient.Timeout is in milliseconds, so the default of 100000 means 100
                // seconds.
                smtpClient.Timeout = timeout;
                return smtpClient;
            }
            return null;
        }
    }
}
