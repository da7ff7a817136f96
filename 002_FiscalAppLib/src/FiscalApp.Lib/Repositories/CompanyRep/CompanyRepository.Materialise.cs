using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CompanyModels;

namespace FiscalApp.Lib.Repositories.CompanyRep
{
	public partial class CompanyRepository : RepoBase, ICompanyRepository
	{
		/// <summary>
		/// Registers an attendance device's serial number against this company. The serial is
		/// the key: a serial registered to another company is refused, and one already
		/// registered to this company is left as it is (returns false).
		/// </summary>
		public async Task<bool> SetAttendanceDeviceRouteAsync(int companyId, string serialNo)
		{
			if (companyId <= 0)
			{
				throw new InvalidOperationException("The company is not known.");
			}

			// Every lookup, insert and delete trims and upper-cases the serial the same way, so
			// changing it in one place breaks matching in the others. A null serial throws here.
			serialNo = serialNo.Trim().ToUpperInvariant();

			int? owner = await ExecuteScalarAsync<int?>(
				"SELECT `CompanyId` FROM `TblAttendanceDeviceRoute` WHERE `SerialNo` = @SerialNo;",
				new { SerialNo = serialNo });

			// A route belongs to one company. A serial owned by another company is refused rather
			// than moved.
			if (owner != null && owner != companyId)
			{
				throw new InvalidOperationException("This clock's serial number is registered to another company.");
			}

			if (owner != null)
			{
				// Registering a serial twice for the same company is not an error; it just reports
				// that nothing new was added.
				return false;
			}

			await ExecuteAsync(
				"INSERT INTO `TblAttendanceDeviceRoute` (`SerialNo`, `CompanyId`) VALUES (@SerialNo, @CompanyId);",
				new { SerialNo = serialNo, CompanyId = companyId });
			return true;
		}

		/// <summary>Removes a serial number's route, only if it belongs to this very company.</summary>
		public async Task RemoveAttendanceDeviceRouteAsync(int companyId, string serialNo)
		{
			// The company filter means a company can only remove its own routes. An unknown serial
			// deletes nothing and raises no error.
			await ExecuteAsync(
				"DELETE FROM `TblAttendanceDeviceRoute` WHERE `SerialNo` = @SerialNo AND `CompanyId` = @CompanyId;",
				new { SerialNo = serialNo.Trim().ToUpperInvariant(), CompanyId = companyId });
		}

		/// <summary>
		/// Where a clock with this serial number should land, or nothing if the serial is unknown
		/// or its company has no tenant database.
		/// </summary>
		public async Task<(int CompanyId, TenantAccess TenantAccess)?> GetAttendanceDeviceTenantAsync(string serialNo)
		{
			(int CompanyId, string SecretCode) company = await GetDataSingleAsync<(int, string)>(
				"""

				SELECT r.`CompanyId`, c.`SecretCode` FROM `TblAttendanceDeviceRoute` r INNER JOIN `TblCompanies` c ON c.`Id` = r.`CompanyId`
				WHERE r.`SerialNo` = @SerialNo;
				""",
				new { SerialNo = serialNo.Trim().ToUpperInvariant() });

			// A zero id or a missing secret code is treated as no route.
			if (company.CompanyId == 0 || string.IsNullOrEmpty(company.SecretCode))
			{
				return null;
			}

			TenantAccess tenant = await GetTenantAccessAsync(company.CompanyId, company.SecretCode);
			// A tenant without a connection string is reported as no tenant, so callers never get
			// a database they can't open.
			return tenant == null || string.IsNullOrEmpty(tenant.ConnectionString) ? null : (company.CompanyId, tenant);
		}

		#region Tenant templates (administrator)

		/// <summary>
		/// Never-edited templates show their creation time as UpdatedAt.
		/// </summary>
		private const string TenantPrintColumns = "t.`Id`, t.`VchTypeId`, v.`Name` AS `VoucherTypeName`, t.`Name`, t.`IsDefault`, t.`PageSize`, t.`Orientation`, COALESCE(t.`UpdatedAt`, t.`CreatedAt`) AS `UpdatedAt`";
		private const string TenantEmailColumns = "t.`Id`, t.`VchTypeId`, v.`Name` AS `VoucherTypeName`, t.`Name`, t.`IsDefault`, t.`Subject`, COALESCE(t.`UpdatedAt`, t.`CreatedAt`) AS `UpdatedAt`";

		/// <summary>Opens a tenant database for the administration user.</summary>
		private async Task<IDbConnection> OpenTenantForAdminAsync(int companyId)
		{
			IDbConnection cn = DapperConnection(await GetTenantConnectionForAdminAsync(companyId));
			// BeginTransaction needs an open connection.
			if (cn.State != ConnectionState.Open) { cn.Open(); }
			return cn;
		}

		/// <summary>The voucher types a tenant has, in its own order, for the template editor.</summary>
		public async Task<List<TenantVoucherTypeItem>> GetTenantVoucherTypesAsync(int companyId)
		{
			using IDbConnection cn = await OpenTenantForAdminAsync(companyId);
			return (await cn.QueryAsync<TenantVoucherTypeItem>(
				"SELECT `Id`, `Code`, `Name` FROM `TblVoucherType` ORDER BY `Id`;")).ToList();
		}

		/// <summary>A tenant's print (or email) templates, for the administration user to pick one to edit.</summary>
		public async Task<List<TenantTemplate>> GetTenantTemplatesAsync(int companyId, bool isEmail)
		{
			using IDbConnection cn = await OpenTenantForAdminAsync(companyId);
			// Only email templates need the IsActive filter, because deleted print templates are
			// removed outright. Each type lists its default first, then the rest by name.
			string sql = isEmail
				? $"SELECT {TenantEmailColumns} FROM `TblEmailTemplate` t LEFT JOIN `TblVoucherType` v ON v.`Id` = t.`VchTypeId` WHERE t.`IsActive` = 1 ORDER BY t.`VchTypeId`, t.`IsDefault` DESC, t.`Name`;"
				: $"SELECT {TenantPrintColumns} FROM `TblVoucherTemplate` t LEFT JOIN `TblVoucherType` v ON v.`Id` = t.`VchTypeId` ORDER BY t.`VchTypeId`, t.`IsDefault` DESC, t.`Name`;";
			return (await cn.QueryAsync<TenantTemplate>(sql)).ToList();
		}

		/// <summary>One tenant's template, with its markup, for the editor.</summary>
		public async Task<TenantTemplate> GetTenantTemplateAsync(int companyId, int id, bool isEmail)
		{
			using IDbConnection cn = await OpenTenantForAdminAsync(companyId);
			return await ReadTenantTemplateAsync(cn, null, id, isEmail);
		}

		private static async Task<TenantTemplate> ReadTenantTemplateAsync(IDbConnection cn, IDbTransaction transaction, int id, bool isEmail)
		{
			// Unlike the list query, this read includes the markup. Inactive email templates are
			// filtered out here, so save, set-default and delete all treat them as not found.
			string sql = isEmail
				? $"SELECT t.`Id`, t.`VchTypeId`, v.`Name` AS `VoucherTypeName`, t.`Name`, t.`IsDefault`, t.`Subject`, COALESCE(t.`UpdatedAt`, t.`CreatedAt`) AS `UpdatedAt`, t.`BodyHtml` AS `Html` FROM `TblEmailTemplate` t LEFT JOIN `TblVoucherType` v ON v.`Id` = t.`VchTypeId` WHERE t.`Id` = @Id AND t.`IsActive` = 1;"
				: $"SELECT t.`Id`, t.`VchTypeId`, v.`Name` AS `VoucherTypeName`, t.`Name`, t.`IsDefault`, t.`PageSize`, t.`Orientation`, COALESCE(t.`UpdatedAt`, t.`CreatedAt`) AS `UpdatedAt`, t.`HtmlContent` AS `Html` FROM `TblVoucherTemplate` t LEFT JOIN `TblVoucherType` v ON v.`Id` = t.`VchTypeId` WHERE t.`Id` = @Id;";
			// The transaction is passed so the read runs inside the caller's transaction, or with
			// none when it is null.
			return await cn.QueryFirstOrDefaultAsync<TenantTemplate>(sql, new { Id = id }, transaction);
		}

		/// <summary>
		/// Saves a template into a tenant database, for the administration user: a new one
		/// (for a document type it has) or an edit of one it has, keeping its document type
		/// and whether it's the default.
		/// </summary>
		public async Task<int> SaveTenantTemplateAsync(int companyId, TenantTemplate template, bool isEmail)
		{
			if (string.IsNullOrWhiteSpace(template.Name))
			{
				throw new Exception("Enter the template's name.");
			}

			// The length is measured after trimming, so surrounding spaces don't count.
			if (template.Name.Trim().Length > 150)
			{
				throw new Exception("The name can be at most 150 characters.");
			}

			if (string.IsNullOrWhiteSpace(template.Html))
			{
				throw new Exception("The template is empty.");
			}

			if (isEmail && string.IsNullOrWhiteSpace(template.Subject))
			{
				throw new Exception("Enter the email's subject.");
			}

			using IDbConnection cn = await OpenTenantForAdminAsync(companyId);
			using IDbTransaction transaction = cn.BeginTransaction();

			try
			{
				int id;

				if (template.Id > 0)
				{
					TenantTemplate current = await ReadTenantTemplateAsync(cn, transaction, template.Id, isEmail)
						?? throw new Exception("The template was not found.");

					// The stored document type overrides the caller's, so an edit can't move a
					// template to another type. A current default stays the default, so the edit
					// never leaves its type without one.
					template.VchTypeId = current.VchTypeId;
					if (current.IsDefault) { template.IsDefault = true; }

					await WriteTenantTemplateAsync(cn, transaction, template, isEmail, current.Id);
					id = current.Id;
				}
				else
				{
					// A new template must name a type this tenant has; otherwise the throw rolls
					// everything back.
					await EnsureVoucherTypeAsync(cn, transaction, template.VchTypeId);
					id = await WriteTenantTemplateAsync(cn, transaction, template, isEmail, null);
				}

				transaction.Commit();
				return id;
			}
			catch
			{
				// The bare throw keeps the original exception after the rollback.
				transaction.Rollback();
				throw;
			}
		}

		/// <summary>Makes one of a tenant's templates the default for its document type, for the administration user.</summary>
		public async Task SetTenantTemplateDefaultAsync(int companyId, int id, bool isEmail)
		{
			using IDbConnection cn = await OpenTenantForAdminAsync(companyId);
			using IDbTransaction transaction = cn.BeginTransaction();

			try
			{
				TenantTemplate current = await ReadTenantTemplateAsync(cn, transaction, id, isEmail)
					?? throw new Exception("The template was not found.");

				await MakeDefaultAsync(cn, transaction, isEmail, current.VchTypeId, id);
				transaction.Commit();
			}
			catch
			{
				transaction.Rollback();
				throw;
			}
		}

		/// <summary>
		/// Deletes a tenant's print template, for the administration user. The last print
		/// template of a document type can't go (vouchers of that type would have nothing to
		/// print with); an email template is switched off rather than removed. A default is
		/// deleted only if no other one is left that should take its place.
		/// </summary>
		public async Task DeleteTenantTemplateAsync(int companyId, int id, bool isEmail)
		{
			using IDbConnection cn = await OpenTenantForAdminAsync(companyId);

			TenantTemplate current = await ReadTenantTemplateAsync(cn, null, id, isEmail)
				?? throw new Exception("The template was not found.");

			// Counts the other templates of the same type, only active ones for email. Example: a
			// print type with two templates gives others = 1, so the non-default one can go, but
			// the default is refused until another is made default.
			int others = await CountOthersAsync(cn, null, isEmail, current.VchTypeId, id);

			if (!isEmail && others == 0)
			{
				throw new Exception($"This is the only print template for {(current.VoucherTypeName ?? "this document type")}. Add or copy another one first.");
			}

			// A default is deleted only when others is 0, which can happen only for email, leaving
			// that type with no email template.
			if (current.IsDefault && others > 0)
			{
				throw new Exception("This is the default template. Make another one the default first.");
			}

			// An email template is only deactivated, and its default flag is cleared too, so an
			// inactive row is never the default.
			await cn.ExecuteAsync(isEmail
				? "UPDATE `TblEmailTemplate` SET `IsActive` = 0, `IsDefault` = 0 WHERE `Id` = @Id;"
				: "DELETE FROM `TblVoucherTemplate` WHERE `Id` = @Id;", new { Id = id });
		}

		#endregion

		#region Copy a template (into this company, from any source)

		/// <summary>
		/// The templates something can be copied from, always into <paramref name="targetCompanyId"/>.
		/// Without a source company that is the library; with one it is that company's own
		/// templates. Each suggests the target document type it matches: for the library the
		/// same type id, for a company the type that carries the same code, if the target has it.
		/// </summary>
		public async Task<List<TemplateCopySource>> GetTemplateCopySourcesAsync(int targetCompanyId, int? sourceCompanyId, bool isEmail)
		{
			// A null source never equals the target, so copying from the library passes this
			// check.
			if (sourceCompanyId == targetCompanyId)
			{
				throw new Exception("Choose another company to copy from.");
			}

			List<TenantVoucherTypeItem> targetTypes = await GetTenantVoucherTypesAsync(targetCompanyId);

			// Null, zero and negative ids all select the library.
			if (sourceCompanyId is not > 0)
			{
				IEnumerable<TemplateCopySource> fromLibrary = isEmail
					? (await GetEmailTemplatesAsync(true)).Select(t => new TemplateCopySource { Id = t.Id, VchTypeId = t.VchTypeId, Name = t.Name, IsBuiltIn = t.IsBuiltIn })
					: (await GetPrintTemplatesAsync(true)).Select(t => new TemplateCopySource { Id = t.Id, VchTypeId = t.VchTypeId, Name = t.Name, Description = t.Description, IsBuiltIn = t.IsBuiltIn });

				// For library entries, a type is suggested only when the target has a type with
				// the same id.
				return fromLibrary
					.Select(s => { s.VoucherTypeName = TemplateDocumentTypes.NameOf(s.VchTypeId); s.SuggestedTargetVchTypeId = targetTypes.Any(t => t.Id == s.VchTypeId) ? s.VchTypeId : null; return s; })
					.ToList();
			}

			using IDbConnection source = await OpenTenantForAdminAsync(sourceCompanyId.Value);

			string sql = isEmail
				? "SELECT t.`Id`, t.`VchTypeId`, v.`Name` AS `VoucherTypeName`, v.`Code` AS `VoucherTypeCode`, t.`Name`, t.`IsDefault` FROM `TblEmailTemplate` t LEFT JOIN `TblVoucherType` v ON v.`Id` = t.`VchTypeId` WHERE t.`IsActive` = 1 ORDER BY t.`VchTypeId`, t.`IsDefault` DESC, t.`Name`;"
				: "SELECT t.`Id`, t.`VchTypeId`, v.`Name` AS `VoucherTypeName`, v.`Code` AS `VoucherTypeCode`, t.`Name`, t.`IsDefault` FROM `TblVoucherTemplate` t LEFT JOIN `TblVoucherType` v ON v.`Id` = t.`VchTypeId` ORDER BY t.`VchTypeId`, t.`IsDefault` DESC, t.`Name`;";

			List<TemplateCopySource> fromSource = (await source.QueryAsync<TemplateCopySource>(sql)).ToList();

			// Suggests the target's document type that carries the same code.
			foreach (TemplateCopySource s in fromSource)
			{
				// Type ids differ between tenants, so the match is by code, ignoring case. The
				// first target type with that code wins, and null means nothing matched.
				s.SuggestedTargetVchTypeId = targetTypes.FirstOrDefault(t => string.Equals(t.Code, s.VoucherTypeCode, StringComparison.OrdinalIgnoreCase))?.Id;
			}

			return fromSource;
		}

		/// <summary>
		/// Copies templates into another of the administrator's companies, each landing
		/// on a document type that company already has and named as the administrator decided.
		/// </summary>
		public async Task<List<string>> CopyTemplatesAsync(int targetCompanyId, TemplateCopyRequest request)
		{
			if (!request.Items.Any())
			{
				throw new Exception("Choose the templates to copy.");
			}

			if (request.SourceCompanyId == targetCompanyId)
			{
				throw new Exception("Choose another company to copy from.");
			}

			Dictionary<int, (string Html, string Subject, string PageSize, string Orientation)> sources = new();
			// Ids are made distinct, so one source can be copied several times under different
			// names or types.
			List<int> ids = request.Items.Select(i => i.SourceTemplateId).Distinct().ToList();

			if (request.SourceCompanyId is > 0)
			{
				using IDbConnection source = await OpenTenantForAdminAsync(request.SourceCompanyId.Value);
				// Both branches return the same five columns by position: email rows are padded
				// with 'A4' and 'Portrait', print rows with a NULL subject. Only active email
				// templates are read, so a switched-off one later counts as not found.
				IEnumerable<(int Id, string Html, string Subject, string PageSize, string Orientation)> rows = request.IsEmail
					? await source.QueryAsync<(int, string, string, string, string)>("SELECT `Id`, `BodyHtml`, `Subject`, 'A4', 'Portrait' FROM `TblEmailTemplate` WHERE `Id` IN @Ids AND `IsActive` = 1;", new { Ids = ids })
					: await source.QueryAsync<(int, string, string, string, string)>("SELECT `Id`, `HtmlContent`, NULL, `PageSize`, `Orientation` FROM `TblVoucherTemplate` WHERE `Id` IN @Ids;", new { Ids = ids });
				foreach ((int Id, string Html, string Subject, string PageSize, string Orientation) row in rows) { sources[row.Id] = (row.Html, row.Subject, row.PageSize, row.Orientation); }
			}
			else if (request.IsEmail)
			{
				foreach (LibEmailTemplate master in (await GetEmailTemplatesAsync(false)).Where(t => ids.Contains(t.Id)))
				{
					sources[master.Id] = (master.BodyHtml, master.Subject, "A4", "Portrait");
				}
			}
			else
			{
				foreach (LibPrintTemplate master in (await GetPrintTemplatesAsync(false)).Where(t => ids.Contains(t.Id)))
				{
					sources[master.Id] = (master.HtmlContent, null, master.PageSize, master.Orientation);
				}
			}

			List<string> results = new();

			using IDbConnection cn = await OpenTenantForAdminAsync(targetCompanyId);
			using IDbTransaction transaction = cn.BeginTransaction();

			try
			{
				foreach (TemplateCopyItem item in request.Items)
				{
					// One missing source rolls back the whole batch, so nothing is written.
					if (!sources.TryGetValue(item.SourceTemplateId, out (string Html, string Subject, string PageSize, string Orientation) source))
					{
						throw new Exception("A template to copy was not found. Refresh and try again.");
					}

					if (string.IsNullOrWhiteSpace(item.Name))
					{
						throw new Exception("Every copied template needs a name.");
					}

					if (item.TargetVchTypeId <= 0)
					{
						throw new Exception($"Choose the document type for \"{item.Name.Trim()}\".");
					}

					// Checked inside the transaction. The type's name is kept for the result
					// message.
					string typeName = await EnsureVoucherTypeAsync(cn, transaction, item.TargetVchTypeId);

					TenantTemplate copy = new(){ VchTypeId = item.TargetVchTypeId, Name = item.Name.Trim(), Html = source.Html, Subject = source.Subject, PageSize = source.PageSize, Orientation = source.Orientation, IsDefault = item.MakeDefault };
					int? replaceId = null;

					// Replace overwrites the type's current default, or its lowest id if none is
					// marked. The replacement is forced to be the default. If the type has no
					// template yet, replaceId stays null and the copy is added instead.
					if (item.Mode == TemplateCopyMode.Replace)
					{
						replaceId = await cn.ExecuteScalarAsync<int?>(
							request.IsEmail
								? "SELECT `Id` FROM `TblEmailTemplate` WHERE `VchTypeId` = @Type AND `IsActive` = 1 ORDER BY `IsDefault` DESC, `Id` LIMIT 1;"
								: "SELECT `Id` FROM `TblVoucherTemplate` WHERE `VchTypeId` = @Type ORDER BY `IsDefault` DESC, `Id` LIMIT 1;",
							new { Type = item.TargetVchTypeId }, transaction);

						if (replaceId != null) { copy.IsDefault = true; }
					}

					await WriteTenantTemplateAsync(cn, transaction, copy, request.IsEmail, replaceId);

					results.Add(replaceId == null
						? $"{typeName}: added \"{copy.Name}\"{(copy.IsDefault ? " as the default" : "")}."
						: $"{typeName}: replaced the default with \"{copy.Name}\".");
				}

				transaction.Commit();
				return results;
			}
			catch
			{
				transaction.Rollback();
				throw;
			}
		}

		/// <summary>The name of a tenant's document type, or an error if the company doesn't have it.</summary>
		private static async Task<string> EnsureVoucherTypeAsync(IDbConnection cn, IDbTransaction transaction, int vchTypeId)
		{
			string name = await cn.ExecuteScalarAsync<string>(
				"SELECT `Name` FROM `TblVoucherType` WHERE `Id` = @Id;", new { Id = vchTypeId }, transaction);
			return name ?? throw new Exception("The company doesn't have that document type.");
		}

		/// <summary>How many other templates a document type has.</summary>
		private static async Task<int> CountOthersAsync(IDbConnection cn, IDbTransaction transaction, bool isEmail, int vchTypeId, int exceptId)
		{
			string sql = isEmail
				? "SELECT COUNT(*) FROM `TblEmailTemplate` WHERE `VchTypeId` = @Type AND `IsActive` = 1 AND `Id` <> @Id;"
				: "SELECT COUNT(*) FROM `TblVoucherTemplate` WHERE `VchTypeId` = @Type AND `Id` <> @Id;";
			return await cn.ExecuteScalarAsync<int>(sql, new { Type = vchTypeId, Id = exceptId }, transaction);
		}

		/// <summary>Makes one of a document type's templates the only default of that type.</summary>
		private static async Task MakeDefaultAsync(IDbConnection cn, IDbTransaction transaction, bool isEmail, int vchTypeId, int id)
		{
			string table = isEmail ? "TblEmailTemplate" : "TblVoucherTemplate";
			// MySQL evaluates `Id` = @Id to 1 or 0, so this one statement sets the chosen row as
			// default and clears every other row of the type, inactive email rows included. The id
			// must belong to @Type, or the type is left with no default.
			await cn.ExecuteAsync($"UPDATE `{table}` SET `IsDefault` = (`Id` = @Id) WHERE `VchTypeId` = @Type;",
				new { Id = id, Type = vchTypeId }, transaction);
		}

		#endregion

		#region Mobile pairing

		public const int MobileCodeDigits = 8;
		private const int MobileCodeAttempts = 10;
		private const int MobilePinAttempts = 5;

		private const string NotPairedCounter = "This PC is not set up for PIN sign-in. Sign in with your email and password.";

		/// <summary>
		/// Active users with a pin, who are master or have the view right for @Activity, and
		/// who may use the branch @BranchId.
		/// </summary>
		private const string CounterPinUsersWhere = """

				WHERE u.`IsActive` = 1 AND u.`PosPinHash` IS NOT NULL
				  AND (u.`IsMaster` = 1 OR EXISTS (SELECT 1 FROM `TblRoleRight` ri WHERE ri.`RoleId` = u.`RoleId` AND ri.`Activity` = @Activity AND ri.`ViewRight` = 1))
				  AND (u.`IsMaster` = 1 OR u.`HasAllBranchAccess` = 1
				       OR EXISTS (SELECT 1 FROM `TblUserBranchAccess` a WHERE a.`UserId` = u.`Id` AND a.`BranchId` = @BranchId))
				""";

		#endregion

		#region Print and File Templates

		/// <summary>The columns a print template row is read with, joined to its source company's name.</summary>
		private const string PrintColumns = "t.`Id`, t.`VchTypeId`, t.`Name`, t.`Description`, t.`HtmlContent`, t.`PageSize`, t.`Orientation`, t.`IsBuiltIn`, t.`IsActive`, t.`SourceCompanyId`, t.`CreatedAt`, t.`UpdatedAt`, c.`CompanyName` AS `SourceCompanyName`";

		/// <summary>The columns an email template row is read with, joined to its source company's name.</summary>
		private const string EmailColumns = "t.`Id`, t.`VchTypeId`, t.`Name`, t.`Subject`, t.`BodyHtml`, t.`IsBuiltIn`, t.`IsActive`, t.`SourceCompanyId`, t.`CreatedAt`, t.`UpdatedAt`, c.`CompanyName` AS `SourceCompanyName`";
		#endregion

		#region Current plan

		/// <summary>
		/// Joins each listed company to the plan of its current active subscription.
		/// </summary>
		private const string CurrentPlanJoin = """
			LEFT JOIN (
			    SELECT s.CompanyId, MAX(s.EndDate) AS EndDate, MAX(s.PlanId) AS PlanId
			    FROM TblCompanySubscriptions s
			    WHERE s.Status = 1 AND s.EndDate >= UTC_DATE()
			    GROUP BY s.CompanyId
			) cs ON cs.CompanyId = c.Id
			LEFT JOIN TblSubscriptionPlans p ON p.Id = cs.PlanId
			""";

		#endregion
	}
}
