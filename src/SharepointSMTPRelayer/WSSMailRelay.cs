/*
 * Receives mail over SMTP from one configured IP address and forwards each message through a
 * configured relay server with credentials. The constructor sets up the listener and wires its
 * events to the handlers. Most validation handlers accept everything, so the IP check is the only
 * filter. The store handler rebuilds the received raw text as a MailMessage, putting the
 * configured sender in place of any From header, and sends it synchronously.
 */
using System;
using System.Linq;
using System.Net;
using LumiSoft.Net;
using System.Net.Mail;
using System.Net.Security;
using LumiSoft.Net.SMTP.Server;
using System.IO;
using System.Configuration;
using System.Text.RegularExpressions;

namespace SharepointSMTPRelayer
{
    /// <summary>
    /// Holds no fields; the server object lives only as a local in the constructor, and its event
    /// handlers carry all later behaviour.
    /// </summary>
    public class SMTPRelayer
    {
        /// <summary>
        /// Limits are set before enabling: at most 100 recipients, 8 bad commands and a 1000000
        /// message size.
        /// </summary>
        public SMTPRelayer()
        {
           SMTP_Server smtpServer = new SMTP_Server();
           smtpServer.CommandIdleTimeOut = 60000;
           smtpServer.LogCommands = false;
           smtpServer.MaxBadCommands = 8;
           smtpServer.MaxMessageSize = 1000000;
           smtpServer.MaxRecipients = 100;
           smtpServer.SessionIdleTimeOut = 80000;
           smtpServer.AuthUser += new AuthUserEventHandler(smtpServer_AuthUser);
           smtpServer.SessionLog += new LogEventHandler(smtpServer_SessionLog);
           smtpServer.ValidateMailFrom += new ValidateMailFromHandler(smtpServer_ValidateMailFrom);
           smtpServer.SysError += new LumiSoft.Net.ErrorEventHandler(smtpServer_SysError);
           smtpServer.StoreMessage += new NewMailEventHandler(smtpServer_StoreMessage);
           smtpServer.ValidateMailTo += new ValidateMailToHandler(smtpServer_ValidateMailTo);
           smtpServer.ValidateMailboxSize += new ValidateMailboxSize(smtpServer_ValidateMailboxSize);
           smtpServer.ValidateIPAddress += new ValidateIPHandler(smtpServer_ValidateIPAddress);
           

           // Set last, once every handler has been attached.
           smtpServer.Enabled = true;            
        }

        void smtpServer_ValidateIPAddress(object sender, ValidateIP_EventArgs e)
        {
            // Plain string equality against a single configured address, so only that exact text
            // form of one IP is accepted and every other client is refused.
            e.Validated = (e.ConnectedIP == ConfigurationManager.AppSettings["AllowedIPAddress"]);
            Console.WriteLine("Connected From: " + e.ConnectedIP);
        }

        void smtpServer_ValidateMailboxSize(object sender, ValidateMailboxSize_EventArgs e)
        {
            e.IsValid = true;
        }

        void smtpServer_ValidateMailTo(object sender, ValidateRecipient_EventArgs e)
        {
            e.Validated = true;
        }

        void smtpServer_StoreMessage(object sender, NewMail_EventArgs e)
        {
            
            Console.WriteLine("Mail From: " + e.MailFrom);
            foreach (string to in e.MailTo)
            {
                Console.WriteLine("Mail To: " + to);
            }
            // Reads the whole raw message, headers and body, into one string.
            StreamReader reader = new StreamReader(e.MessageStream);
            string message = reader.ReadToEnd();
              Console.WriteLine("Message: " + message);
              Console.WriteLine("");
            MailMessage m = new MailMessage();
            // Envelope sender by default; a From header later in the loop overrides it.
            m.From = new MailAddress(e.MailFrom);
            foreach (string mailto in e.MailTo)
            {
                m.To.Add(mailto);
            }
            // Clears default headers so only the copied ones below remain.
            m.Headers.Clear();
            // Unfolds continuation lines, e.g. "Subject: a\r\n b" becomes "Subject: a b"; the
            // lookbehind keeps the blank separator line intact even when the body starts with
            // whitespace.
            string[] lines = Regex.Replace(message, "(?<!\n)\r\n(?=[ \t])", "").Split(new string[] { "\r\n" }, StringSplitOptions.None);
            string[] pair;
            foreach(string header in lines)
            {
                // A blank line ends the header block, so body lines are never read as headers.
                if(header == string.Empty) break;

                if(header.Contains(":"))
                {
                    // Splits at the first colon only, so a value such as "Date: 10:30" keeps
                    // "10:30".
                    pair = header.Split(new char[] { ':' }, 2);
                    switch(pair[0].Trim())
                    {
                        case "Subject":
                            m.Subject = pair[1];
                            break;
                        case "Reply-To":
                            m.ReplyTo = new MailAddress(pair[1]);
                            break;
                        case "From":
                            // Any From header is replaced by the configured address and display
                            // name.
                            m.From = new MailAddress(ConfigurationManager.AppSettings["MailFromAddress"], ConfigurationManager.AppSettings["MailFromName"]);
                            break;
                        case "Content-Type":
                            if (pair[1].Contains("text/html"))
                            {
                                m.IsBodyHtml = true;
                            }
                            else
                            {
                                m.IsBodyHtml = false;
                            }
                            break;      
                        default:
                            m.Headers.Add(pair[0].Trim(), pair[1].Trim());
                            break;
                    }
                }
            }
            // The body is everything after the first blank line of the raw text.
            m.Body = message.Split(new string[] { "\r\n\r\n" }, 2, StringSplitOptions.None)[1];
            SmtpClient client = new SmtpClient(ConfigurationManager.AppSettings["RelayServer"]);
            NetworkCredential credentials = new NetworkCredential(ConfigurationManager.AppSettings["RelayServerUser"], ConfigurationManager.AppSettings["RelayServerPassword"]);
            client.UseDefaultCredentials = false;
            client.Credentials = credentials;
            // Sends synchronously inside the store event.
            client.Send(m);
            
        }

        void smtpServer_SysError(object sender, Error_EventArgs e)
        {
            Console.WriteLine(e.Exception.Message);
        }

        void smtpServer_ValidateMailFrom(object sender, ValidateSender_EventArgs e)
        {
            e.Validated = true;
        }

        void smtpServer_SessionLog(object sender, Log_EventArgs e)
        {
        }

        void smtpServer_AuthUser(object sender, AuthUser_EventArgs e)
        {
        }
    }
}
