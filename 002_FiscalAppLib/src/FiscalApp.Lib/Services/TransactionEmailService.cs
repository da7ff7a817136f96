/*
 * Sends an email for one stored transaction. It checks the transaction type against a fixed map
 * and runs an e-invoice gate for invoices and credit notes. It then loads the active sender
 * account, the transaction record and an email template, renders the subject and body, optionally
 * renders a voucher template into a PDF attachment, and passes everything to the email sender.
 * Each attempt that passes the type check writes one email log entry, marked with status 1 after a
 * send or status 2 in the catch block before the exception is rethrown. Tenant context and
 * per-type repositories are resolved from the service provider at call time rather than injected.
 */
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.MySqlLib;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.TransactionRep;
using FiscalApp.Models;
using FiscalApp.Models.EmailModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.TransModels.SalesModels;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using System.Net;

namespace FiscalApp.Lib.Services
{
    public class TransactionEmailService : ITransactionEmailService
    {
        private readonly ITenantCompanyRepository _tenantCompanyRepo;
        private readonly ITenantEmailAccountRepository _accountRepo;
        private readonly IEmailTemplateRepository _templateRepo;
        private readonly IEmailLogRepository _logRepo;
        private readonly IActivityLogRepository _activityLogRepo;
        private readonly IVoucherTemplateRepository _voucherTemplateRepo;
        private readonly IPdfGeneratorService _pdfGenerator;
        private readonly IEmailSenderService _emailSender;
        /// <summary>
        /// Used to resolve the tenant context, the user repository and the repository matching each
        /// transaction type only when a request needs them.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public TransactionEmailService(
            ITenantCompanyRepository tenantCompanyRepo,
            ITenantEmailAccountRepository accountRepo,
            IEmailTemplateRepository templateRepo,
            IEmailLogRepository logRepo,
            IActivityLogRepository activityLogRepo,
            IVoucherTemplateRepository voucherTemplateRepo,
            IPdfGeneratorService pdfGenerator,
            IEmailSenderService emailSender,
            IServiceProvider serviceProvider)
        {
            _tenantCompanyRepo = tenantCompanyRepo;
            _accountRepo = accountRepo;
            _templateRepo = templateRepo;
            _logRepo = logRepo;
            _activityLogRepo = activityLogRepo;
            _voucherTemplateRepo = voucherTemplateRepo;
            _pdfGenerator = pdfGenerator;
            _emailSender = emailSender;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The supported RefType names mapped to the voucher type ids used to look up default email
        /// and voucher templates. Any RefType not listed here is rejected before any other work.
        /// </summary>
        private static readonly Dictionary<string, int> _vchTypeMap = new()
        {
            ["Estimate"] = 11,
            ["PurchaseOrder"] = 3,
            ["SalesOrder"] = 35,
            ["Invoice"] = 12,
            ["CreditNote"] = 29,
            ["CustomerPayment"] = 14,
            ["CustomerCreditRefund"] = 42,
            ["VendorPayment"] = 7,
            ["VendorCreditRefund"] = 41,
        };

        /// <summary>
        /// Returns true after a successful send and otherwise throws. The shown code never returns
        /// false. Extra attachments are appended after the generated PDF, if any.
        /// </summary>
        public async Task<bool> SendTransactionEmailAsync(SendEmailRequest request,
            List<(string FileName, byte[] Bytes, string MimeType)>? extraAttachments = null)
        {
            // This check runs before the log entry exists, so an unsupported type throws without
            // writing an email log row.
            if (!_vchTypeMap.ContainsKey(request.RefType))
                throw new InvalidOperationException($"Email sending is not supported for '{request.RefType}'.");

            // Filled in step by step as the send progresses, so the failure path logs whatever
            // Subject and template ids were set before the error.
            var logEntry = new EmailLogEntry
            {
                RefType = request.RefType,
                RefTrId = request.RefTrId,
                ToEmail = request.ToEmail,
                CcEmail = request.CcEmail,
                BccEmail = request.BccEmail,
                SentByUserId = request.UserId,
            };

            try
            {
                // Only invoices and credit notes pass through the gate. A non-null reason blocks
                // the email and becomes the exception message, which the catch block then logs as
                // a failure.
                if (request.RefType == "Invoice" || request.RefType == "CreditNote")
                {
                    var tenantCtx = _serviceProvider.GetRequiredService<ITenantContext>();
                    // A separate connection built from the tenant connection string. The await
                    // using disposes it when this if-block ends.
                    await using var gateCn = new MySqlConnection(DbConnectionSecurity.Secure(tenantCtx.ConnectionString));
                    var gateReason = await ZatcaPhase2Guard.PrintBlockReasonAsync(gateCn, request.RefType, request.RefTrId);
                    if (gateReason != null)
                        throw new InvalidOperationException(gateReason);
                }
                // GetDecryptedAccountAsync throws if the repository is not the concrete type, and
                // the null or inactive case throws here.
                var account = await GetDecryptedAccountAsync();
                if (account is null || !account.IsActive)
                    throw new InvalidOperationException("No active email account is configured. Set one up in Settings first.");

                var vchTypeId = _vchTypeMap[request.RefType];
                // Throws if the transaction id does not exist for this type, which is then logged
                // as a failure.
                var mergeModel = await FetchTransactionModelAsync(request.RefType, request.RefTrId);

                EmailTemplate? emailTemplate;
                // An explicit template id takes priority. Otherwise the first template for the
                // voucher type flagged IsDefault is used. A missing id lookup or no default both
                // end in the exception below.
                if (request.EmailTemplateId.HasValue)
                    emailTemplate = await _templateRepo.GetByIdAsync(request.EmailTemplateId.Value);
                else
                    emailTemplate = (await _templateRepo.GetByVchTypeIdAsync(vchTypeId)).FirstOrDefault(t => t.IsDefault);

                if (emailTemplate is null)
                    throw new InvalidOperationException("No email template is configured for this transaction type.");

                string? renderedSubject;
                // The user's message is HTML-encoded so its text cannot inject markup into the
                // body. The pre-wrap style keeps its line breaks visible.
                var messageHtml = !string.IsNullOrWhiteSpace(request.AdditionalMessage)
                    ? $"<p style=\"font-size:14px; line-height:1.6; white-space:pre-wrap;\">{System.Net.WebUtility.HtmlEncode(request.AdditionalMessage)}</p>"
                    : "";

                var company = await _tenantCompanyRepo.Get();
                // The token is replaced case-insensitively before rendering, so the renderer
                // receives the already-inserted paragraph. An empty message removes the token
                // entirely.
                string bodyToRender = emailTemplate.BodyHtml.Replace(
                    "{{AdditionalMessage}}",
                    messageHtml,
                    StringComparison.OrdinalIgnoreCase);

                var renderedBody = TemplateRenderer.Render(
                    bodyToRender,
                    mergeModel,
                    company,
                    isAttachment: false);

                renderedSubject = TemplateRenderer.Render(emailTemplate.Subject, mergeModel, company, isAttachment: false);

                Console.WriteLine($"[DEBUG] Contains token after render: {renderedBody.Contains("{{AdditionalMessage}}")}");

                logEntry.Subject = renderedSubject;
                logEntry.EmailTemplateId = emailTemplate.Id;

                VoucherTemplate? voucherTemplate;
                if (request.AttachmentTemplateId.HasValue)
                    voucherTemplate = await _voucherTemplateRepo.GetByIdAsync(request.AttachmentTemplateId.Value);
                else
                    voucherTemplate = await _voucherTemplateRepo.GetDefaultAsync(vchTypeId);

                // Filled with the optional PDF first and then with any caller-supplied
                // attachments.
                var attachments = new List<(string fileName, byte[] data, string contentType)>();
                if (voucherTemplate is not null)
                {
                    var attachmentHtml = voucherTemplate.HtmlContent;

                    // For invoices and credit notes the QR placeholder is replaced with image data
                    // before TemplateRenderer runs. A missing EInvoice passes null to the QR
                    // helper.
                    if (mergeModel is InvoiceMaster im)
                    {
                        var qrBase64 = QrCodeHelper.GenerateQrImageBase64(im.EInvoice?.QrCode);
                        attachmentHtml = attachmentHtml.Replace(
                            "{{EInvoiceQrImageBase64}}",
                            qrBase64);
                    }

                    if (mergeModel is CreditNoteMaster cn)
                    {
                        var qrBase64 = QrCodeHelper.GenerateQrImageBase64(cn.EInvoice?.QrCode);
                        attachmentHtml = attachmentHtml.Replace(
                            "{{EInvoiceQrImageBase64}}",
                            qrBase64);
                    }

                    attachmentHtml = TemplateRenderer.Render(
                        attachmentHtml,
                        mergeModel,
                        company,
                        isAttachment: true);

                    var pdfBytes = await _pdfGenerator.GeneratePdfFromHtmlAsync(attachmentHtml);

                    // The document number becomes the file name, for example a FullVchNo of
                    // INV-0005 gives INV-0005.pdf.
                    var pdfName = GetFullVchNo(mergeModel);

                    attachments.Add((pdfName + ".pdf", pdfBytes, "application/pdf"));

                    logEntry.AttachmentTemplateId = voucherTemplate.Id;
                }

                if (extraAttachments is not null)
                    attachments.AddRange(extraAttachments);

                string? effectiveCc = request.CcEmail;
                if (request.SendCopyToSelf)
                {
                    var selfEmail = await GetUserEmailAsync(request.UserId);
                    if (!string.IsNullOrWhiteSpace(selfEmail))
                        effectiveCc = string.IsNullOrWhiteSpace(effectiveCc) ? selfEmail : effectiveCc + "," + selfEmail;
                }

                // The log records the effective CC, including the self-copy, rather than the
                // requested one.
                logEntry.CcEmail = effectiveCc;
                await _emailSender.SendAsync(account, request.ToEmail, effectiveCc, request.BccEmail, request.ReplyTo, renderedSubject, renderedBody, attachments);

                logEntry.Status = 1;
                await _logRepo.LogAsync(logEntry);

                // The activity text quotes the requested CC from the request, so a self-copy
                // address does not appear in it.
                await _activityLogRepo.LogAsync(
                    request.RefType, request.RefTrId,
                    "EmailSent",
                    $"Emailed to {request.ToEmail}" + (!string.IsNullOrWhiteSpace(request.CcEmail) ? $" (cc: {request.CcEmail})" : ""),
                    request.UserId);

                // Estimate-specific: flip to Sent when emailed. Runs after the send succeeds,
                // so the email log is already written before the flip.
                if (request.RefType == "Estimate")
                    await _serviceProvider.GetRequiredService<IEstimateRepository>()
                        .SetStatusAsync(request.RefTrId, EstimateStatus.Sent, request.UserId);

                return true;
            }
            catch (Exception ex)
            {
                // Status 2 marks the failure. Subject defaults to empty because the error may
                // occur before rendering set it. The original exception is rethrown after logging.
                logEntry.Status = 2;
                logEntry.ErrorMessage = ex.Message;
                logEntry.Subject ??= "";
                await _logRepo.LogAsync(logEntry);
                throw;
            }
        }

        private async Task<TenantEmailAccount?> GetDecryptedAccountAsync()
        {
            // The decryption method exists only on the concrete repository, so any other
            // implementation of the interface is rejected with an exception.
            if (_accountRepo is TenantEmailAccountRepository 
                    repo)
                return await repo.GetWithDecryptedPasswordAsync();

            throw new InvalidOperationException(
                "Email account repository misconfigured.");
        }

        private async Task<string?> GetUserEmailAsync(int userId)
        {
            // Resolved per call from the service provider. An unknown user id yields null, which
            // the caller treats as having no self-copy address.
            var repo = _serviceProvider
                .GetRequiredService<FiscalApp.Lib.Repositories.CommonRep.IMasterRepository<FiscalApp.Models.UserModels.AppUser>>();
            var user = await repo.GetByIdAsync(userId);
            return user?.Email;
        }

        private async Task<object> FetchTransactionModelAsync(string refType, int refTrId)
        {
            // Each supported type loads from its own repository and throws a type-specific
            // not-found error when the lookup returns null. The default arm only matters if the
            // map and this switch fall out of step.
            return refType switch
            {
                "Estimate" => await _serviceProvider.GetRequiredService<IEstimateRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Estimate not found."),
                "PurchaseOrder" => await _serviceProvider.GetRequiredService<IPurchaseOrderRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Purchase Order not found."),
                "SalesOrder" => await _serviceProvider.GetRequiredService<ISaleOrderRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Sales Order not found."),
                "Invoice" => await _serviceProvider.GetRequiredService<IInvoiceRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Invoice not found."),
                "CreditNote" => await _serviceProvider.GetRequiredService<ICreditNoteRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Credit Note not found."),
                "CustomerPayment" => await _serviceProvider.GetRequiredService<ICustomerPaymentRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Customer Payment not found."),
                "CustomerCreditRefund" => await _serviceProvider.GetRequiredService<ICustomerCreditRefundRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Refund not found."),
                "VendorPayment" => await _serviceProvider.GetRequiredService<IVendorPaymentRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Vendor Payment not found."),
                "VendorCreditRefund" => await _serviceProvider.GetRequiredService<IVendorCreditRefundRepository>().GetByIdAsync(refTrId)
                    ?? throw new InvalidOperationException("Refund not found."),
                _ => throw new InvalidOperationException($"Unsupported RefType '{refType}'."),
            };
        }

        /// <summary>
        /// Reads FullVchNo by reflection, since the models share no common type here. A missing or
        /// null property falls back to "Document", giving Document.pdf.
        /// </summary>
        private string GetFullVchNo(object model) =>
            model.GetType().GetProperty("FullVchNo")?.GetValue(model)?.ToString() ?? "Document";
    }
}
