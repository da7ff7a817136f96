/*
 * Submits a transaction document under one e-invoicing regime, using the tenant's configuration,
 * and returns the result.
 */
using FiscalApp.Models;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.TransModels;

namespace FiscalApp.Lib.Services;

public interface IEInvoiceProvider
{
    EInvoiceRegime Regime { get; }

    Task<EInvoiceResult> SubmitInvoiceAsync(ITransactionMasterBase document, TenantEInvoiceConfig config);
}
