namespace FiscalApp.Lib.Services.UaeAsp;

/// <summary>Connection details for a tenant's approved e-invoicing sub-provider account.</summary>
public class AspCredentials
{
    public string BaseUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";

    /// <summary>Submit path override for the document-submission endpoint.</summary>
    public string? SubmitPath { get; set; }

    /// <summary>The company's TRN, for services that want it with each call.</summary>
    public string? Trn { get; set; }
}

/// <summary>Result of one submit (or retry) call.</summary>
public class AspSubmitResult
{
    public AspOutcome Outcome { get; set; }
    public string? DocumentId { get; set; }
    public string? AspStatus { get; set; }
    public List<string> Messages { get; set; } = new();
    public string? RawResponse { get; set; }
}

/// <summary>On-demand status + artifacts for a sent document.</summary>
public class AspStatusResult
{
    public AspOutcome Outcome { get; set; }
    public string? AspStatus { get; set; }
    public string? RawResponse { get; set; }
    /// <summary>URL where the printable PDF can be fetched, when available.</summary>
    public string? PdfUrl { get; set; }
    public string? ComplianceUrl { get; set; }
    public List<string> Messages { get; set; } = new();
}

public class AspOnboardRequest
{
    public string Trn { get; set; } = "";
    public string LegalName { get; set; } = "";
    public string? TradeName { get; set; }
    public string? Street { get; set; }
    public string? City { get; set; }
    public string? Emirate { get; set; }
    public string? PostalCode { get; set; }
    public string UserName { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public string? PlanRef { get; set; }
}

public class AspOnboardResult
{
    /// <summary>The AP provider-assigned identifier for the tenant.</summary>
    public string? AspVatId { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    /// <summary>Human-readable progress log.</summary>
    public List<string> Steps { get; set; } = new();
}
