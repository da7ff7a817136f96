/*
 * Copies one company's clients from the old SQL Server table into the new MySQL table, doing all
 * new-side reads and writes on the caller's transaction. RunAsync reads every source row first and
 * loads the existing new-side records once. For each row it skips old ids already in
 * MigrationIdMap and lets ExistingRecords decide on a type/code or type/name match. Otherwise it
 * resolves cross-stage ids through IdMapService, inserts the client and records the old-to-new id
 * pair. A failing row is logged and added to StageResult.Errors, and the loop moves on, so the
 * returned counts cover read, skipped, inserted and failed rows.
 */
using Dapper;
using FiscalMigrationTool.Config;
using FiscalMigrationTool.Infrastructure;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Serilog;

namespace FiscalMigrationTool.Migrators.MasterData;

// =============================================================
//  ClientMigrator  (TblClients → tblclient)
//
//  New-side dedup keys on (Type, ClientCode) and
//  (Type, ClientName) composites against the pre-loaded
//  existing records.
// =============================================================

public class ClientMigrator : IMigrator
{
    /// <summary>
    /// Used as the StageResult label and as the stage key passed to ExistingRecords.LoadAsync.
    /// </summary>
    public string StageName => "Clients";

    /// <summary>
    /// The column names here are the names read from each dynamic row below, so renaming a column
    /// also means renaming its row.X access.
    /// </summary>
    private const string OldSelectSql = """
        SELECT
            [Id], [ClientCodeId], [ClientCode], [Type], [ClientTypeId], [ClientName],
            [SecondName], [CompanyName], [Contact], [PhoneNo], [Email], [WebAddr],
            [BillAddress], [ShipAddress], [VatRegNo], [PayModeId], [PayTermId],
            [SalesManId], [AccountNo], [CreditLimit], [TaxTemplateId], [PriceListId],
            [Active], [LocationLat], [LocationLng], [LocationAccuracy], [BuildingNo],
            [StreetName], [District], [CountryId], [CityId], [PostalCode], [AdditionalNo],
            [VendorId], [AccountantName], [POBox], [AllowChangeSalesMan], [IsTaxable],
            [MaxDiscountPercentage], [DateTimeAdd], [DateTimeModify], [AllowInvoice], [AllowCashSale],
            [CreditCustomerType], [MinDiscountPercentage], [CreditInvoiceLimit],
            [RetentionPercentage], [ClientGroupId], [eInvoiceType]
        FROM [dbo].[TblClients]
        WHERE [CompanyId] = @CompanyId
        """;

    private const string NewInsertSql = """
        INSERT INTO tblclient
            (ClientGroupId, ClientCodeId, ClientCode, TypeCode, ClientTypeId, ClientName,
             RegionalName, CompanyName, ContactPerson, AccountantName, PhoneNo, Email,
             WebAddr, BillAddress, ShipAddress, VatRegNo, CurrencyId,             
             CreditCustomerType, CreditLimit, CreditInvoiceLimit, MaxDiscountPercentage,
             MinDiscountPercentage, RetentionPercentage, AllowCashInvoice, AllowCreditInvoice,
             BuildingNo, StreetName, 
             District,  PostalCode, POBox, AdditionalNo,  UserIdAdd,CountryId ,CityId ,
             IsActive, eInvoiceType)
        VALUES
            (@ClientGroupId, @ClientCodeId, @ClientCode, @TypeCode, @ClientTypeId, @ClientName,
             @RegionalName, @CompanyName, @ContactPerson, @AccountantName, @PhoneNo, @Email,
             @WebAddr, @BillAddress, @ShipAddress, @VatRegNo, @CurrencyId,            
             @CreditCustomerType, @CreditLimit, @CreditInvoiceLimit, @MaxDiscountPercentage,
             @MinDiscountPercentage, @RetentionPercentage, @AllowCashInvoice, @AllowCreditInvoice,
             @BuildingNo, @StreetName, 
             @District,  @PostalCode, @POBox, @AdditionalNo, @UserIdAdd,@CountryId,@CityId ,
             @IsActive, @eInvoiceType);
        SELECT LAST_INSERT_ID();
        """;

    public async Task<StageResult> RunAsync(
        SqlConnection oldConn, MySqlConnection newConn, MySqlTransaction tx,
        IdMapService idMap, MigrationOptions options, ILogger log)
    {
        var result = new StageResult { StageName = StageName };

        // ToList materialises every source row before any write, so Read counts all rows even when
        // later rows fail.
        var rows = (await oldConn.QueryAsync(OldSelectSql,
            new { CompanyId = options.SourceCompanyId })).ToList();
        result.Read = rows.Count;
        log.Information("Clients: read {Count} rows from old DB", rows.Count);

        // Loaded once before the loop. Clients inserted in this run are added only if
        // UseExistingAsync or other shown code does so.
        var existing = await ExistingRecords.LoadAsync(newConn, tx, StageName, log);

        foreach (var row in rows)
        {
            try
            {
                // The old id is compared as text, so Id 42 is looked up as "42". A non-null NewId
                // means this client is already mapped, and the row only counts as skipped.
                if (await newConn.QuerySingleOrDefaultAsync<string>(
                        "SELECT NewId FROM MigrationIdMap WHERE EntityType='Client' AND OldId=@OldId",
                        new { OldId = ((object)row.Id).ToString() }, tx) != null)
                {
                    result.Skipped++;
                    continue;
                }

                // Type and code are trimmed, and a null Type becomes "". Type " C ", code "A01 "
                // and name "Acme" give the composites "C|A01" and "C|Acme". A blank code puts null
                // in place of the code composite, and the untrimmed name is passed separately.
                string typeKey = ((string?)row.Type ?? "").Trim();
                string name = ((string?)row.ClientName ?? "");
                string? code = (string?)row.ClientCode;

                // When this returns true the row is not inserted; any counting for that case
                // happens inside UseExistingAsync, which receives result.
                if (await existing.UseExistingAsync(newConn, tx, idMap, result, log,
                        (object)row.Id,
                        name,
                        composites: new[]
                        {
                            string.IsNullOrWhiteSpace(code) ? null : $"{typeKey}|{code.Trim()}",
                            $"{typeKey}|{name.Trim()}"
                        }))
                    continue;

                // Cross-stage refs.
                await idMap.TryResolveAsync(newConn, tx, "TaxTemplate", (object)row.TaxTemplateId);
                await idMap.TryResolveAsync(newConn, tx, "PaymentMode", (object)row.PayModeId);
                // The new-side id comes back as a string. A null result leaves ClientGroupId NULL
                // in the insert.
                string? clientGroupRef = await idMap.TryResolveAsync(newConn, tx, "ClientGroup", (object)row.ClientGroupId);

                // long.Parse throws on a non-numeric mapped id; the catch below records that as
                // this row's error.
                long? clientGroupId = clientGroupRef != null ? long.Parse(clientGroupRef) : null;
                long? clientCodeId = (long?)row.ClientCodeId;
                string? clientCode = (string?)row.ClientCode;
                string? type = (string?)row.Type;
                long? clientTypeId = (long?)row.ClientTypeId;
                string clientName = (string?)row.ClientName ?? "";
                string? regionalName = (string?)row.SecondName;
                string? companyName = (string?)row.CompanyName;
                string? contact = (string?)row.Contact;
                string? phoneNo = (string?)row.PhoneNo;
                string? email = (string?)row.Email;
                string? webAddr = (string?)row.WebAddr;
                string? billAddress = (string?)row.BillAddress;
                string? shipAddress = (string?)row.ShipAddress;
                string? vatRegNo = (string?)row.VatRegNo;
                // The currency comes from options, not the source row, so every migrated client
                // gets the base currency.
                int currencyId = options.BaseCurrencyId;
                // Null numeric source values become zero. A NULL CreditLimit with
                // CreditInvoiceLimit 500 inserts 0 and 500.
                int? creditCustomerType = (int?)row.CreditCustomerType ?? 0;
                decimal creditLimit = (decimal?)row.CreditLimit ?? 0m;
                decimal creditInvoiceLimit = (decimal?)row.CreditInvoiceLimit ?? 0m;
                decimal maxDiscount = (decimal?)row.MaxDiscountPercentage ?? 0m;
                decimal minDiscount = (decimal?)row.MinDiscountPercentage ?? 0m;
                decimal retentionPct = (decimal?)row.RetentionPercentage ?? 0m;
                // Source AllowCashSale feeds AllowCashInvoice and AllowInvoice feeds
                // AllowCreditInvoice. With no usable value, cash sales default to allowed and
                // credit invoices to not allowed.
                bool allowCash = DbValue.ToBool((object)row.AllowCashSale, defaultValue: true);
                bool allowCredit = DbValue.ToBool((object)row.AllowInvoice, defaultValue: false);
                string? buildingNo = (string?)row.BuildingNo;
                string? streetName = (string?)row.StreetName;
                string? district = (string?)row.District;
                string? postalCode = (string?)row.PostalCode;
                string? poBox = (string?)row.POBox;
                string? additionalNo = (string?)row.AdditionalNo;
                // The adding user, country and city are the same options values for every client
                // in the run.
                int userIdAdd = options.FiscalAppUserId;
                // A client with no usable Active value is migrated as active.
                bool isActive = DbValue.ToBool((object)row.Active, defaultValue: true);
                long? eInvoiceType = (long?)row.eInvoiceType;

                // Runs on tx, so the inserted row commits or rolls back together with the rest of
                // the caller's transaction.
                long newId = await newConn.ExecuteScalarAsync<long>(NewInsertSql, new
                {
                    ClientGroupId = clientGroupId,
                    ClientCodeId = clientCodeId,
                    ClientCode = clientCode,
                    TypeCode = type,
                    ClientTypeId = clientTypeId,
                    ClientName = clientName,
                    RegionalName = regionalName,
                    CompanyName = companyName,
                    ContactPerson = contact,
                    AccountantName = (string?)row.AccountantName,
                    PhoneNo = phoneNo,
                    Email = email,
                    WebAddr = webAddr,
                    BillAddress = billAddress,
                    ShipAddress = shipAddress,
                    VatRegNo = vatRegNo,
                    CurrencyId = currencyId,
                    CreditCustomerType = creditCustomerType,
                    CreditLimit = creditLimit,
                    CreditInvoiceLimit = creditInvoiceLimit,
                    MaxDiscountPercentage = maxDiscount,
                    MinDiscountPercentage = minDiscount,
                    RetentionPercentage = retentionPct,
                    AllowCashInvoice = allowCash,
                    AllowCreditInvoice = allowCredit,
                    BuildingNo = buildingNo,
                    StreetName = streetName,
                    District = district,
                    PostalCode = postalCode,
                    POBox = poBox,
                    AdditionalNo = additionalNo,
                    UserIdAdd = userIdAdd,
                    CountryId = options.CountryId,
                    CityId = options.CityId,
                    IsActive = isActive,
                    eInvoiceType = eInvoiceType
                }, tx);

                // Stored under entity type "Client", the same type the skip check at the top of
                // the loop queries.
                await idMap.RecordAsync(newConn, tx, "Client", row.Id, newId);
                // Counted only after both the insert and the id mapping succeed.
                result.Inserted++;
            }
            catch (Exception ex)
            {
                // A row that throws at any step is reported as, for example, "ClientId=42:
                // message", and the loop continues with the next row.
                result.Errors.Add($"ClientId={row.Id}: {ex.Message}");
                log.Error(ex, "Failed migrating ClientId {OldId}", row.Id);
            }
        }

        // Errors is reported as a count of the collected messages, alongside the inserted and
        // skipped totals.
        log.Information("Clients: {Inserted} inserted, {Skipped} skipped, {Errors} errors",
            result.Inserted, result.Skipped, result.Errors.Count);
        return result;
    }
}
