/*
 * Declares two email contracts. One encrypts and decrypts credential strings, and the other sends
 * an HTML message from a tenant account with optional cc, bcc, reply-to and attachments.
 */
using FiscalApp.Models.EmailModels;

namespace FiscalApp.Lib.Services
{
    public interface IEmailCredentialProtector
    {
        string Encrypt(string plainText);
        string Decrypt(string encrypted);
    }
    public interface IEmailSenderService
    {
        /// <summary>
        /// Each attachment is a file name, its bytes and a MIME type, and the list may be null.
        /// </summary>
        Task SendAsync(
            TenantEmailAccount account,
            string to,
            string? cc,
            string? bcc,
            string? replyTo,
            string subject,
            string bodyHtml,
            List<(string FileName, byte[] Bytes, string MimeType)>? attachments);
    }
}
