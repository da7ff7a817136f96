using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.CounterModels;
using FiscalApp.Models.EInvoicingModels;
using FiscalApp.Models.MasterModels;
using FiscalApp.Models.MobileModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.PosModels;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
    /// <summary>
    /// Spans the company master database and the tenant databases it points to. Tenant-side calls
    /// take a companyId, and the login and device paths also take a secretCode.
    /// </summary>
    public interface ICompanyRepository
    {
        // -------- CompanyMain CRUD --------
        Task<Company?> GetByIdAsync(int id);
        /// <summary>
        /// GetRegionsAsync treats null as every region, while an empty list is what a region-less
        /// admin holds. Keep the two apart when passing regionIds.
        /// </summary>
        Task<IEnumerable<Company>> GetAllAsync(List<int>? regionIds = null);
        /// <summary>
        /// Returns only success. CreateCompanyAsync is the wizard path that returns the new company
        /// id.
        /// </summary>
        Task<bool> AddAsync(Company company);
        /// <summary>
        /// Subscription plan and add-ons are written through their own methods, not through this
        /// update.
        /// </summary>
        Task<bool> UpdateAsync(Company company);
        /// <summary>
        /// This is separate from ResetTenantDatabaseAsync, which resets a tenant database according
        /// to the delete options.
        /// </summary>
        Task<bool> DeleteAsync(int id);

        // -------- Tenant auto-login decryption --------
        Task<string?> GetTenantConnectionStringAsync(int id, string secret_code);

        /// <summary>Returns the conn string AND UI flags (ShowBudget/ShowCounter) for the tenant behind (CompanyId, secretCode).</summary>
        Task<TenantAccess?> GetTenantAccessAsync(int id, string secretCode);

        // -------- SubscriptionPlan --------
        Task<string?> GetSecretCodeByCompanyIdAsync(int CompanyId);
        /// <summary>
        /// Adds a new subscription plan definition (uspAdd_SubscriptionPlan).
        /// </summary>
        Task<bool> AddSubscriptionPlanAsync(SubscriptionPlan plan);
        /// <summary>
        /// Updates an existing subscription plan definition (uspUpdate_SubscriptionPlan).
        /// </summary>
        Task<bool> UpdateSubscriptionPlanAsync(SubscriptionPlan plan);
        /// <summary>
        /// Gets all available subscription plans (uspGetAll_SubscriptionPlans).
        /// </summary>
        Task<IEnumerable<SubscriptionPlan>> GetAllPlansAsync();
        /// <summary>
        /// Assigns or updates a subscription plan for a specific company (uspAssignSubscriptionPlanToCompany).
        /// </summary>
        Task<bool> AssignSubscriptionPlanToCompanyAsync(int CompanyId, CompanySubscription subscription);
        /// Removes the current subscription plan from a specific company (uspRemoveCurrentSubscriptionPlanFromCompany).
        Task<bool> RemoveCurrentSubscriptionPlanFromCompanyAsync(int CompanyId);

        /// <summary>Extra users/branches/counters granted on top of the plan (uspGetSubscriptionAddOns).</summary>
        Task<SubscriptionAddOns?> GetSubscriptionAddOnsAsync(int companyId);
        /// <summary>Extra users/branches/counters top-up for the current subscription (uspUpdateSubscriptionAddOns).</summary>
        Task<bool> UpdateSubscriptionAddOnsAsync(int companyId, SubscriptionAddOnsRequest request);

        // -------- Tenant User Login --------
        /// <summary>
        /// Authenticate a tenant user against fn_AuthenticateTenantUser.
        /// Builds the connection string and routes the login to the matching tenant DB
        /// (uspCompanyGetTenantConnByEmailPass), then verifies credentials (uspAuthenticateTenantUser)
        /// and starts a login session (uspBeginTenantLogin).
        /// </summary>
        /// <param name="email">Tenant user email (matched case-insensitively, unique index).</param>
        /// <param name="password">Plain text password — matched against the stored SHA2-256 hash (uspHashUserPassword).</param>
        /// <param name="ipAddress">Client IP, recorded into TenantLoginLog.</param>
        /// <param name="userAgent">Browser UA, recorded into TenantLoginLog.</param>
        /// <returns>Tenant-db connection string + identity fields, or null if no active user matches.</returns>
        Task<TenantLoginData?> AuthenticateTenantUserAsync(string email, string password, string? ipAddress = null, string? userAgent = null);

        /// <summary>Ends a tenant login session — uspEndTenantLogin.</summary>
        Task EndTenantLoginAsync(int companyId, string secretCode, int tenantUserId, long loginSessionId);

        /// <summary>
        /// Verifies the plain-text master password (CompanyMain.MasterPassword) for a company.
        /// Backed by uspVerifyCompanyMasterPassword, which compares SHA-256(plain) on the server
        /// against the stored AccUserPwd HASH (in DbFiscalApp.dbo.pr_Company).
        /// Returns false if the company does not exist, is inactive, or has no master password set.
        /// </summary>
        Task<bool> VerifyMasterPasswordAsync(int companyId, string plainTextPasswordAttempt);

        /// <summary>One-trip upsert: NEW / UPDATE / DUPLICATE (email owned by another user).</summary>
        Task<bool> AddOrUpdateCompanyUserFromTenantAppUser(CompanyUser companyUser, int actingUserId);

        /// <summary>True when the email is owned by a different company user; <paramref name="ExeceptId"/> is that user's id (0 = create-only).</summary>
        Task<bool> IsEmailExist(string email, int ExeceptId = 0);

        /// <summary>
        /// Runs dbo.uspOptimizeDbFiscalApp on DbFiscalApp to rebuild fragmented master/config table
        /// indexes. Safe to invoke frequently (sub-second once caught up); see the SP header for
        /// what it does NOT touch (active tenant DBs / transaction data).
        /// </summary>
        Task<bool> OptimizeDb();

        /// <summary>
        /// Runs dbo.uspOptimizeFiscalDb on a specific tenant's FiscalDb database. Resolves the
        /// tenant's connection via fn_DecryptConnection (base catalog), then executes the SP on
        /// that tenant's own FiscalDb.
        /// </summary>
        Task<bool> OptimizeFiscalDb(int companyId);

        /// <summary>
        /// Runs a caller-supplied statement. Put values in param rather than splicing them into
        /// query, so they travel as parameters.
        /// </summary>
        Task<int> ExecuteAsync(string query, object param = null);
        /// <summary>
        /// Same query/param convention; returns a single result mapped to T.
        /// </summary>
        Task<T> GetDataSingleAsync<T>(string query, object param = null);

        /// <summary>
        /// Changes the current company's master user password.
        /// Returns true when the current password matched and the new password was saved.
        /// </summary>
        Task<bool> ChangePasswordAsync(string email, string currentPassword, string newPassword);

        /// <summary>
        /// Origami internal login — validates CompanyAdminMaster.AdminPassword.
        /// Returns the admin on success, null on empty creds / no row / deactivated.
        /// Callers use one generic error so usernames cannot be enumerated.
        /// </summary>
        Task<AdminUser?> AuthenticateAdminAsync(string email, string password);

        /// <summary>
        /// Re-validates an already-signed-in admin from the cookie's AdminUserId claim —
        /// active admin still passing the region gate. Null = session must be dropped.
        /// </summary>
        Task<AdminUser?> GetActiveAdminByIdAsync(int id);

        // -------- Background jobs (shared rows writable only here) --------

        /// <summary>Every registered tenant connection (id, unprotected conn string) — for the nightly optimize loop.</summary>
        Task<List<(int CompanyId, string ConnString)>> GetActiveCompanyConnectionsAsync();

        /// <summary>Job settings, seeded with defaults if the DB predates the migration.</summary>
        Task<BackgroundJobSettings> GetBackgroundJobSettingsAsync();

        /// <summary>Persists job settings and audit-stamps them — one write path for every caller.</summary>
        Task SaveBackgroundJobSettingsAsync(BackgroundJobSettings settings, int adminUserId);

        /// <summary>True while the seeded super user still has no password — the only row allowed through /staff/bootstrap.</summary>
        Task<bool> SuperUserNeedsPasswordAsync();

        /// <summary>
        /// Sets the seeded super user's first password, once. Null when the bootstrap is
        /// already closed — the seed stays a one-shot even if a process restart retries it.
        /// </summary>
        Task<AdminUser?> SetSuperUserFirstPasswordAsync(string name, string password);

        /// <summary>Admin users for the /staff admin-maintenance screen.</summary>
        Task<List<AdminUser>> GetAdminUsersAsync();

        /// <summary>
        /// Create (Id ≤ 0) / update an admin, passwords hashed.
        /// </summary>
        Task<int> SaveAdminUserAsync(AdminUser admin);

        /// <summary>
        /// Regions for the picker. Null/empty <paramref name="onlyIds"/> = every region —
        /// the Super User's unrestricted view (null alone is "all", not the empty list a
        /// region-less admin gets).
        /// </summary>
        Task<List<AdminRegion>> GetRegionsAsync(List<int>? onlyIds = null);

        /// <summary>Create / update a region.</summary>
        Task<int> SaveRegionAsync(AdminRegion region);

        /// <summary>
        /// A company's RegionId, no other access — the Subscription screen reads it for
        /// the menu pill, which shows on admins whose region filter excludes the company.
        /// Null when the company doesn't exist.
        /// </summary>
        Task<int?> GetCompanyRegionIdAsync(int companyId);

        /// <summary>Totals in <paramref name="regionIds"/>.</summary>
        Task<AdminDashboard> GetDashboardAsync(List<int> regionIds);
        /// <summary>Users of one tenant for the /staff drill-down; Result=1, else IsTenantNotFound / IsConnectionDataMissing / IsTenantConnError.</summary>
        Task<CompanyUserListResult> GetCompanyUsersAsync(int companyId);
        /// <summary>/staff drill-down: sets a tenant user's password; null when the tenant OR the user row isn't found.</summary>
        Task<string?> ResetCompanyUserPasswordAsync(int companyId, int companyUserId, string newPassword);

        // -------- POS device access --------
        // cxs_POS registers this device for (CompanyId, SecretCode) with no db conn
        // string or tenant settings on the device — nothing tenant-specific is cached.

        /// <summary>
        /// uspMobileGetDeviceInfo — tenant app name, active users + pairings for this
        /// device; <see cref="PosDeviceInfo"/>.Error carries an
        /// AppConstants.ConstErrCompany* failure code.
        /// </summary>
        Task<PosDeviceInfo?> GetPosDeviceInfoAsync(int companyId, string secretCode, string deviceToken);

        /// <summary>
        /// Resolves the tenant user for a PIN. Null on no actor-type pairing, PIN miss
        /// or tenant failure — the caller stays a generic "Wrong PIN". Every failure
        /// counts toward the per-device lockout inside the tenant Repo.
        /// </summary>
        Task<TenantLoginData?> AuthenticatePosUserAsync(int companyId, string secretCode, string deviceToken, PosPinLoginRequest request);

        // -------- Counter device access --------

        /// <summary>
        /// uspMobileGetDeviceInfo for cxs_Counter — mirrors GetPosDeviceInfoAsync: tenant
        /// app name, active users + pairings; <see cref="CounterDeviceInfo"/>.Error
        /// carries an AppConstants.ConstErrCompany* failure code. Multi-user device —
        /// the page then signs in through AuthenticateCounterUserAsync.
        /// </summary>
        Task<CounterDeviceInfo?> GetCounterDeviceInfoAsync(int companyId, string secretCode, string deviceToken);

        /// <summary>
        /// Resolves the tenant user for a PIN on a counter device. Null on no
        /// actor-type pairing, PIN miss or tenant failure — the caller stays a generic
        /// "Wrong PIN". Every failure counts toward the per-device lockout inside the
        /// tenant Repo, tagged LoginVia = LOGIN_VIA_COUNTER.
        /// </summary>
        Task<TenantLoginData?> AuthenticateCounterUserAsync(int companyId, string secretCode, string deviceToken, PosPinLoginRequest request);

        /// <summary>
        /// Re-checks a tenant user's real password against the tenant DB
        /// (uspCheckTenantUserPassword) — the gate the POS/Counter "Forget PIN"
        /// prompt passes through. false on a wrong password OR any tenant/connection
        /// failure: the prompt stays up and unpairing stays locked.
        /// </summary>
        Task<bool> VerifyTenantUserPasswordAsync(int companyId, int tenantAppUserId, string password);

        // -------- Mobile device access (pm01) --------

        /// <summary>
        /// Pair the device's CCPV code + secret company code and verify the tenant user's
        /// login password (ADD_TENANT_APP_USER). Token null on no such code, a
        /// wrong/deactivated user password, or an active pairing — generic "Wrong details".
        /// </summary>
        Task<MobileSignInResult?> PairMobileDeviceAsync(MobilePairRequest request);

        /// <summary>
        /// uspMobileGetDeviceInfo IS_MOBILE = 1, pinned to the paired user's actor type
        /// (AT_TENANT_APP_USER keeps staff pairings off PIN pads, AT_COUNTER_POS_TAB the
        /// reverse, and AT_STAFF_ATTENDANCE keeps PM01 rows off PM03). Mobile rows have
        /// no TenantCompanyCCPV, so the device reads it off <paramref name="deviceToken"/>.
        /// </summary>
        Task<MobileSignInResult?> AuthenticateMobilePinAsync(int companyId, string secretCode, string deviceToken, MobilePinLoginRequest request);

        /// <summary>uspMobileForgetDevice — unpair the calling user only.</summary>
        Task ForgetMobileDeviceAsync(int companyId, string secretCode, string deviceToken);

        // -------- Company creation & setup wizard (Origami) --------

        /// <summary>
        /// Creates a company from the wizard form and returns its id.
        /// </summary>
        Task<int> CreateCompanyAsync(Company company);

        /// <summary>
        /// Wizard Database Create — tests the connection and returns the test result.
        /// </summary>
        Task<DatabaseCheckResult> TestDatabaseAsync(int companyId, DatabaseConnectionInfo info);

        /// <summary>
        /// Setup step 2 — adds the company's own tenant user. Returns the user name, or
        /// null when one already exists.
        /// </summary>
        Task<string?> SetupDatabaseAsync(int companyId, DatabaseConnectionInfo info);

        /// <summary>Lookup counts for the wizard's Region/Branch pickers.</summary>
        Task<CompanySetupData> GetCompanySetupDataAsync(int companyId);

        /// <summary>Adds a setup region.</summary>
        Task<SetupListItem> AddSetupRegionAsync(int companyId, SetupRegionRequest request);

        /// <summary>Adds a setup city.</summary>
        Task<SetupListItem> AddSetupCityAsync(int companyId, SetupCityRequest request);

        /// <summary>
        /// Runs the tenant setup steps.
        /// Returns the per-step failure log (empty = full success).
        /// </summary>
        Task<List<string>> FinishSetupAsync(int companyId, TenantSetupOptions options, int adminUserId);

        /// <summary>Connection string of the company's Starting Data custom menu (DbSettings row kind "database_startingdata"), or null.</summary>
        Task<string?> GetStartingDataConnectionAsync(int companyId);

        /// <summary>Resets a tenant DB per the delete options — empty = success, else message.</summary>
        Task<string> ResetTenantDatabaseAsync(int companyId, TenantDatabaseResetRequest request);

        // -------- Attendance — device-serial → tenant routing (pr_CompanyAttendanceDevice) --------

        /// <summary>
        /// Registers (or refreshes) the ZKTeco serial → tenant route for a company. Upsert by
        /// <paramref name="serialNo"/> — re-saving the same serial reassigns it. Returns true
        /// on success (SerialNo present and CompanyId is a real company), false otherwise —
        /// no exception for validation failures.
        /// </summary>
        Task<bool> SetAttendanceDeviceRouteAsync(int companyId, string serialNo);

        /// <summary>
        /// Un-claims a device. No-op when the serial isn't registered (never throws for
        /// not-found), matching SetAttendanceDeviceRouteAsync's bool-not-exception style.
        /// </summary>
        Task RemoveAttendanceDeviceRouteAsync(int companyId, string serialNo);

        /// <summary>
        /// The central inbox lookup: the CompanyId for a registered ZKTeco serial, paired
        /// with the company's tenant access. Null when the serial isn't registered at all.
        /// </summary>
        Task<(int CompanyId, TenantAccess TenantAccess)?> GetAttendanceDeviceTenantAsync(string serialNo);

        // -------- e-invoicing ASP partners & pairings (CompanyDbFiscalMaster) --------

        Task<List<EInvoicePartnerAsp>> GetPartnerAspsAsync();

        /// <summary>Create (Id = 0) or update an ASP partner.</summary>
        Task<int> SavePartnerAspAsync(EInvoicePartnerAsp asp, string? clientSecretEncrypted);

        /// <summary>Partner with encrypted secret, or null.</summary>
        Task<(EInvoicePartnerAsp? Asp, string? EncryptedSecret)> GetPartnerAspWithSecretAsync(int id);

        /// <summary>
        /// Company pairing. Null = not paired.
        /// </summary>
        Task<CompanyEInvoiceLink?> GetCompanyEInvoiceLinkAsync(int companyId);

        /// <summary>
        /// Persists the company pairing.
        /// </summary>
        Task SaveCompanyEInvoiceLinkAsync(int companyId, int partnerAspId, string trn, string aspUserEmail,
            string? aspVatId, string? clientId, string? clientSecretEncrypted,
            EInvoiceLinkStatus status, string? message, int? adminUserId);

        /// <summary>Sets the pairing status and message.</summary>
        Task SetCompanyEInvoiceLinkStatusAsync(int companyId, EInvoiceLinkStatus status, string? message);

        /// <summary>Removes the company pairing.</summary>
        Task DeleteCompanyEInvoiceLinkAsync(int companyId);

        /// <summary>Authoritative UAE route for one company — server-side ASP creds, MSP key, tenant APIUrl.</summary>
        Task<(FenrezoAspRoute? Route, string? EncryptedClientSecret)> GetFenrezoAspRouteAsync(int companyId);

        /// <summary>
        /// refType and refTrId identify the tenant document, as elsewhere. documentNo and every
        /// ASP-side field are nullable, so a row can be written when the ASP reply lacks them.
        /// </summary>
        Task RecordEInvoiceSubmissionAsync(int companyId, int partnerAspId, string refType, int refTrId,
            string? documentNo, string? aspUuid, string? aspStatus, string? rawResponse);

        /// <summary>
        /// take caps how many submission rows come back for the company.
        /// </summary>
        Task<List<EInvoiceSubmissionRow>> GetEInvoiceSubmissionsAsync(int companyId, int take);

        /// <summary>Admin usage report — one row per company.</summary>
        Task<List<EInvoiceUsageRow>> GetEInvoiceUsageAsync(DateTime from, DateTime to, List<int> regionIds);

        // -------- Chart / Print / Email templates --------

        Task<List<LibChartTemplate>> GetChartTemplatesAsync(bool activeOnly);
        /// <summary>
        /// May return null for an unknown id.
        /// </summary>
        Task<LibChartTemplate?> GetChartTemplateAsync(int id);
        /// <summary>
        /// Returns nothing, while the print and email template saves return an int. adminUserId is
        /// the acting admin.
        /// </summary>
        Task SaveChartTemplateAsync(LibChartTemplate template, int adminUserId);
        /// <summary>
        /// Removes by id alone; there is no acting-admin argument, unlike the saves.
        /// </summary>
        Task DeleteChartTemplateAsync(int id);

        /// <summary>
        /// Builds a chart template from a tenant company's chart and saves it.
        /// </summary>
        Task<int> SaveChartFromCompanyAsync(ChartFromCompanyRequest request, int adminUserId);

        /// <summary>
        /// With activeOnly false, inactive templates are listed too.
        /// </summary>
        Task<List<LibPrintTemplate>> GetPrintTemplatesAsync(bool activeOnly);
        Task<LibPrintTemplate?> GetPrintTemplateAsync(int id);
        /// <summary>
        /// Returns an int, unlike SaveChartTemplateAsync.
        /// </summary>
        Task<int> SavePrintTemplateAsync(LibPrintTemplate template, int adminUserId);
        Task DeletePrintTemplateAsync(int id);

        /// <summary>
        /// With activeOnly false, inactive templates are listed too.
        /// </summary>
        Task<List<LibEmailTemplate>> GetEmailTemplatesAsync(bool activeOnly);
        Task<LibEmailTemplate?> GetEmailTemplateAsync(int id);
        /// <summary>
        /// Returns an int, like SavePrintTemplateAsync.
        /// </summary>
        Task<int> SaveEmailTemplateAsync(LibEmailTemplate template, int adminUserId);
        Task DeleteEmailTemplateAsync(int id);

        /// <summary>Company-specific templates visible to one tenant.</summary>
        Task<List<CompanyTemplateItem>> GetCompanyTemplatesAsync(int companyId, bool isEmail);

        /// <summary>Creates/updates a company-specific template.</summary>
        Task<int> SaveTemplateFromCompanyAsync(TemplateFromCompanyRequest request, int adminUserId);

        /// <summary>Preview without saving.</summary>
        Task<TemplatePreviewResult> PreviewTemplateAsync(TemplatePreviewRequest request);

        /// <summary>VoucherType menu of a tenant.</summary>
        Task<List<TenantVoucherTypeItem>> GetTenantVoucherTypesAsync(int companyId);

        /// <summary>The tenant's company-specific print/email templates.</summary>
        Task<List<TenantTemplate>> GetTenantTemplatesAsync(int companyId, bool isEmail);

        /// <summary>One tenant template.</summary>
        Task<TenantTemplate?> GetTenantTemplateAsync(int companyId, int id, bool isEmail);

        /// <summary>
        /// companyId picks the tenant, and isEmail picks between the email and print lists. Both
        /// must match the values the template was read with.
        /// </summary>
        Task<int> SaveTenantTemplateAsync(int companyId, TenantTemplate template, bool isEmail);
        /// <summary>
        /// An id alone does not name a template, because print and email are separate lists. The
        /// key is (companyId, id, isEmail).
        /// </summary>
        Task SetTenantTemplateDefaultAsync(int companyId, int id, bool isEmail);
        /// <summary>
        /// Uses the same (companyId, id, isEmail) key as the read and set-default calls.
        /// </summary>
        Task DeleteTenantTemplateAsync(int companyId, int id, bool isEmail);

        /// <summary>Other companies' templates for the copy dialog.</summary>
        Task<List<TemplateCopySource>> GetTemplateCopySourcesAsync(int targetCompanyId, int? sourceCompanyId, bool isEmail);

        /// <summary>
        /// Copies templates into the target company's own list.
        /// Returns the failures per row.
        /// </summary>
        Task<List<string>> CopyTemplatesAsync(int targetCompanyId, TemplateCopyRequest request);
    }
}
