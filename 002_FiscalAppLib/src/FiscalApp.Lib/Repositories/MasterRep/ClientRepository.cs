/*
 * Reads and writes client records in TblClient, where customers and vendors share one table and
 * are told apart by a one-character TypeCode, using Dapper helpers inherited from MasterBase. The
 * list and lookup methods join country and city names. GetPageByTypeAsync and
 * GetPagePositionByTypeAsync apply the same filter and ordering, so a position counted by one maps
 * onto a page of the other. AddAsync and UpdateAsync both run ValidateAndOptimizeModelAsync and
 * then a user-rights check before writing; AddAsync also fills ClientCodeId and, when blank,
 * ClientCode through GetNextClientCodeAsync. The statement methods build open items, aging buckets
 * and unallocated credit for one customer or vendor. AddFromVanAsync inserts a quick customer
 * inside one transaction.
 */
namespace FiscalApp.Lib.Repositories.MasterRep
{
    using Dapper;
    using FiscalApp.Lib.Repositories.MultiTenancyRep;
    using FiscalApp.Models;
    using FiscalApp.Models.MasterModels;
    using FiscalApp.Models.NonDBModels;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    /// <summary>
    /// Repository class for managing the Clients.
    /// </summary>
    public class ClientRepository : MasterBase, IClientRepository
    {
        #region Client

        /// <summary>
        /// ClientRepository constructor.
        /// </summary>
        /// <param name="tenantContext">Tenant context.</param>
        public ClientRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>
        /// Full client column list plus country and city names, used by GetActiveAsync. Any query
        /// that embeds it must alias the client table as c, countries as co and cities as ci, or
        /// the aliased names fail to resolve.
        /// </summary>
        private const string SelectColumns = @"
c.`Id`, c.`ClientCodeId`, c.`ClientCode`, c.`TypeCode`, c.`ClientTypeId`, c.`ClientName`, c.`RegionalName`,
c.`CompanyName`, c.`ContactPerson`, c.`AccountantName`, c.`PhoneNo`, c.`Email`, c.`WebAddr`,
c.`BillAddress`, c.`ShipAddress`, c.`VatRegNo`,c.`CurrencyId`,c.`IsTaxable`,c.`TaxId`, c.`DefaultPayModeId`, c.`DefaultPayTermId`, c.`DefaultSalesManId`,
c.`BankAccountNo`, c.`CreditCustomerType`, c.`CreditLimit`, c.`CreditInvoiceLimit`,
c.`MaxDiscountPercentage`, c.`MinDiscountPercentage`, c.`RetentionPercentage`,
c.`AllowCashInvoice`, c.`AllowCreditInvoice`, c.`ClientGroupId`, c.`PriceListId`,
c.`CountryId`, co.`Name` AS CountryName, co.`Code` AS CountryCode, co.`RegionalName` AS RegionalCountryName,
c.`CityId`, ci.`Name` AS CityName, ci.`RegionalName` AS RegionalCityName,
c.`BuildingNo`, c.`StreetName`, c.`RegionalStreetName`, c.`District`, c.`RegionalDistrict`,
c.`PostalCode`, c.`POBox`, c.`AdditionalNo`, c.`LocationLat`, c.`LocationLng`, c.`LocationAccuracy`,
c.`VendorId`, c.`AllowChangeSalesMan`, c.`eInvoiceType`, c.`PeppolEndpointId`, c.`IsActive`,
c.`UserIdAdd`, c.`UserIdModify`, c.`CreatedAt`, c.`UpdatedAt`";

        private const string ClientPageWhere = @"
WHERE c.`TypeCode` = @TypeCode
  AND (@Search IS NULL OR c.`ClientName` LIKE CONCAT('%', @Search, '%') OR c.`ClientCode` LIKE CONCAT('%', @Search, '%') OR c.`RegionalName` LIKE CONCAT('%', @Search, '%')
       OR c.`PhoneNo` LIKE CONCAT('%', @Search, '%'))";

        /// <summary>
        /// Retrieves all Clients asynchronously.
        /// </summary>
        /// <returns>List of Clients.</returns>
        public async Task<IEnumerable<Client>> GetAllAsync()
        {
            // Returns clients of every TypeCode. The INNER JOINs drop any client whose CountryId
            // or CityId has no matching row in the country or city table.
            SqlQuery = @"
SELECT 
c.`Id`, c.`ClientCodeId`, c.`ClientCode`, c.`TypeCode`, c.`ClientTypeId`, c.`ClientName`, c.`RegionalName`,
c.`CompanyName`, c.`ContactPerson`, c.`AccountantName`, c.`PhoneNo`, c.`Email`, c.`WebAddr`,
c.`BillAddress`, c.`ShipAddress`, c.`VatRegNo`,c.`CurrencyId`,c.`IsTaxable`,c.`TaxId`, c.`DefaultPayModeId`, c.`DefaultPayTermId`, c.`DefaultSalesManId`,
c.`BankAccountNo`, c.`CreditCustomerType`, c.`CreditLimit`, c.`CreditInvoiceLimit`,
c.`MaxDiscountPercentage`, c.`MinDiscountPercentage`, c.`RetentionPercentage`,
c.`AllowCashInvoice`, c.`AllowCreditInvoice`, c.`ClientGroupId`, c.`PriceListId`,
c.`CountryId`, co.`Name` AS CountryName, co.`Code` AS CountryCode, co.`RegionalName` AS RegionalCountryName,
c.`CityId`, ci.`Name` AS CityName, ci.`RegionalName` AS RegionalCityName,
c.`BuildingNo`, c.`StreetName`, c.`RegionalStreetName`, c.`District`, c.`RegionalDistrict`,
c.`PostalCode`, c.`POBox`, c.`AdditionalNo`, c.`LocationLat`, c.`LocationLng`, c.`LocationAccuracy`,
c.`VendorId`, c.`AllowChangeSalesMan`, c.`eInvoiceType`, c.`PeppolEndpointId`, c.`IsActive`,
c.`UserIdAdd`, c.`UserIdModify`, c.`CreatedAt`, c.`UpdatedAt`
FROM `TblClient` c
INNER JOIN `TblCountries` co ON c.`CountryId` = co.`Id`
INNER JOIN `TblCities` ci ON c.`CityId` = ci.`Id`
ORDER BY c.`ClientName` ASC;";
            // No parameters are bound, because the query has no filter.
            return await GetDataListAsync<Client>(SqlQuery, null);
        }
        /// <summary>
        /// Retrieves all Clients of the given type asynchronously.
        /// </summary>
        /// <returns>List of Clients.</returns>
        public async Task<IEnumerable<Client>> GetByTypeAsync(char typeCode)
        {
            // Same columns and joins as GetAllAsync, narrowed to one TypeCode and ordered by name.
            SqlQuery = @"
SELECT 
c.`Id`, c.`ClientCodeId`, c.`ClientCode`, c.`TypeCode`, c.`ClientTypeId`, c.`ClientName`, c.`RegionalName`,
c.`CompanyName`, c.`ContactPerson`, c.`AccountantName`, c.`PhoneNo`, c.`Email`, c.`WebAddr`,
c.`BillAddress`, c.`ShipAddress`, c.`VatRegNo`,c.`CurrencyId`,c.`IsTaxable`,c.`TaxId`, c.`DefaultPayModeId`, c.`DefaultPayTermId`, c.`DefaultSalesManId`,
c.`BankAccountNo`, c.`CreditCustomerType`, c.`CreditLimit`, c.`CreditInvoiceLimit`,
c.`MaxDiscountPercentage`, c.`MinDiscountPercentage`, c.`RetentionPercentage`,
c.`AllowCashInvoice`, c.`AllowCreditInvoice`, c.`ClientGroupId`, c.`PriceListId`,
c.`CountryId`, co.`Name` AS CountryName, co.`Code` AS CountryCode, co.`RegionalName` AS RegionalCountryName,
c.`CityId`, ci.`Name` AS CityName, ci.`RegionalName` AS RegionalCityName,
c.`BuildingNo`, c.`StreetName`, c.`RegionalStreetName`, c.`District`, c.`RegionalDistrict`,
c.`PostalCode`, c.`POBox`, c.`AdditionalNo`, c.`LocationLat`, c.`LocationLng`, c.`LocationAccuracy`,
c.`VendorId`, c.`AllowChangeSalesMan`, c.`eInvoiceType`, c.`PeppolEndpointId`, c.`IsActive`,
c.`UserIdAdd`, c.`UserIdModify`, c.`CreatedAt`, c.`UpdatedAt`
FROM `TblClient` c
INNER JOIN `TblCountries` co ON c.`CountryId` = co.`Id`
INNER JOIN `TblCities` ci ON c.`CityId` = ci.`Id`
WHERE c.`TypeCode` = @TypeCode
ORDER BY c.`ClientName` ASC;";
            // The char is converted to a one-character string before binding, so a typeCode of 'V'
            // is sent as "V".
            return await GetDataListAsync<Client>(SqlQuery, new { TypeCode = typeCode.ToString() });
        }

        /// <summary>
        /// One page of clients of the given type, for the server-paged clients grid.
        /// </summary>
        /// <remarks>
        /// Country and city names are joined for the list columns. The total count runs as a separate query
        /// with the same filter.
        /// </remarks>
        public async Task<PagedResult<Client>> GetPageByTypeAsync(char typeCode, string? search, int skip, int take)
        {
            // Builds one parameter object that both the page query and the count query share, so
            // their filters always agree. For example, skip -5 becomes 0, take 500 becomes 200 and
            // take 0 becomes 1. A search of "  acme " becomes "acme", while a blank or whitespace
            // search becomes null, which switches the search off.
            var param = new { TypeCode = typeCode.ToString(), Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim(), Skip = Math.Max(0, skip), Take = Math.Clamp(take, 1, 200) };

            // Unlike the other lists, this query uses LEFT JOINs, so a client with no matching
            // country or city still appears, with null names. Id is the tie-breaker so that
            // clients with equal names keep a fixed order across pages. GetPagePositionByTypeAsync
            // counts against this exact order. Only grid columns are selected, so all other Client
            // properties keep their default values.
            SqlQuery = @"
SELECT c.`Id`, c.`ClientCode`, c.`TypeCode`, c.`ClientName`, c.`PhoneNo`, c.`IsActive`,
       c.`CountryId`, co.`Name` AS CountryName, c.`CityId`, ci.`Name` AS CityName
FROM `TblClient` c
LEFT JOIN `TblCountries` co ON c.`CountryId` = co.`Id`
LEFT JOIN `TblCities` ci ON c.`CityId` = ci.`Id`

WHERE c.`TypeCode` = @TypeCode
  AND (@Search IS NULL OR c.`ClientName` LIKE CONCAT('%', @Search, '%') OR c.`ClientCode` LIKE CONCAT('%', @Search, '%') OR c.`RegionalName` LIKE CONCAT('%', @Search, '%')
       OR c.`PhoneNo` LIKE CONCAT('%', @Search, '%'))
ORDER BY c.`ClientName` ASC, c.`Id` ASC
LIMIT @Take OFFSET @Skip;";
            // The page rows are read into a list before SqlQuery is replaced with the count query.
            var items = (await GetDataListAsync<Client>(SqlQuery, param)).ToList();

            // The filter uses only c columns, so no joins are needed. The count matches the paged
            // query as long as the LEFT JOINs there add no extra rows.
            SqlQuery = @"SELECT COUNT(*) FROM `TblClient` c 
WHERE c.`TypeCode` = @TypeCode
  AND (@Search IS NULL OR c.`ClientName` LIKE CONCAT('%', @Search, '%') OR c.`ClientCode` LIKE CONCAT('%', @Search, '%') OR c.`RegionalName` LIKE CONCAT('%', @Search, '%')
       OR c.`PhoneNo` LIKE CONCAT('%', @Search, '%'));";
            // The total ignores skip and take. For example, 45 matches with take 20 gives three
            // pages, the last holding 5 rows.
            var totalCount = await ExecuteScalarAsync<int>(SqlQuery, param);

            return new PagedResult<Client> { Items = items, TotalCount = totalCount };
        }

        /// <summary>
        /// 0-based position of one client within GetPageByTypeAsync's ordering (ClientName ASC, Id ASC) for the same
        /// search filter - used to land the grid on the page containing a just-saved record instead of always
        /// opening at the top. Counts the matching clients that sort before it. Returns -1 if the client isn't
        /// found (deleted, or no longer matches).
        /// </summary>
        public async Task<int> GetPagePositionByTypeAsync(char typeCode, int clientId, string? search)
        {
            // Applies the same search normalization as GetPageByTypeAsync, so the position is
            // counted within the same filtered set.
            var param = new { TypeCode = typeCode.ToString(), ClientId = clientId, Search = string.IsNullOrWhiteSpace(search) ? null : search.Trim() };

            // Confirms the client exists, has this TypeCode and still matches the search. If any
            // of these fails, the method returns -1 before counting.
            SqlQuery = @"SELECT COUNT(*) FROM `TblClient` c 
WHERE c.`TypeCode` = @TypeCode
  AND (@Search IS NULL OR c.`ClientName` LIKE CONCAT('%', @Search, '%') OR c.`ClientCode` LIKE CONCAT('%', @Search, '%') OR c.`RegionalName` LIKE CONCAT('%', @Search, '%')
       OR c.`PhoneNo` LIKE CONCAT('%', @Search, '%')) AND c.`Id` = @ClientId;";
            var found = await ExecuteScalarAsync<int>(SqlQuery, param);
            if (found == 0) return -1;

            // The self-join pins s to the target row, and the query counts filtered rows that sort
            // strictly before it by (ClientName, Id). Example: for Adams (Id 7), Baker (Id 3) and
            // Baker (Id 9), target Id 9 gets 2, so with 20 rows per page it sits on the first page
            // (skip 0). Target Id 3 gets 1.
            SqlQuery = @"
SELECT COUNT(*)
FROM `TblClient` c
INNER JOIN `TblClient` s ON s.`Id` = @ClientId

WHERE c.`TypeCode` = @TypeCode
  AND (@Search IS NULL OR c.`ClientName` LIKE CONCAT('%', @Search, '%') OR c.`ClientCode` LIKE CONCAT('%', @Search, '%') OR c.`RegionalName` LIKE CONCAT('%', @Search, '%')
       OR c.`PhoneNo` LIKE CONCAT('%', @Search, '%'))
  AND (c.`ClientName` < s.`ClientName` OR (c.`ClientName` = s.`ClientName` AND c.`Id` < s.`Id`));";
            return await ExecuteScalarAsync<int>(SqlQuery, param);
        }


        /// <summary>
        /// Retrieves all active Clients asynchronously.
        /// </summary>
        /// <returns>List of active Clients.</returns>
        public async Task<IEnumerable<Client>> GetActiveAsync()
        {
            // Active clients of both types, with the full SelectColumns list. The INNER JOINs
            // leave out rows whose country or city is missing.
            SqlQuery = $@"
SELECT {SelectColumns}
FROM `TblClient` c
INNER JOIN `TblCountries` co ON c.`CountryId` = co.`Id`
INNER JOIN `TblCities` ci ON c.`CityId` = ci.`Id`
WHERE c.`IsActive` = 1
ORDER BY c.`ClientName` ASC;";
            return await GetDataListAsync<Client>(SqlQuery, null);
        }

        /// <summary>
        /// Retrieves a Client by its ID asynchronously.
        /// </summary>
        /// <param name="id">Client ID.</param>
        /// <returns>Client object.</returns>
        public async Task<Client> GetByIdAsync(int id)
        {
            // Matches a single Id. Because of the INNER JOINs, a client whose country or city row
            // is missing yields no row here.
            SqlQuery = @"
SELECT 
c.`Id`, c.`ClientCodeId`, c.`ClientCode`, c.`TypeCode`, c.`ClientTypeId`, c.`ClientName`, c.`RegionalName`,
c.`CompanyName`, c.`ContactPerson`, c.`AccountantName`, c.`PhoneNo`, c.`Email`, c.`WebAddr`,
c.`BillAddress`, c.`ShipAddress`, c.`VatRegNo`,c.`CurrencyId`,c.`IsTaxable`,c.`TaxId`, c.`DefaultPayModeId`, c.`DefaultPayTermId`, c.`DefaultSalesManId`,
c.`BankAccountNo`, c.`CreditCustomerType`, c.`CreditLimit`, c.`CreditInvoiceLimit`,
c.`MaxDiscountPercentage`, c.`MinDiscountPercentage`, c.`RetentionPercentage`,
c.`AllowCashInvoice`, c.`AllowCreditInvoice`, c.`ClientGroupId`, c.`PriceListId`,
c.`CountryId`, co.`Name` AS CountryName, co.`Code` AS CountryCode, co.`RegionalName` AS RegionalCountryName,
c.`CityId`, ci.`Name` AS CityName, ci.`RegionalName` AS RegionalCityName,
c.`BuildingNo`, c.`StreetName`, c.`RegionalStreetName`, c.`District`, c.`RegionalDistrict`,
c.`PostalCode`, c.`POBox`, c.`AdditionalNo`, c.`LocationLat`, c.`LocationLng`, c.`LocationAccuracy`,
c.`VendorId`, c.`AllowChangeSalesMan`, c.`eInvoiceType`, c.`PeppolEndpointId`, c.`IsActive`,
c.`UserIdAdd`, c.`UserIdModify`, c.`CreatedAt`, c.`UpdatedAt`
FROM `TblClient` c
INNER JOIN `TblCountries` co ON c.`CountryId` = co.`Id`
INNER JOIN `TblCities` ci ON c.`CityId` = ci.`Id`
WHERE c.`Id` = @Id;";
            return await GetDataSingleAsync<Client>(SqlQuery, new { Id = id });
        }

        /// <summary>
        /// Computes the next per-type ClientCode. The prefix and digit width of the latest parsable code are
        /// continued from the highest number under that prefix; with no parsable code, the type letter plus "-"
        /// and the next ClientCodeId padded to five digits is used. Codes already in use are skipped.
        /// </summary>
        public async Task<string> GetNextClientCodeAsync(char typeCode)
        {
            // Upper-casing the letter means 'c' and 'C' look up the same codes and build the same
            // fallback prefix.
            var type = char.ToUpperInvariant(typeCode).ToString();

            // Newest rows come first, so the first code that parses is the one inserted most
            // recently.
            SqlQuery = "SELECT `ClientCode` FROM `TblClient` WHERE `TypeCode` = @TypeCode ORDER BY `Id` DESC;";
            // Blank codes are dropped here, which also keeps ParseClientCode from receiving null.
            var codes = (await GetDataListAsync<string>(SqlQuery, new { TypeCode = type })).Where(c => !string.IsNullOrWhiteSpace(c)).ToList();

            // Codes that don't end in digits parse to null and are skipped. Only the latest
            // parsable code decides the prefix.
            var latest = codes.Select(ParseClientCode).FirstOrDefault(s => s.HasValue);

            string prefix;
            int width;
            long baseNumber;

            if (latest != null)
            {
                prefix = latest.Value.Prefix;
                // Collects every code sharing that prefix, compared case-insensitively, so "v-"
                // and "V-" codes count together.
                var existing = codes.Select(ParseClientCode).Where(s => s.HasValue && string.Equals(s.Value.Prefix, prefix, StringComparison.OrdinalIgnoreCase)).Select(s => s.Value).ToList();
                // Width is the longest digit run among them. For example, "V-99" and "V-0100" give
                // a width of 4.
                width = existing.Max(s => s.Digits.Length);
                // A digit run too long for a long counts as 0. Example: "V-000023" and "V-000031"
                // give 32, formatted as "V-000032".
                baseNumber = existing.Max(s => long.TryParse(s.Digits, out var n) ? n : 0) + 1;
            }
            else
            {
                // This fallback runs only when no code for the type parses. For example, type V
                // with a highest ClientCodeId of 11 yields "V-00012".
                SqlQuery = "SELECT COALESCE(MAX(`ClientCodeId`), 0) + 1 FROM `TblClient` WHERE `TypeCode` = @TypeCode;";
                prefix = type + "-";
                width = 5;
                baseNumber = await ExecuteScalarAsync<int>(SqlQuery, new { TypeCode = type });
            }

            // The set holds every existing code of this type, whatever its prefix. A generated
            // code can therefore never collide with any code of the type, ignoring case.
            var existingCodes = codes.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var code = prefix + baseNumber.ToString().PadLeft(width, '0');
            // Steps forward past taken numbers. For example, if "V-000032" exists, the result is
            // "V-000033". PadLeft never truncates, so 99999 plus one under width 5 becomes the
            // six-digit "100000".
            while (existingCodes.Contains(code))
                code = prefix + (++baseNumber).ToString().PadLeft(width, '0');

            // Nothing is inserted or reserved here; the code is only computed from the rows read
            // above.
            return code;
        }

        /// <summary>Splits a client code like "V-000023" into its prefix ("V-") and trailing digits.</summary>
        internal static (string Prefix, string Digits)? ParseClientCode(string code)
        {
            // The lazy first group keeps everything before the final run of digits as the prefix.
            // So "INV2024-007" splits into "INV2024-" and "007", and an all-digit "123" gives an
            // empty prefix. The code is trimmed first, and a code ending in a non-digit does not
            // match. Passing null throws on Trim.
            var match = Regex.Match(code.Trim(), @"^(.*?)(\d+)$");
            return match.Success ? (match.Groups[1].Value, match.Groups[2].Value) : null;
        }

        /// <summary>
        /// Adds a new Client asynchronously, asserting unique constraints.
        /// </summary>
        /// <param name="model">Client model to add.</param>
        /// <returns>True if added successfully.</returns>
        public async Task<bool> AddAsync(Client model)
        {
            // ClientCodeId is the next per-TypeCode number; a missing ClientCode is generated.
            if (string.IsNullOrWhiteSpace(model.ClientCode))
            {
                // ClientCodeId is always the per-type maximum plus one, whatever text the
                // ClientCode ends up having.
                SqlQuery = @"SELECT COALESCE(MAX(`ClientCodeId`), 0) + 1 FROM `TblClient` WHERE `TypeCode` = @TypeCode;";
                model.ClientCodeId = await ExecuteScalarAsync<int>(SqlQuery, new { TypeCode = model.TypeCode.ToString() });
                // Generated from the existing codes of the same type, so it follows their prefix
                // and width.
                model.ClientCode = await GetNextClientCodeAsync(model.TypeCode);
            }
            else
            {
                // Supplied code is kept as given, only trimmed.
                SqlQuery = @"SELECT COALESCE(MAX(`ClientCodeId`), 0) + 1 FROM `TblClient` WHERE `TypeCode` = @TypeCode;";
                model.ClientCodeId = await ExecuteScalarAsync<int>(SqlQuery, new { TypeCode = model.TypeCode.ToString() });
                // Trimming before validation means the uniqueness check compares the value that
                // will actually be stored.
                model.ClientCode = model.ClientCode.Trim();
            }

            // Validation runs after ClientCode is settled, so a generated or trimmed code is also
            // checked for uniqueness. Any failure throws InvalidOperationException rather than
            // returning false.
            await ValidateAndOptimizeModelAsync(model);

            // Validation checks UserIdAdd only when model.Id is below 1. This check covers a model
            // that arrives with an Id already set.
            if (model.UserIdAdd <= 0)
                throw new Exception("Invalid User!!!");
            // TypeCode 'C' is checked against the CLIENTS right; every other type code is checked
            // against VENDORS.
            if (!await IsUserAuthorizeAsync(model.UserIdAdd, model.TypeCode == 'C' ? AppActivity.CLIENTS : AppActivity.VENDORS, RightType.ADD))
                throw new Exception("User not authorized!!!");

            // ClientCodeId, ClientCode, TypeCode and CompanyRegNumber are written only by this
            // insert. UpdateAsync never changes them afterwards.
            SqlQuery = @"
INSERT INTO `TblClient`
(`ClientCodeId`, `ClientCode`, `TypeCode`, `ClientTypeId`, `ClientName`, `CompanyRegNumber`, `RegionalName`, `CompanyName`,
 `ContactPerson`, `AccountantName`, `PhoneNo`, `Email`, `WebAddr`, `BillAddress`, `ShipAddress`,
 `VatRegNo`,`IsTaxable`,`TaxId`,`CurrencyId`,
 `DefaultPayModeId`, `DefaultPayTermId`, `DefaultSalesManId`, `BankAccountNo`, `CreditCustomerType`,
 `CreditLimit`, `CreditInvoiceLimit`, `MaxDiscountPercentage`, `MinDiscountPercentage`, `RetentionPercentage`,
 `AllowCashInvoice`, `AllowCreditInvoice`, `ClientGroupId`, `PriceListId`, `CountryId`, `CityId`,
 `BuildingNo`, `StreetName`, `RegionalStreetName`, `District`, `RegionalDistrict`, `PostalCode`, `POBox`,
 `AdditionalNo`, `LocationLat`, `LocationLng`, `LocationAccuracy`, `VendorId`, `AllowChangeSalesMan`,
 `eInvoiceType`, `PeppolEndpointId`, `IsActive`, `UserIdAdd`, `UserIdModify`)
VALUES
(@ClientCodeId, @ClientCode, @TypeCode, @ClientTypeId, @ClientName, @CompanyRegNumber, @RegionalName, @CompanyName,
 @ContactPerson, @AccountantName, @PhoneNo, @Email, @WebAddr, @BillAddress, @ShipAddress, 
 @VatRegNo,@IsTaxable,@TaxId,@CurrencyId,
 @DefaultPayModeId, @DefaultPayTermId, @DefaultSalesManId, @BankAccountNo, @CreditCustomerType,
 @CreditLimit, @CreditInvoiceLimit, @MaxDiscountPercentage, @MinDiscountPercentage, @RetentionPercentage,
 @AllowCashInvoice, @AllowCreditInvoice, @ClientGroupId, @PriceListId, @CountryId, @CityId,
 @BuildingNo, @StreetName, @RegionalStreetName, @District, @RegionalDistrict, @PostalCode, @POBox,
 @AdditionalNo, @LocationLat, @LocationLng, @LocationAccuracy, @VendorId, @AllowChangeSalesMan,
 @eInvoiceType, @PeppolEndpointId, @IsActive, @UserIdAdd, @UserIdModify);
SELECT LAST_INSERT_ID();";

            // LAST_INSERT_ID runs in the same command as the insert and returns the new row's Id,
            // which is written back onto the model.
            model.Id = await ExecuteScalarAsync<int>(SqlQuery, model);

            // Returns true only when a positive Id came back.
            return model.Id > 0;
        }

        /// <summary>
        /// Updates an existing Client asynchronously.
        /// </summary>
        /// <param name="model">Client model to update.</param>
        /// <returns>True if updated successfully.</returns>
        public async Task<bool> UpdateAsync(Client model)
        {
            // Runs first, so names are trimmed, zero foreign keys become null and the
            // group/currency rule is enforced before the rights check.
            await ValidateAndOptimizeModelAsync(model);

            // A null UserIdModify passes this check. It also passes validation's "< 1" test,
            // because a lifted comparison with null is false, and then reaches the rights check as
            // 0.
            if (model.UserIdModify is not null && model.UserIdModify <= 0)
                throw new Exception("Invalid User!!!");
            if (!await IsUserAuthorizeAsync(model.UserIdModify.GetValueOrDefault(), model.TypeCode == 'C' ? AppActivity.CLIENTS : AppActivity.VENDORS, RightType.MODIFY))
                throw new Exception("User not authorized!!!");

            // Matches on Id only. TypeCode, ClientCode, ClientCodeId and CompanyRegNumber are left
            // as stored.
            SqlQuery = @"
UPDATE `TblClient` SET
    `ClientTypeId` = @ClientTypeId, `ClientName` = @ClientName, `RegionalName` = @RegionalName,
    `CompanyName` = @CompanyName, `ContactPerson` = @ContactPerson, `AccountantName` = @AccountantName,
    `PhoneNo` = @PhoneNo, `Email` = @Email, `WebAddr` = @WebAddr, `BillAddress` = @BillAddress,
    `ShipAddress` = @ShipAddress, 
    `VatRegNo` = @VatRegNo, `IsTaxable` = @IsTaxable, `TaxId`=@TaxId,`CurrencyId`=@CurrencyId,
    `DefaultPayModeId` = @DefaultPayModeId,
    `DefaultPayTermId` = @DefaultPayTermId, `DefaultSalesManId` = @DefaultSalesManId,
    `BankAccountNo` = @BankAccountNo, `CreditCustomerType` = @CreditCustomerType,
    `CreditLimit` = @CreditLimit, `CreditInvoiceLimit` = @CreditInvoiceLimit,
    `MaxDiscountPercentage` = @MaxDiscountPercentage, `MinDiscountPercentage` = @MinDiscountPercentage,
    `RetentionPercentage` = @RetentionPercentage, `AllowCashInvoice` = @AllowCashInvoice,
    `AllowCreditInvoice` = @AllowCreditInvoice, `ClientGroupId` = @ClientGroupId, `PriceListId` = @PriceListId,
    `CountryId` = @CountryId, `CityId` = @CityId, `BuildingNo` = @BuildingNo, `StreetName` = @StreetName,
    `RegionalStreetName` = @RegionalStreetName, `District` = @District, `RegionalDistrict` = @RegionalDistrict,
    `PostalCode` = @PostalCode, `POBox` = @POBox, `AdditionalNo` = @AdditionalNo,
    `LocationLat` = @LocationLat, `LocationLng` = @LocationLng, `LocationAccuracy` = @LocationAccuracy,
    `VendorId` = @VendorId, `AllowChangeSalesMan` = @AllowChangeSalesMan, `eInvoiceType` = @eInvoiceType, `PeppolEndpointId` = @PeppolEndpointId,
    `IsActive` = @IsActive, `UserIdModify` = @UserIdModify
WHERE `Id` = @Id;";

            // Returns false when no row carries this Id.
            return await ExecuteAsync(SqlQuery, model) > 0;
        }

        /// <summary>
        /// Deletes a Client by its ID asynchronously.
        /// </summary>
        /// <param name="id">Client ID.</param>
        /// <returns>True if deleted successfully.</returns>
        public async Task<bool> DeleteAsync(int id)
        {
            // Removes the row outright and returns false when no row matched.
            SqlQuery = "DELETE FROM `TblClient` WHERE `Id` = @Id;";
            return await ExecuteAsync(SqlQuery, new { Id = id }) > 0;
        }

        /// <summary>
        /// Toggles the active status of the Client.
        /// </summary>
        /// <param name="id">Client ID.</param>
        /// <param name="isActive">Active status to set.</param>
        /// <returns>True if status changed successfully.</returns>
        public async Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            SqlQuery = "UPDATE `TblClient` SET `IsActive` = @IsActive WHERE `Id` = @Id;";
            // The bool is bound as 1 or 0, the same values the IsActive filters elsewhere compare
            // against.
            return await ExecuteAsync(SqlQuery, new { Id = id, IsActive = isActive ? 1 : 0 }) > 0;
        }

        /// <summary>
        /// Validates and optimizes the Client model before saving (required name/country/city,
        /// unique client code and name, blank foreign keys to null, client-group/currency consistency).
        /// </summary>
        /// <param name="model">Client model to validate and optimize.</param>
        /// <returns>True if validation is successful.</returns>
        public async Task<bool> ValidateAndOptimizeModelAsync(Client model)
        {
            // The trimmed name is what gets checked, compared for uniqueness and stored, so "
            // Acme " becomes "Acme".
            model.ClientName = model?.ClientName?.Trim();

            if (string.IsNullOrWhiteSpace(model!.ClientName))
                throw new InvalidOperationException("Name is required.");

            // Country, city and client type ids must each be positive; 0 or any negative value
            // throws.
            if (model.CountryId <= 0)
                throw new InvalidOperationException("Country is required.");

            if (model.CityId <= 0)
                throw new InvalidOperationException("City is required.");

            if (model.ClientTypeId <= 0)
                throw new InvalidOperationException("Client type is invalid.");

            // Only a non-empty VAT number is trimmed; null stays null.
            if (!string.IsNullOrEmpty(model.VatRegNo))
                model.VatRegNo = model.VatRegNo.Trim();

            // A tax template is required only when the client is taxable.
            if (model.IsTaxable && model.TaxId < 1)
                throw new InvalidOperationException("Tax Template is required.");

            // An Id below 1 marks a new record, which needs UserIdAdd. Otherwise UserIdModify is
            // checked instead.
            if (model.Id < 1)
            {
                if (model.UserIdAdd < 1)
                    throw new InvalidOperationException("Invalid User!!!");
            }
            else
            {
                if (model.UserIdModify < 1)
                    throw new InvalidOperationException("Invalid User!!!");
            }

            if (!string.IsNullOrWhiteSpace(model.ClientCode))
            {
                // Codes must be unique within one TypeCode, so a customer and a vendor may share a
                // code. "Id <> @Id" excludes the row being saved, so an update that keeps its own
                // code passes.
                SqlQuery = @"SELECT COUNT(*) FROM `TblClient` WHERE `TypeCode`=@TypeCode AND `ClientCode` = @ClientCode AND `Id` <> @Id;";
                var codeExists = await ExecuteScalarAsync<int>(SqlQuery, new { model.TypeCode, model.ClientCode, model.Id });
                if (codeExists > 0)
                    throw new InvalidOperationException($"Client code '{model.ClientCode}' is already in use.");
            }

            // Names follow the same rule: unique per TypeCode, ignoring the row itself.
            SqlQuery = @"SELECT COUNT(*) FROM `TblClient` WHERE `TypeCode`=@TypeCode AND `ClientName` = @ClientName AND `Id` <> @Id;";
            var nameExists = await ExecuteScalarAsync<int>(SqlQuery, new { model.TypeCode, model.ClientName, model.Id });
            if (nameExists > 0)
                throw new InvalidOperationException($"Client name '{model.ClientName}' is already in use.");

            // Optimize blank FK values to null.
            if (model.DefaultPayModeId == 0) model.DefaultPayModeId = null;
            if (model.DefaultPayTermId == 0) model.DefaultPayTermId = null;
            if (model.DefaultSalesManId == 0) model.DefaultSalesManId = null;
            // A null group, including one that was just converted from 0, skips the group/currency
            // check below.
            if (model.ClientGroupId == 0) model.ClientGroupId = null;

            // The client-group/currency pairing is checked only for a new client or when the group or currency changed.
            if (model.ClientGroupId != null)
            {
                // Reads the stored group and currency so the rule only runs when the saved pairing
                // would change.
                SqlQuery = @"SELECT `ClientGroupId`, `CurrencyId` FROM `TblClient` WHERE `Id` = @Id;";
                // For a new client (Id 0 or below) nothing is read, so existing is null and the
                // rule always runs. An Id with no stored row behaves the same way.
                var existing = model.Id > 0 ? await GetDataSingleAsync<GroupAndCurrency>(SqlQuery, new { model.Id }) : null;

                // Example: stored group 4 with currency 1, saved as group 4 with currency 2, makes
                // the rule run. Saving group 4 with currency 1 again skips it.
                if (existing is null || existing.ClientGroupId != model.ClientGroupId || existing.CurrencyId != model.CurrencyId)
                {
                    // Opens a separate connection just for this check; the using declaration
                    // disposes it at the end of the block.
                    using var cn = DapperConnection();
                    // Passes the group id and this client as a single (Id, ClientName, CurrencyId)
                    // entry.
                    await FiscalApp.Lib.Helpers.ClientGroupCurrencyRule.EnsureAsync(cn, model.ClientGroupId.Value,
                        new[] { (model.Id, model.ClientName, model.CurrencyId) });
                }
            }

            // Always true when reached. Every failure leaves the method as an exception.
            return true;
        }

        /// <summary>Minimal row for ValidateAndOptimizeModelAsync's differs-from-current check.</summary>
        private sealed class GroupAndCurrency
        {
            /// <summary>
            /// Nullable, so a stored NULL group reads as null and counts as a change once the model
            /// carries a group.
            /// </summary>
            public int? ClientGroupId { get; set; }
            public int CurrencyId { get; set; }
        }
        #endregion Client

        #region Lookup


        /// <summary>
        /// Search for items asynchronously.
        /// </summary>
        /// <returns>List of items.</returns>
        public async Task<IEnumerable<Client>> SearchClientAsyncOld(string typeCode, string searchQuery, int limit)
        {
            // A blank query returns active clients of the type in Id order, capped at limit,
            // without country or city names.
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                var sqlNoSearch = @"
                SELECT *
                FROM TblClient
                WHERE IsActive = 1 AND TypeCode = @TypeCode
                ORDER BY Id ASC
                LIMIT @Limit;";

                return await GetDataListAsync<Client>(sqlNoSearch, new { TypeCode = typeCode, Limit = limit });
            }

            // The text is wrapped in % for a contains-match and is not trimmed. Any % or _ typed
            // by the user acts as a LIKE wildcard.
            var searchText = $"%{searchQuery}%";

            var sql = @"
            SELECT *
            FROM TblClient
            WHERE IsActive = 1 
              AND TypeCode = @TypeCode
              AND (ClientName LIKE @SearchText OR ClientCode LIKE @SearchText OR RegionalName LIKE @SearchText)
            ORDER BY ClientName ASC
            LIMIT @Limit;";

            return await GetDataListAsync<Client>(sql, new { TypeCode = typeCode, SearchText = searchText, Limit = limit });
        }

        /// <summary>
        /// Lookup for pickers: only active clients of the type, up to limit rows. Country and city
        /// names are LEFT JOINed, so clients without a matching country or city still appear. Phone
        /// is not searched here, unlike the grid filter.
        /// </summary>
        public async Task<IEnumerable<Client>> SearchClientAsync(string typeCode, string searchQuery, int limit)
        {
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                // With no search, rows come back in Id order; a search orders them by name
                // instead.
                var sqlNoSearch = @"
SELECT c.*, co.`Name` AS CountryName, co.`Code` AS CountryCode, ci.`Name` AS CityName
FROM `TblClient` c
LEFT JOIN `TblCountries` co ON c.`CountryId` = co.`Id`
LEFT JOIN `TblCities` ci ON c.`CityId` = ci.`Id`
WHERE c.`IsActive` = 1 AND c.`TypeCode` = @TypeCode
ORDER BY c.`Id` ASC
LIMIT @Limit;";

                return await GetDataListAsync<Client>(sqlNoSearch, new { TypeCode = typeCode, Limit = limit });
            }

            // Untrimmed and wrapped in %, so the match can occur anywhere in name, code or
            // regional name.
            var searchText = $"%{searchQuery}%";

            var sql = @"
SELECT c.*, co.`Name` AS CountryName, co.`Code` AS CountryCode, ci.`Name` AS CityName
FROM `TblClient` c
LEFT JOIN `TblCountries` co ON c.`CountryId` = co.`Id`
LEFT JOIN `TblCities` ci ON c.`CityId` = ci.`Id`
WHERE c.`IsActive` = 1
  AND c.`TypeCode` = @TypeCode
  AND (c.`ClientName` LIKE @SearchText OR c.`ClientCode` LIKE @SearchText OR c.`RegionalName` LIKE @SearchText)
ORDER BY c.`ClientName` ASC
LIMIT @Limit;";

            return await GetDataListAsync<Client>(sql, new { TypeCode = typeCode, SearchText = searchText, Limit = limit });
        }
        #endregion Lookup

        #region Customer Statement / Credit

        /// <summary>
        /// Customer statement. Open items are the open credit invoices and the opening balances, each net of the
        /// payments saved against it on non-cancelled payment vouchers, with a balance still due; the aging buckets
        /// every open item by how many days past its due date (or voucher date) it is. AvailableCredit is separate,
        /// not an open item itself - it's the customer's unallocated credit (TblCustomerCredit).
        /// </summary>
        public async Task<CustomerStatementResult> GetCustomerStatementAsync(int customerId)
        {
            // Any failure, including "not found", is rethrown as a plain Exception with the same
            // message and the original as InnerException. A caller catching
            // InvalidOperationException directly will therefore not catch it.
            try
            {
                SqlQuery = "SELECT `ClientName`, `ClientCode` FROM `TblClient` WHERE `Id` = @Id;";
                // Reading into a nullable tuple makes a missing customer come back as null, which
                // is turned into the error below.
                var customer = await GetDataSingleAsync<(string ClientName, string ClientCode)?>(SqlQuery, new { Id = customerId });
                if (customer is null) throw new InvalidOperationException("Customer not found.");

                // Credit invoices with the OpenStatus status, unioned with opening balances of
                // status 1, which have no due date. Paid amounts sum PayAmount only from payment
                // masters whose Status is not 3. Example: a 1,000 invoice with 300 and 200 on live
                // vouchers and 100 on a cancelled one shows AmountPaid 500 and BalanceDue 500.
                // Fully paid items drop out, and the ORDER BY sorts the combined union.
                SqlQuery = @"
SELECT i.`FullVchNo`, i.`VchDateTime`, i.`DueDate`, i.`TotalAmountWithTax` AS OriginalAmount,
       COALESCE(paid.`Amount`, 0) AS AmountPaid,
       (i.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) AS BalanceDue
FROM `TblInvoiceMaster` i
LEFT JOIN (
    SELECT d.`InvoiceId`, SUM(d.`PayAmount`) AS Amount FROM `TblCustomerPaymentDetail` d INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> 3 /* Cancelled */ WHERE d.`InvoiceId` IS NOT NULL GROUP BY d.`InvoiceId`
) paid ON paid.`InvoiceId` = i.`Id`
WHERE i.`CustomerId` = @CustomerId AND i.`Status` = @OpenStatus AND i.`InvoiceMode` = 2 /* Credit: a cash invoice is settled on the invoice */
  AND (i.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) > 0
UNION ALL
SELECT ob.`FullVchNo`, ob.`VchDateTime`, NULL AS DueDate, ob.`Amount` AS OriginalAmount,
       COALESCE(obpaid.`Amount`, 0) AS AmountPaid,
       (ob.`Amount` - COALESCE(obpaid.`Amount`, 0)) AS BalanceDue
FROM `TblCustomerOpeningBalance` ob
LEFT JOIN (
    SELECT d.`OpeningBalanceId`, SUM(d.`PayAmount`) AS Amount FROM `TblCustomerPaymentDetail` d INNER JOIN `TblCustomerPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> 3 /* Cancelled */ WHERE d.`OpeningBalanceId` IS NOT NULL GROUP BY d.`OpeningBalanceId`
) obpaid ON obpaid.`OpeningBalanceId` = ob.`Id`
WHERE ob.`CustomerId` = @CustomerId AND ob.`Status` = 1
  AND (ob.`Amount` - COALESCE(obpaid.`Amount`, 0)) > 0
ORDER BY VchDateTime ASC;";
                // OpenStatus is bound as 2 and applies only to the invoice half; the
                // opening-balance half has its status fixed in the SQL.
                var openItems = (await GetDataListAsync<StatementOpenItem>(SqlQuery, new { CustomerId = customerId, OpenStatus = 2 })).ToList();

                // DaysOverdue is computed from the local date at call time and is not stored.
                var today = DateTime.Today;
                var aging = new AgingBucket();
                foreach (var item in openItems)
                {
                    // Opening balances carry no due date, so they age from their voucher date.
                    var due = item.DueDate ?? item.VchDateTime;
                    // The time of day is dropped, so whole days count. An item due 36 days ago
                    // gets 36, and one due tomorrow gets -1.
                    item.DaysOverdue = (today - due.Date).Days;
                    // Boundaries: 0 or below is Current, 30 falls in 1-30, 31 in 31-60, 90 in
                    // 61-90 and 91 in Over90. The five buckets together always add up to
                    // TotalOutstanding.
                    if (item.DaysOverdue <= 0) aging.Current += item.BalanceDue;
                    else if (item.DaysOverdue <= 30) aging.Days1To30 += item.BalanceDue;
                    else if (item.DaysOverdue <= 60) aging.Days31To60 += item.BalanceDue;
                    else if (item.DaysOverdue <= 90) aging.Days61To90 += item.BalanceDue;
                    else aging.Over90 += item.BalanceDue;
                }

                // Unallocated credit is reported beside the open items and is not subtracted from
                // TotalOutstanding.
                SqlQuery = "SELECT COALESCE(SUM(`RemainingAmount`), 0) FROM `TblCustomerCredit` WHERE `CustomerId` = @CustomerId;";
                var availableCredit = await ExecuteScalarAsync<decimal>(SqlQuery, new { CustomerId = customerId });

                // TotalOutstanding is the sum of every open item's BalanceDue.
                return new CustomerStatementResult
                {
                    CustomerName = customer.Value.ClientName,
                    CustomerCode = customer.Value.ClientCode,
                    StatementDate = today,
                    OpenItems = openItems,
                    TotalOutstanding = openItems.Sum(i => i.BalanceDue),
                    AvailableCredit = availableCredit,
                    Aging = aging,
                };
            }
            catch (Exception ex)
            {
                // Keeps the original exception as InnerException for the caller.
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Vendor statement - mirrors GetCustomerStatementAsync (see that method's doc) over open bills
        /// (TblBillMaster) and vendor opening balances, with payments from TblVendorPaymentDetail and the
        /// available credit from TblVendorCredit.
        /// </summary>
        public async Task<VendorStatementResult> GetVendorStatementAsync(int vendorId)
        {
            // Same wrapping as the customer statement: failures surface as a plain Exception
            // carrying the original message.
            try
            {
                SqlQuery = "SELECT `ClientName`, `ClientCode` FROM `TblClient` WHERE `Id` = @Id;";
                // Vendors are read from the same TblClient table. The query does not check
                // TypeCode, so any client Id resolves.
                var vendor = await GetDataSingleAsync<(string ClientName, string ClientCode)?>(SqlQuery, new { Id = vendorId });
                if (vendor is null) throw new InvalidOperationException("Vendor not found.");

                // Unlike invoices, bills have no payment-mode filter, so every bill with the
                // OpenStatus status and a positive remaining balance is an open item. Cancelled
                // vendor vouchers (Status 3) are excluded from paid amounts.
                SqlQuery = @"
SELECT b.`FullVchNo`, b.`VchDateTime`, b.`DueDate`, b.`TotalAmountWithTax` AS OriginalAmount,
       COALESCE(paid.`Amount`, 0) AS AmountPaid,
       (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) AS BalanceDue
FROM `TblBillMaster` b
LEFT JOIN (
    SELECT d.`BillId`, SUM(d.`PayAmount`) AS Amount FROM `TblVendorPaymentDetail` d INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> 3 /* Cancelled */ WHERE d.`BillId` IS NOT NULL GROUP BY d.`BillId`
) paid ON paid.`BillId` = b.`Id`
WHERE b.`VendorId` = @VendorId AND b.`Status` = @OpenStatus
  AND (b.`TotalAmountWithTax` - COALESCE(paid.`Amount`, 0)) > 0
UNION ALL
SELECT ob.`FullVchNo`, ob.`VchDateTime`, NULL AS DueDate, ob.`Amount` AS OriginalAmount,
       COALESCE(obpaid.`Amount`, 0) AS AmountPaid,
       (ob.`Amount` - COALESCE(obpaid.`Amount`, 0)) AS BalanceDue
FROM `TblVendorOpeningBalance` ob
LEFT JOIN (
    SELECT d.`OpeningBalanceId`, SUM(d.`PayAmount`) AS Amount FROM `TblVendorPaymentDetail` d INNER JOIN `TblVendorPaymentMaster` pm ON pm.`Id` = d.`PaymentId` AND pm.`Status` <> 3 /* Cancelled */ WHERE d.`OpeningBalanceId` IS NOT NULL GROUP BY d.`OpeningBalanceId`
) obpaid ON obpaid.`OpeningBalanceId` = ob.`Id`
WHERE ob.`VendorId` = @VendorId AND ob.`Status` = 1
  AND (ob.`Amount` - COALESCE(obpaid.`Amount`, 0)) > 0
ORDER BY VchDateTime ASC;";
                // OpenStatus is bound as 2 here as well.
                var openItems = (await GetDataListAsync<StatementOpenItem>(SqlQuery, new { VendorId = vendorId, OpenStatus = 2 })).ToList();

                var today = DateTime.Today;
                var aging = new AgingBucket();
                foreach (var item in openItems)
                {
                    // Aging works exactly as in the customer statement, falling back to the
                    // voucher date for opening balances.
                    var due = item.DueDate ?? item.VchDateTime;
                    item.DaysOverdue = (today - due.Date).Days;
                    if (item.DaysOverdue <= 0) aging.Current += item.BalanceDue;
                    else if (item.DaysOverdue <= 30) aging.Days1To30 += item.BalanceDue;
                    else if (item.DaysOverdue <= 60) aging.Days31To60 += item.BalanceDue;
                    else if (item.DaysOverdue <= 90) aging.Days61To90 += item.BalanceDue;
                    else aging.Over90 += item.BalanceDue;
                }

                // Remaining vendor credit is summed separately and reported as AvailableCredit.
                SqlQuery = "SELECT COALESCE(SUM(`RemainingAmount`), 0) FROM `TblVendorCredit` WHERE `VendorId` = @VendorId;";
                var availableCredit = await ExecuteScalarAsync<decimal>(SqlQuery, new { VendorId = vendorId });

                return new VendorStatementResult
                {
                    VendorName = vendor.Value.ClientName,
                    VendorCode = vendor.Value.ClientCode,
                    StatementDate = today,
                    OpenItems = openItems,
                    TotalOutstanding = openItems.Sum(i => i.BalanceDue),
                    AvailableCredit = availableCredit,
                    Aging = aging,
                };
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex);
            }
        }
        #endregion Customer Statement / Credit

        #region Van Sales

        /// <summary>Quick customer creation from the Van Sale screen, tagging the new client to the salesman's route.</summary>
        /// <remarks>Customer (TypeCode 'C') with the tenant company's country and base currency and the first city found; its code is the next "VAN-" number.</remarks>
        public async Task<int> AddFromVanAsync(AddClientFromVanRequest request)
        {
            // The create right is checked before any data is read or written.
            await EnsureCreateRightAsync(request.UserIdAdd, AppActivity.CLIENTS, "customers");
            // This path skips ValidateAndOptimizeModelAsync, so only the name is required and no
            // uniqueness checks run.
            if (string.IsNullOrWhiteSpace(request.ClientName))
                throw new InvalidOperationException("Customer name is required.");

            using var cn = DapperConnection();
            // The connection must be open before BeginTransaction can be called.
            if (cn.State == ConnectionState.Closed) cn.Open();
            // Every following command passes this transaction, so the client, its route stop and
            // the log entry commit or roll back together.
            using var transaction = cn.BeginTransaction();
            try
            {
                // The first tenant company row, taken without any ordering, supplies the country
                // and the base currency.
                SqlQuery = "SELECT * FROM TblTenantCompany LIMIT 1;";
                var company = await cn.QuerySingleOrDefaultAsync<TenantCompany>(SqlQuery, transaction: transaction)
                               ?? throw new InvalidOperationException("Tenant company data not found.");
                // The first city row, taken without any ordering, is used as the city.
                SqlQuery = "SELECT `Id` FROM `TblCities` LIMIT 1;";
                int firstCityId = await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction);

                // SUBSTRING from position 5 skips the four characters "VAN-". So "VAN-000041"
                // yields 41, and the highest such number among customers is taken.
                SqlQuery = "SELECT COALESCE(MAX(CAST(SUBSTRING(`ClientCode`, 5) AS UNSIGNED)), 0) FROM `TblClient` WHERE `TypeCode` = 'C' AND `ClientCode` LIKE 'VAN-%';";
                int vanCount = await cn.ExecuteScalarAsync<int>(SqlQuery, transaction: transaction);
                // D6 pads the next number to six digits, so 41 gives "VAN-000042". Past 999999 the
                // code grows to seven digits. ClientCodeId and ClientTypeId are not set by this
                // path.
                var clientCode = $"VAN-{vanCount + 1:D6}";

                // TypeCode is fixed to 'C', and IsActive, AllowCashInvoice and AllowCreditInvoice
                // are all set to 1.
                SqlQuery = @"
INSERT INTO `TblClient`
(`TypeCode`, `ClientCode`, `ClientName`, `PhoneNo`, `BillAddress`, `CountryId`, `CityId`, `CurrencyId`,
 `LocationLat`, `LocationLng`, `LocationAccuracy`, `IsActive`, `AllowCashInvoice`, `AllowCreditInvoice`, `UserIdAdd`)
VALUES
('C', @ClientCode, @ClientName, @PhoneNo, @BillAddress, @CountryId, @CityId, @CurrencyId,
 @LocationLat, @LocationLng, @LocationAccuracy, 1, 1, 1, @UserIdAdd);
SELECT LAST_INSERT_ID();";
                // LAST_INSERT_ID in the same command returns the new client's Id.
                int newClientId = await cn.ExecuteScalarAsync<int>(SqlQuery, new
                {
                    ClientCode = clientCode,
                    request.ClientName,
                    request.PhoneNo,
                    request.BillAddress,
                    CountryId = company.CountryId,
                    CityId = firstCityId,
                    CurrencyId = company.BaseCurrencyId,
                    request.LocationLat,
                    request.LocationLng,
                    request.LocationAccuracy,
                    request.UserIdAdd
                }, transaction);

                // Tag to the route the salesman named at this visit, at the end of its stop list.
                if (request.RouteId is > 0)
                {
                    // The new stop goes at the end of the route. A route with stops 1 to 5 gives
                    // 6, and an empty route gives 1.
                    SqlQuery = "SELECT COALESCE(MAX(`VisitOrder`), 0) + 1 FROM `TblRouteCustomer` WHERE `RouteId` = @RouteId;";
                    int nextOrder = await cn.ExecuteScalarAsync<int>(SqlQuery, new { request.RouteId }, transaction);
                    SqlQuery = "INSERT INTO `TblRouteCustomer` (`RouteId`, `CustomerId`, `VisitOrder`) VALUES (@RouteId, @CustomerId, @VisitOrder);";
                    await cn.ExecuteAsync(SqlQuery, new { RouteId = request.RouteId, CustomerId = newClientId, VisitOrder = nextOrder }, transaction);
                }

                // The log entry is written inside the same transaction, so if logging fails the
                // new customer is rolled back too.
                await FiscalApp.Lib.Helpers.ActivityLogHelper.LogAsync(cn, transaction, "Client", newClientId, "Created", $"Customer '{request.ClientName}' added from Van Sale.", request.UserIdAdd);
                // Commits only after the insert, the optional route stop and the log entry have
                // all succeeded.
                transaction.Commit();
                return newClientId;
            }
            catch (Exception ex)
            {
                // Rolls back all work done so far, then rethrows with the original exception kept
                // as InnerException.
                transaction.Rollback();
                throw new Exception(ex.Message, ex);
            }
        }

        #endregion Van Sales
    }
}
