/*
 * Drives one relayer over port 25 on loopback, started once by the static constructor for the
 * whole class. One test runs a fake downstream server on IPv6 loopback port 25 and checks the
 * headers and recipients it receives. The other two check refusal of another source address and
 * the report of a failed relay.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using netDumbster.smtp;
using SharepointSMTPRelayer;
using Xunit;

public class SMTPRelayerTests
{
    static SMTPRelayerTests()
    {
        new SMTPRelayer();
    }

    [Fact]
    public void RelaysWithConfiguredFrom()
    {
        using SimpleSmtpServer relayServer = Configuration.Configure().WithPort(25).WithAddress(IPAddress.IPv6Loopback).Build();
        MailMessage message = new("wss@sp.local", "a@example.org", "Task assigned to you: Quarterly budget review for the finance division", "<p>Hi</p>") { IsBodyHtml = true };
        message.To.Add("b@example.org");
        message.ReplyToList.Add("boss@example.org");
        message.Headers.Add("X-Custom", "yes");
        new SmtpClient("127.0.0.1").Send(message);

        SmtpMessage relayed = relayServer.ReceivedEmail.Single();
        Assert.Equal("\"SharePoint\" <sharepoint@example.com>", relayed.Headers["From"]);
        Assert.Equal("boss@example.org", relayed.Headers["Reply-To"]);
        Assert.Equal(message.Subject, relayed.Subject.Trim());
        Assert.Contains("Content-Type: text/html", relayed.Data);
        Assert.Equal("yes", relayed.Headers["X-Custom"]);
        Assert.Equal(new[] { "a@example.org", "b@example.org" }, relayed.ToAddresses.Select(to => to.Address));
    }

    [Fact]
    public void RefusesMailFromAnotherAddress()
    {
        using TcpClient client = new(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        client.Connect("127.0.0.1", 25);
        StreamReader reader = new(client.GetStream());
        client.GetStream().Write("HELO x\r\nMAIL FROM:<wss@sp.local>\r\n"u8);
        // The greeting and the HELO reply are skipped, so the third line is the answer to MAIL
        // FROM and must be a 5xx refusal.
        reader.ReadLine();
        reader.ReadLine();
        Assert.StartsWith("5", reader.ReadLine());
    }

    [Fact]
    public void ReportsRelayFailure()
    {
        StringWriter output = new();
        Console.SetOut(output);
        // With no downstream server listening, the send fails, and the relayer must write the
        // failure to the captured console.
        Assert.Throws<SmtpException>(() => new SmtpClient("127.0.0.1").Send("wss@sp.local", "a@example.org", "Down", "body"));
        Assert.Contains("Failure sending mail.", output.ToString());
    }
}
