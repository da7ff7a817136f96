/*
 * Builds one MIME message from a tenant's SMTP account and comma- or semicolon-separated recipient
 * lists, then connects, authenticates, sends and disconnects within the same call. Every address
 * is parsed before connecting, so a malformed address throws before any network traffic. An
 * authentication rejection is rethrown as InvalidOperationException with the host and a settings
 * hint, while connection and send errors propagate unchanged.
 */
using FiscalApp.Models.EmailModels;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace FiscalApp.Lib.Services;

public class EmailSenderService : IEmailSenderService
{
    public async Task SendAsync(
        TenantEmailAccount account,
        string to,
        string? cc,
        string? bcc,
        string? replyTo,
        string subject,
        string bodyHtml,
        List<(string FileName, byte[] Bytes, string MimeType)> attachments)
    {
        var message = new MimeMessage();
        // When no display name is configured, the sending address is used as the display name.
        message.From.Add(new MailboxAddress(account.FromDisplayName ?? account.FromEmail, account.FromEmail));

        foreach (var addr in SplitAddresses(to))
            message.To.Add(MailboxAddress.Parse(addr));
        foreach (var addr in SplitAddresses(cc))
            message.Cc.Add(MailboxAddress.Parse(addr));
        foreach (var addr in SplitAddresses(bcc))
            message.Bcc.Add(MailboxAddress.Parse(addr));

        // An explicit reply-to wins and the account default is the fallback; if both are blank, no
        // Reply-To header is added.
        var effectiveReplyTo = !string.IsNullOrWhiteSpace(replyTo) ? replyTo : account.DefaultReplyTo;
        if (!string.IsNullOrWhiteSpace(effectiveReplyTo))
            message.ReplyTo.Add(MailboxAddress.Parse(effectiveReplyTo!));

        message.Subject = subject;

        var builder = new BodyBuilder { HtmlBody = bodyHtml };
        foreach (var (fileName, content, contentType) in attachments)
        {
            builder.Attachments.Add(fileName, content, ContentType.Parse(contentType));
        }
        message.Body = builder.ToMessageBody();

        using var client = new SmtpClient();
        // UseSsl selects a STARTTLS upgrade on the configured port, not implicit TLS; false
        // connects without encryption.
        var secureOption = account.UseSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
        await client.ConnectAsync(account.SmtpHost, account.SmtpPort, secureOption);
        try
        {
            // A null stored password is sent as an empty string, so authentication is still
            // attempted.
            await client.AuthenticateAsync(account.SmtpUsername, account.SmtpPassword ?? "");
        }
        catch (AuthenticationException ex)
        {
            throw new InvalidOperationException(
                $"The mail server ({account.SmtpHost}) rejected the SMTP username or password ({ex.Message}). " +
                "Check Settings → Email Configuration: re-enter the SMTP password and use the full mailbox address as the username.", ex);
        }
        await client.SendAsync(message);
        await client.DisconnectAsync(true);
    }

    private static IEnumerable<string> SplitAddresses(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Enumerable.Empty<string>();
        return raw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
