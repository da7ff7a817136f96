/*
 * Sends an email for a transaction request and returns a bool. The extra attachments default to
 * null.
 */
using FiscalApp.Models.EmailModels;

namespace FiscalApp.Lib.Services
{
    public interface ITransactionEmailService
    {
        Task<bool> SendTransactionEmailAsync(
            SendEmailRequest request,
            List<(string FileName, byte[] Bytes, string MimeType)>? extraAttachments = null);
    }
}
