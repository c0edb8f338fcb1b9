// Stand-in for LumiSoft.Net (no registry serves it): the members WSSMailRelay.cs calls, on the SmtpServer package.
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace LumiSoft.Net
{
    public delegate void LogEventHandler(object sender, Log_EventArgs e);
    public delegate void ErrorEventHandler(object sender, Error_EventArgs e);
    public delegate void ValidateIPHandler(object sender, ValidateIP_EventArgs e);

    public class Log_EventArgs : EventArgs { }
    public class Error_EventArgs : EventArgs { public Exception Exception; }
    public class ValidateIP_EventArgs : EventArgs { public string ConnectedIP; public bool Validated; }
}

namespace LumiSoft.Net.SMTP.Server
{
    public delegate void AuthUserEventHandler(object sender, AuthUser_EventArgs e);
    public delegate void ValidateMailFromHandler(object sender, ValidateSender_EventArgs e);
    public delegate void NewMailEventHandler(object sender, NewMail_EventArgs e);
    public delegate void ValidateMailToHandler(object sender, ValidateRecipient_EventArgs e);
    public delegate void ValidateMailboxSize(object sender, ValidateMailboxSize_EventArgs e);

    public class AuthUser_EventArgs : EventArgs { }
    public class ValidateSender_EventArgs : EventArgs { public bool Validated; }
    public class ValidateRecipient_EventArgs : EventArgs { public bool Validated; }
    public class ValidateMailboxSize_EventArgs : EventArgs { public bool IsValid; }
    public class NewMail_EventArgs : EventArgs { public string MailFrom; public string[] MailTo; public Stream MessageStream; }

    public class SMTP_Server : IMailboxFilter, IMessageStore
    {
        public int CommandIdleTimeOut, SessionIdleTimeOut, MaxBadCommands, MaxMessageSize, MaxRecipients;
        public bool LogCommands;

#pragma warning disable CS0067 // no AUTH, no command log
        /// <summary>
        /// This stub never raises AuthUser or SessionLog, so there is no authentication and no
        /// command logging; LumiSoft raises them on AUTH and for logged commands.
        /// </summary>
        public event AuthUserEventHandler AuthUser;
        public event LogEventHandler SessionLog;
#pragma warning restore CS0067
        public event ValidateMailFromHandler ValidateMailFrom;
        public event ErrorEventHandler SysError;
        public event NewMailEventHandler StoreMessage;
        public event ValidateMailToHandler ValidateMailTo;
        public event ValidateMailboxSize ValidateMailboxSize;
        public event ValidateIPHandler ValidateIPAddress;

        public bool Enabled
        {
            set
            {
                // Setting false does nothing here, and the listener always binds port 25; in
                // LumiSoft, setting Enabled to false stops a running server.
                if (!value) return;
                ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                    .Endpoint(b => b.Port(25).SessionTimeout(TimeSpan.FromMilliseconds(SessionIdleTimeOut)))
                    .CommandWaitTimeout(TimeSpan.FromMilliseconds(CommandIdleTimeOut))
                    .MaxMessageSize(MaxMessageSize, MaxMessageSizeHandling.Strict)
                    .MaxRetryCount(MaxBadCommands)
                    .Build();
                SmtpServer.ComponentModel.ServiceProvider services = new();
                services.Add((IMailboxFilter)this);
                services.Add((IMessageStore)this);
                SmtpServer.SmtpServer server = new(options, services);
                server.SessionCreated += (sender, e) =>
                {
                    ValidateIP_EventArgs ip = new() { ConnectedIP = ((IPEndPoint)e.Context.Properties[EndpointListener.RemoteEndPointKey]).Address.ToString() };
                    ValidateIPAddress?.Invoke(this, ip);
                    e.Context.Properties[nameof(ValidateIPAddress)] = ip.Validated;
                };
                server.StartAsync(CancellationToken.None);
            }
        }

        public Task<bool> CanAcceptFromAsync(ISessionContext context, IMailbox from, int size, CancellationToken cancellationToken)
        {
            ValidateSender_EventArgs sender = new();
            ValidateMailFrom?.Invoke(this, sender);
            context.Properties["RecipientCount"] = 0;
            // A refused IP address only fails the session here, at MAIL FROM; LumiSoft ends the
            // connection as soon as ValidateIPAddress leaves Validated false.
            return Task.FromResult((bool)context.Properties[nameof(ValidateIPAddress)] && sender.Validated);
        }

        public Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken cancellationToken)
        {
            ValidateRecipient_EventArgs recipient = new();
            ValidateMailTo?.Invoke(this, recipient);
            ValidateMailboxSize_EventArgs size = new();
            ValidateMailboxSize?.Invoke(this, size);
            int count = (int)context.Properties["RecipientCount"];
            bool accepted = recipient.Validated && size.IsValid && count < MaxRecipients;
            if (accepted) context.Properties["RecipientCount"] = count + 1;
            return Task.FromResult(accepted);
        }

        public Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            try
            {
                StoreMessage?.Invoke(this, new NewMail_EventArgs { MailFrom = transaction.From.AsAddress(), MailTo = transaction.To.Select(to => to.AsAddress()).ToArray(), MessageStream = new MemoryStream(buffer.ToArray()) });
                return Task.FromResult(SmtpResponse.Ok);
            }
            catch (Exception x)
            {
                SysError?.Invoke(this, new Error_EventArgs { Exception = x });
                return Task.FromResult(new SmtpResponse(SmtpReplyCode.TransactionFailed, x.Message));
            }
        }
    }
}
