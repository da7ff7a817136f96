namespace FiscalApp.Lib.Repositories.ReportRepo;

/// <summary>
/// One side — customers or vendors — of the open-items engine, described as
/// data instead of strings.
/// </summary>
public record PartySide(
    string PartyColumn,
    string DocTable,
    string DocLabel,
    int[] DocStatuses,
    string PaymentMasterTable,
    string PaymentDetailTable,
    string PaymentDetailDocColumn,
    int PaymentConfirmedStatus,
    string OpeningTable,
    int OpeningActiveStatus,
    string CreditTable,
    string CreditNoteTable,
    string CreditNoteLabel,
    int CreditNoteSource,
    int OverPaymentSource,
    string RefundTable,
    int RefundConfirmedStatus,
    string ControlAccountColumn,
    bool ControlAccountIsDebit,
    string PdcTable,
    string PdcClearedAccountColumn,
    string OpenDocFilter = "");
