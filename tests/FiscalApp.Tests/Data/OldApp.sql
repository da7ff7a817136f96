-- OldApp.sql: a sample database of the OLD application (the SQL Server desktop "Fiscal" app) for
-- FiscalMigrationTool (001), written for MariaDB. Load it into an empty MariaDB database, e.g.
--     mariadb -h127.0.0.1 -ufiscal -pfiscal oldapp_x < OldApp.sql
-- then point the tool at the SQL Server stand-in (stubs/SqlServerStandIn), which hands the tool's T-SQL to
-- that database: server "127.0.0.1,14330", SQL login fiscal/fiscal, database oldapp_x.
--
-- Only the tables and columns the tool reads (notes/migration-tool.md section 5), typed the way its reads
-- convert them: bit columns TINYINT(1), TblPaymentMode.Active INT, signed INT ids, DECIMAL amounts,
-- DATETIME dates, FLOAT quantities as DOUBLE. TblAccountLedgerBook.TrId (not read by the tool) ties the
-- ledger lines to their TblTranMas row, as TblAccountBalance.TrId does.
--
-- Two companies:
--   1 "Al Noor Office Supplies Co." - the full sample. Every stage runs without errors; in each stage one
--     row trips a check that only warns, renames or skips (marked CHECK below).
--   2 "Al Noor Packaging (Dammam)" - a small second company. Its Accounts stage stops the run: four
--     accounts whose parent never resolves (missing, in company 1, or a cycle). It has no AccRec/AccPay
--     default accounts, so the customer and vendor balance job refuses it.
--
-- Company 1 as at the closing date 2024-12-31 (TrId 20 is dated 2025-01-10, so it joins in only for a
-- later closing date; TrId 19 is a draft):
--   Customers (AccRec 1200, ledger): C001 495.00; C002 1,011.25 (the cache says 1,811.25); C003 0.00 in
--     the ledger but -800.00 in the cache (flagged); V003 230.00 on receivables (vendor: flagged); C004 nets
--     to zero (left out); 100.00 on the account with no client. Account total 1,836.25.
--   Vendors (AccPay 2100): V001 1,692.00; V002 4,485.00; V003 460.00. Account total 6,637.00.
--   Accounts (TblAccountBalance, IsGroup = 0): Cash in Hand 19,413.00 (ledger 19,563.00), Al Rajhi Bank
--     161,800.00, VAT Recoverable 1,404.00, VAT Collected -551.25, Paid-up Capital -200,000.00, Office
--     Furniture 5,000.00 (general); Sales -3,475.00, Misc Income -300.00, Cost of Sales 1,980.00, Shop Rent
--     12,000.00, Stationery Used 550.00 (ledger 400.00) (profit and loss); Customers Control 1,836.25,
--     Suppliers Control -6,637.00, Stock in Hand 6,980.00 (come from the other two jobs). Sum = 0.
--   Stock (posted, IncreaseInv +1/-1, quantity x pack, average receipt cost), value 6,980.00 = Stock in Hand:
--     Riyadh: ITM-001 160 @18, ITM-002 400 @0.80, ITM-005 10 @35, ITM-007 30 @10, ITM-006 15 @22 (no base
--     unit), SRV-001 2 @0 (service); Jeddah: ITM-001 50 @18, ITM-003 15 @150, ITM-007 -35 @10 (negative).
--
-- Who trips which check (the code that makes it):
--   Accounts      Id 19 (AccTypeId 99) is not read: AccountMigrator "[AccTypeId]!=99", and the status count.
--                 Id 18 comes before its parent Id 21: inserted on the second pass (AccountMigrator passes).
--                 Id 3 "Cash in Hand" has the name of the standard chart's 110001: mapped to it, counted as
--                 Reused (ExistingRecords, "Accounts" K1 = AccName) when the new company has that chart.
--                 Company 2: Ids 103 (parent 999 missing), 104 (parent 2 is in company 1), 105/106 (a cycle)
--                 -> "could not resolve ParentId ... parent missing, not in this CompanyId, or a cycle".
--   PaymentModes  Id 4: PayAccIdCustomer 19 was never migrated -> DefAccId NULL (TryResolveAsync); TypeId 9 has
--                 no TblPaymentModeType row -> IsCash false. Id 3: Active NULL -> 1. Id 1 "Cash" is Reused
--                 when the new company has its default "Cash" mode.
--   TaxTemplates  Id 4: PayableAccId 102 belongs to company 2 -> PayableAccId NULL. Id 3: TaxRate NULL -> 0.
--   Units         UOM 3 "CTN" repeats UOM 2's code -> inserted as "CTN(3)", Renamed (UnitMigrator CodeExistsSql).
--                 UOM 1 "PCS" is Reused when the new company has its default PCS unit.
--   ItemCategory  ID 4 "Paper Products" repeats ID 1 -> "Paper Products(4)", Renamed (NameExistsSql).
--   ClientGroup   Id 4 "Schools" repeats Id 1 -> "Schools(4)", Renamed (NameExistsSql).
--   Clients       Id 3: ClientGroupId 5 is company 2's group -> inserted without a group (TryResolveAsync).
--                 Id 6: CreditCustomerType NULL -> 0 (none).
--   Items         ITEM_ID 5: TYPE_ID 3 is not in GetTypeId's map -> TrackedGood (2).
--                 ITEM_ID 9 (asset, TYPE_ID 5) -> FixedAsset (4), its TrackingMethod NULL -> 1 (none);
--                 ITEM_ID 10 (part, TYPE_ID 7) -> Inventory (2).
--                 ITEM_ID 6: P_UOM 6 is company 2's unit -> BaseUnitId NULL.
--   ItemUnits     ITEM_ID 6 / UOM_ID 6: "unit was not migrated" -> Skipped. ITEM_ID 5 / UOM_ID 1: PACK NULL -> 1.
--   Customer and vendor balances (ClientOpeningBalanceMigrator): TrId 13 (header on C003, ledger line on
--                 C002) -> C002's cache differs (CacheDisagrees) and C003 is "Zero in the ledger, but the old
--                 balance cache shows a balance"; TrId 14 -> V003 "Vendor with a receivable balance"; TrId 15
--                 -> 100.00 not linked to any client; C004 nets to zero -> not listed.
--   Account balances (AccountOpeningBalanceMigrator): TrId 17 is voided in the ledger (Active = 0) but still
--                 in TblAccountBalance -> Cash in Hand and Stationery Used show LedgerMismatch. The IsGroup = 1
--                 roll-up rows of TrId 1 are left out (b.IsGroup = 0).
--   Opening stock (OpeningStockMigrator): ITM-007 in Jeddah is negative; SRV-001 is a service ("doesn't
--                 keep stock"); ITM-006 "has no base unit"; TrId 19 (Posted = 0), TrId 20 (after closing) and
--                 TrId 11's IncreaseInv 0 line are not counted; Pack 0 and Pack NULL count as 1.

SET NAMES utf8mb4;

DROP TABLE IF EXISTS TblCompany, TblBranch, TblAccountTypes, TblAccount, TblPreference_DefaultAccounts,
    TblPaymentModeType, TblPaymentMode, TblTaxTemplates, TblUOM, TblItemCategory, TblClientGroup, TblClients,
    TblItems, TblItemUOM, TblTranMas, TblAccountBalance, TblAccountLedgerBook, TblItemTranDtl;

CREATE TABLE TblCompany (
    CompanyId INT NOT NULL PRIMARY KEY,
    CompanyName VARCHAR(150) NOT NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblBranch (
    Id INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    BrName VARCHAR(100) NOT NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblAccountTypes (
    Id INT NOT NULL PRIMARY KEY,
    TypeName VARCHAR(50) NOT NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblAccount (
    Id INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    ParentId INT NULL,                    -- 0 or NULL: top level
    AccountLevel INT NOT NULL,
    AccTypeId INT NOT NULL,               -- 99: non-posting, not migrated
    AccNumber VARCHAR(50) NOT NULL,
    AccName VARCHAR(150) NOT NULL,
    LocalName VARCHAR(150) NULL,
    Description VARCHAR(250) NULL,
    FullPathName VARCHAR(500) NULL,
    Note VARCHAR(250) NULL,
    Freeze TINYINT(1) NOT NULL DEFAULT 0,
    Active TINYINT(1) NOT NULL DEFAULT 1,
    OpBalTrId INT NULL,
    IsGroup TINYINT(1) NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblPreference_DefaultAccounts (
    CompanyId INT NOT NULL,
    TypeName VARCHAR(50) NOT NULL,
    DefAccId INT NOT NULL,
    PRIMARY KEY (CompanyId, TypeName)
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblPaymentModeType (
    Id INT NOT NULL PRIMARY KEY,
    TypeName VARCHAR(50) NOT NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblPaymentMode (
    Id INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    ModeName VARCHAR(100) NOT NULL,
    PayAccIdCustomer INT NULL,
    Active INT NULL,                      -- an int in the old app, not a bit
    TypeId INT NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblTaxTemplates (
    Id INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    TaxName VARCHAR(100) NOT NULL,
    TaxDescription VARCHAR(250) NULL,
    TaxType INT NULL,                     -- 0 none, 1 exclusive, 2 inclusive
    TaxRate DECIMAL(18,4) NULL,
    RecevableAccId INT NULL,
    PayableAccId INT NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblUOM (
    UOM_ID INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    UOM_CODE VARCHAR(20) NOT NULL,
    UOM_NAME VARCHAR(100) NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblItemCategory (
    ID INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    NAME VARCHAR(150) NOT NULL,
    DESCRIPTION VARCHAR(250) NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblClientGroup (
    Id INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    Name VARCHAR(150) NOT NULL,
    IsActive TINYINT(1) NOT NULL DEFAULT 1
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblClients (
    Id INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    ClientCodeId INT NULL,
    ClientCode VARCHAR(50) NULL,
    Type CHAR(1) NOT NULL,                -- C customer, V vendor
    ClientTypeId INT NULL,
    ClientName VARCHAR(150) NOT NULL,
    SecondName VARCHAR(150) NULL,
    CompanyName VARCHAR(150) NULL,
    Contact VARCHAR(150) NULL,
    PhoneNo VARCHAR(50) NULL,
    Email VARCHAR(150) NULL,
    WebAddr VARCHAR(200) NULL,
    BillAddress VARCHAR(500) NULL,
    ShipAddress VARCHAR(500) NULL,
    VatRegNo VARCHAR(50) NULL,
    PayModeId INT NULL,
    PayTermId INT NULL,
    SalesManId INT NULL,
    AccountNo VARCHAR(50) NULL,
    CreditLimit DECIMAL(18,4) NULL,
    TaxTemplateId INT NULL,
    PriceListId INT NULL,
    Active TINYINT(1) NOT NULL DEFAULT 1,
    LocationLat DECIMAL(10,7) NULL,
    LocationLng DECIMAL(10,7) NULL,
    LocationAccuracy DECIMAL(10,2) NULL,
    BuildingNo VARCHAR(20) NULL,
    StreetName VARCHAR(150) NULL,
    District VARCHAR(150) NULL,
    CountryId INT NULL,
    CityId INT NULL,
    PostalCode VARCHAR(20) NULL,
    AdditionalNo VARCHAR(20) NULL,
    VendorId INT NULL,
    AccountantName VARCHAR(150) NULL,
    POBox VARCHAR(20) NULL,
    AllowChangeSalesMan TINYINT(1) NOT NULL DEFAULT 1,
    IsTaxable TINYINT(1) NOT NULL DEFAULT 1,
    MaxDiscountPercentage DECIMAL(18,4) NULL,
    DateTimeAdd DATETIME NULL,
    DateTimeModify DATETIME NULL,
    AllowInvoice TINYINT(1) NOT NULL DEFAULT 1,
    AllowCashSale TINYINT(1) NOT NULL DEFAULT 1,
    CreditCustomerType INT NULL,
    MinDiscountPercentage DECIMAL(18,4) NULL,
    CreditInvoiceLimit DECIMAL(18,4) NULL,
    RetentionPercentage DECIMAL(18,4) NULL,
    ClientGroupId INT NULL,
    eInvoiceType INT NULL                 -- 1 B2B, 2 B2C
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblItems (
    ITEM_ID INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    ITEM_CODE VARCHAR(50) NOT NULL,
    ITEM_PART_NUMBER VARCHAR(100) NULL,
    ITEM_NAME VARCHAR(250) NOT NULL,
    LOCAL_NAME VARCHAR(250) NULL,
    SALE_DESC VARCHAR(500) NULL,
    BAR_CODE VARCHAR(100) NULL,
    ITEM_BRAND VARCHAR(100) NULL,
    ITEM_BRAND_MODEL VARCHAR(100) NULL,
    ITEM_BRAND_MAKE_YEAR INT NULL,
    ITEM_COST DECIMAL(18,4) NULL,
    SELL_PRICE DECIMAL(18,4) NULL,
    CAT_ID INT NULL,
    TYPE_ID INT NULL,                     -- 1 service, 2 product, 5 asset, 7 part
    P_UOM INT NULL,
    HAS_MULTI_UNITS TINYINT(1) NOT NULL DEFAULT 0,
    DEF_UOM_PURC INT NULL,
    DEF_UOM_SALE INT NULL,
    DEF_UOM_PRODUCTION INT NULL,
    PREF_CLIENT_ID INT NULL,
    ACC_CODE_ASSET INT NULL,              -- TblAccount.Id
    ACC_CODE_INCOME INT NULL,
    ACC_CODE_COGS INT NULL,
    ACC_CODE_PRODUCTION INT NULL,
    ACC_CODE_CONSUMPTION INT NULL,
    ACC_CODE_DEPRECIATION INT NULL,
    TAX_TEMPLATE_ID INT NULL,
    TAX_TEMPLATE_ID_READONLY INT NULL,
    TAX_TEMPLATE_ID_PURCHASE INT NULL,
    TAX_TEMPLATE_ID_PURCHASE_READONLY INT NULL,
    ACTIVE TINYINT(1) NOT NULL DEFAULT 1,
    ReorderLevel DECIMAL(18,4) NULL,
    RackPosition VARCHAR(100) NULL,
    TrackingMethod INT NULL,              -- 1 none, 2 batch
    DefaultExpiryDayCount INT NULL,
    DefaultBestBeforeDayCount INT NULL,
    DefaultAlertDayCount INT NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblItemUOM (
    ITEM_ID INT NOT NULL,
    UOM_ID INT NOT NULL,
    PACK DECIMAL(18,4) NULL,              -- base units in one of this unit
    PRICE DECIMAL(18,4) NULL,
    BARCODE VARCHAR(100) NULL,
    PRIMARY KEY (ITEM_ID, UOM_ID)
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblTranMas (
    TrId INT NOT NULL PRIMARY KEY,
    CompanyId INT NOT NULL,
    BranchId INT NOT NULL,
    ClientId INT NULL,
    VchDate DATETIME NOT NULL,
    Posted TINYINT(1) NOT NULL DEFAULT 1
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblAccountBalance (           -- the old app's balance cache: one row per account per transaction
    TrId INT NOT NULL,
    AccId INT NOT NULL,
    CompanyId INT NOT NULL,
    IsGroup TINYINT(1) NOT NULL DEFAULT 0,  -- 1: roll-up onto a group account
    VchDate DATETIME NOT NULL,
    DrBalance DECIMAL(18,4) NULL,
    CrBalance DECIMAL(18,4) NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblAccountLedgerBook (        -- the voucher ledger: ParentAccountId is the account posted to
    TrId INT NOT NULL,
    CompanyId INT NOT NULL,
    ParentAccountId INT NOT NULL,
    ClientId INT NULL,
    DrAmount DECIMAL(18,4) NULL,
    CrAmount DECIMAL(18,4) NULL,
    Active TINYINT(1) NOT NULL DEFAULT 1,
    VchDate DATETIME NOT NULL
) DEFAULT CHARSET=utf8mb4;
CREATE TABLE TblItemTranDtl (
    TrId INT NOT NULL,
    ItemId INT NOT NULL,
    IncreaseInv SMALLINT NOT NULL,        -- 1 receipt, -1 issue, 0 no stock move
    QtyReceived DOUBLE NULL,
    Pack DOUBLE NULL,                     -- 0 or NULL counts as 1
    Cost DECIMAL(18,4) NULL               -- per base unit
) DEFAULT CHARSET=utf8mb4;

INSERT INTO TblCompany (CompanyId, CompanyName) VALUES
  (1, 'Al Noor Office Supplies Co.'),
  (2, 'Al Noor Packaging (Dammam)');

INSERT INTO TblBranch (Id, CompanyId, BrName) VALUES
  (1, 1, 'Riyadh Main'),
  (2, 1, 'Jeddah'),
  (3, 2, 'Dammam');

INSERT INTO TblAccountTypes (Id, TypeName) VALUES
  (1, 'Accounts Payable'),
  (2, 'Accounts Receivable'),
  (3, 'Capital / Equity'),
  (5, 'Cost of Goods Sold'),
  (7, 'Expense'),
  (8, 'Fixed Asset'),
  (9, 'Income'),
  (12, 'Other Current Asset'),
  (13, 'Other Current Liability'),
  (15, 'Other Income'),
  (16, 'Bank'),
  (99, 'Non-posting');

-- Roots: ParentId NULL (Id 1, 101) or 0 (the others). Company 1's tree: 1 > 2 > {3, 4}; 1 > {5, 6, 7, 22}; 8 > {9, 10};
-- 11 > 12; 13 > {14, 15}; 16 > {17, 20, 21}; 21 > 18.
INSERT INTO TblAccount (Id, CompanyId, ParentId, AccountLevel, AccTypeId, AccNumber, AccName, LocalName, Description, FullPathName, Note, Freeze, Active, OpBalTrId, IsGroup) VALUES
  (1, 1, NULL, 1, 12, '1000', 'Assets', 'الأصول', NULL, 'Assets', NULL, 0, 1, NULL, 1),
  (2, 1, 1, 2, 16, '1100', 'Cash & Bank Accounts', 'النقدية والبنوك', NULL, 'Assets > Cash & Bank Accounts', NULL, 0, 1, NULL, 1),
  (3, 1, 2, 3, 16, '1110', 'Cash in Hand', 'الصندوق', 'Main till', 'Assets > Cash & Bank Accounts > Cash in Hand', NULL, 0, 1, NULL, 0),  -- CHECK Accounts: same name as the standard chart's 110001 -> Reused
  (4, 1, 2, 3, 16, '1120', 'Al Rajhi Bank', 'مصرف الراجحي', 'Current account', 'Assets > Cash & Bank Accounts > Al Rajhi Bank', NULL, 0, 1, NULL, 0),
  (5, 1, 1, 2, 2, '1200', 'Customers Control', 'العملاء', NULL, 'Assets > Customers Control', NULL, 0, 1, NULL, 0),
  (6, 1, 1, 2, 12, '1300', 'Stock in Hand', 'المخزون', NULL, 'Assets > Stock in Hand', NULL, 0, 1, NULL, 0),
  (7, 1, 1, 2, 12, '1400', 'VAT Recoverable', NULL, NULL, 'Assets > VAT Recoverable', NULL, 0, 1, NULL, 0),
  (8, 1, 0, 1, 13, '2000', 'Liabilities', 'الخصوم', NULL, 'Liabilities', NULL, 0, 1, NULL, 1),
  (9, 1, 8, 2, 1, '2100', 'Suppliers Control', 'الموردون', NULL, 'Liabilities > Suppliers Control', NULL, 0, 1, NULL, 0),
  (10, 1, 8, 2, 13, '2200', 'VAT Collected', NULL, NULL, 'Liabilities > VAT Collected', NULL, 0, 1, NULL, 0),
  (11, 1, 0, 1, 3, '3000', 'Owners Equity', 'حقوق الملكية', NULL, 'Owners Equity', NULL, 0, 1, NULL, 1),
  (12, 1, 11, 2, 3, '3100', 'Paid-up Capital', 'رأس المال', NULL, 'Owners Equity > Paid-up Capital', NULL, 0, 1, 1, 0),
  (13, 1, 0, 1, 9, '4000', 'Revenue', 'الإيرادات', NULL, 'Revenue', NULL, 0, 1, NULL, 1),
  (14, 1, 13, 2, 9, '4100', 'Sales of Goods', 'المبيعات', NULL, 'Revenue > Sales of Goods', NULL, 0, 1, NULL, 0),
  (15, 1, 13, 2, 15, '4200', 'Miscellaneous Income', NULL, NULL, 'Revenue > Miscellaneous Income', NULL, 0, 1, NULL, 0),
  (16, 1, 0, 1, 7, '5000', 'Costs and Expenses', 'المصروفات', NULL, 'Costs and Expenses', NULL, 0, 1, NULL, 1),
  (17, 1, 16, 2, 5, '5100', 'Cost of Sales - Goods', 'تكلفة المبيعات', NULL, 'Costs and Expenses > Cost of Sales - Goods', NULL, 0, 1, NULL, 0),
  (18, 1, 21, 3, 7, '5310', 'Shop Rent', 'إيجار المحل', NULL, 'Costs and Expenses > Premises Expenses > Shop Rent', NULL, 0, 1, NULL, 0),  -- CHECK Accounts: parent 21 comes later -> inserted on the second pass
  (19, 1, 0, 1, 99, '9000', 'Memo - Bank Guarantees', NULL, 'Off-balance memo account', 'Memo - Bank Guarantees', NULL, 1, 1, NULL, 0),  -- CHECK Accounts: AccTypeId 99 -> not read (Freeze = 1)
  (20, 1, 16, 2, 7, '5200', 'Stationery Used', NULL, NULL, 'Costs and Expenses > Stationery Used', 'Office use', 0, 1, NULL, 0),
  (21, 1, 16, 2, 7, '5300', 'Premises Expenses', NULL, NULL, 'Costs and Expenses > Premises Expenses', NULL, 0, 1, NULL, 1),
  (22, 1, 1, 2, 8, '1500', 'Office Furniture', 'الأثاث المكتبي', NULL, 'Assets > Office Furniture', NULL, 0, 1, NULL, 0),
  (101, 2, NULL, 1, 12, '1000', 'Assets', NULL, NULL, 'Assets', NULL, 0, 1, NULL, 1),
  (102, 2, 101, 2, 16, '1110', 'Cash Box', NULL, NULL, 'Assets > Cash Box', NULL, 0, 1, NULL, 0),
  (103, 2, 999, 2, 12, '1900', 'Suspense', NULL, NULL, 'Suspense', NULL, 0, 1, NULL, 0),  -- CHECK Accounts (company 2): parent 999 does not exist -> error
  (104, 2, 2, 2, 12, '1910', 'Loan to Sister Company', NULL, NULL, 'Loan to Sister Company', NULL, 0, 1, NULL, 0),  -- CHECK Accounts (company 2): parent 2 is company 1's -> error
  (105, 2, 106, 2, 12, '1950', 'Deposits A', NULL, NULL, 'Deposits A', NULL, 0, 1, NULL, 0),  -- CHECK Accounts (company 2): 105 <-> 106 cycle -> error
  (106, 2, 105, 2, 12, '1960', 'Deposits B', NULL, NULL, 'Deposits B', NULL, 0, 1, NULL, 0),  -- CHECK Accounts (company 2): 105 <-> 106 cycle -> error
  (107, 2, 0, 1, 3, '3100', 'Partners Capital', NULL, NULL, 'Partners Capital', NULL, 0, 1, NULL, 0),
  (108, 2, 101, 2, 12, '1300', 'Stock', NULL, NULL, 'Assets > Stock', NULL, 0, 1, NULL, 0);

-- Read as AccRec / AccPay / Asset; the others are there to be filtered out by TypeName.
INSERT INTO TblPreference_DefaultAccounts (CompanyId, TypeName, DefAccId) VALUES
  (1, 'AccRec', 5),
  (1, 'AccPay', 9),
  (1, 'Asset', 6),
  (1, 'Cash', 3),
  (1, 'Sales', 14),
  (1, 'Cogs', 17),
  (2, 'Asset', 108),  -- CHECK (company 2): no AccRec / AccPay -> the customer and vendor balance job refuses it
  (2, 'Cash', 102);

INSERT INTO TblPaymentModeType (Id, TypeName) VALUES
  (1, 'Cash'),
  (2, 'Bank'),
  (3, 'Card'),
  (4, 'Cheque');

INSERT INTO TblPaymentMode (Id, CompanyId, ModeName, PayAccIdCustomer, Active, TypeId) VALUES
  (1, 1, 'Cash', 3, 1, 1),  -- Reused when the new company has its default Cash mode
  (2, 1, 'Al Rajhi Transfer', 4, 1, 2),
  (3, 1, 'Mada Card', 4, NULL, 3),  -- CHECK PaymentModes: Active NULL -> 1
  (4, 1, 'Bank Guarantee', 19, 0, 9),  -- CHECK PaymentModes: account 19 not migrated -> DefAccId NULL; TypeId 9 unknown -> IsCash 0
  (5, 2, 'Cash', 102, 1, 1);

INSERT INTO TblTaxTemplates (Id, CompanyId, TaxName, TaxDescription, TaxType, TaxRate, RecevableAccId, PayableAccId) VALUES
  (1, 1, 'Standard VAT 15%', 'VAT 15% added to the price', 1, 15.0000, 7, 10),
  (2, 1, 'Standard VAT 15% Incl.', 'Price includes VAT 15%', 2, 15.0000, 7, 10),
  (3, 1, 'Zero Rated Exports', NULL, 1, NULL, NULL, NULL),  -- CHECK TaxTemplates: TaxRate NULL -> 0
  (4, 1, 'Withholding Tax 5%', 'On services from non-residents', 0, 5.0000, 7, 102),  -- CHECK TaxTemplates: PayableAccId 102 is company 2's -> NULL
  (5, 2, 'VAT 15%', NULL, 1, 15.0000, NULL, NULL);

INSERT INTO TblUOM (UOM_ID, CompanyId, UOM_CODE, UOM_NAME) VALUES
  (1, 1, 'PCS', 'Piece'),  -- Reused when the new company has its default PCS unit
  (2, 1, 'CTN', 'Carton'),
  (3, 1, 'CTN', 'Carton of 12'),  -- CHECK Units: code CTN again -> inserted as CTN(3), Renamed
  (4, 1, 'REAM', 'Ream'),
  (5, 1, 'HR', 'Hour'),
  (6, 2, 'PCS', 'Piece'),
  (7, 2, 'BAG', 'Bag');

INSERT INTO TblItemCategory (ID, CompanyId, NAME, DESCRIPTION) VALUES
  (1, 1, 'Paper Products', 'Copy paper, notebooks'),
  (2, 1, 'Writing Instruments', 'Pens, markers'),
  (3, 1, 'Printer Supplies', 'Toner and ink'),
  (4, 1, 'Paper Products', 'Entered twice in the old app'),  -- CHECK ItemCategory: name again -> Paper Products(4), Renamed
  (5, 1, 'Services', NULL),
  (6, 2, 'Packaging', NULL);

INSERT INTO TblClientGroup (Id, CompanyId, Name, IsActive) VALUES
  (1, 1, 'Schools', 1),
  (2, 1, 'Healthcare', 1),
  (3, 1, 'Local Suppliers', 1),
  (4, 1, 'Schools', 0),  -- CHECK ClientGroup: name again -> Schools(4), Renamed
  (5, 2, 'Wholesale', 1);

INSERT INTO TblClients (Id, CompanyId, ClientCodeId, ClientCode, Type, ClientTypeId, ClientName, SecondName, CompanyName, Contact, PhoneNo, Email, WebAddr, BillAddress, ShipAddress, VatRegNo, PayModeId, PayTermId, SalesManId, AccountNo, CreditLimit, TaxTemplateId, PriceListId, Active, LocationLat, LocationLng, LocationAccuracy, BuildingNo, StreetName, District, CountryId, CityId, PostalCode, AdditionalNo, VendorId, AccountantName, POBox, AllowChangeSalesMan, IsTaxable, MaxDiscountPercentage, DateTimeAdd, DateTimeModify, AllowInvoice, AllowCashSale, CreditCustomerType, MinDiscountPercentage, CreditInvoiceLimit, RetentionPercentage, ClientGroupId, eInvoiceType) VALUES
  (1, 1, 1, 'C001', 'C', 4, 'Al Salam School', 'مدارس السلام', 'Al Salam Schools Co.', 'Khalid Al Otaibi', '+966 11 400 1001', 'accounts@alsalam.example', 'alsalam.example', 'King Fahd Road, Al Olaya', 'King Fahd Road, Al Olaya', '300000000100003', 1, 3, NULL, NULL, 5000, 1, NULL, 1, 24.7136, 46.6753, 15.00, '7421', 'King Fahd Road', 'Al Olaya', 1, 1, '12211', '3344', NULL, 'Huda', NULL, 1, 1, 5, '2023-11-01 09:00:00', NULL, 1, 1, 1, 0, 5000, 0, 1, 1),
  (2, 1, 2, 'C002', 'C', 1, 'Najd Clinics', 'عيادات نجد', 'Najd Medical Co.', 'Dr. Sara', '+966 12 600 2002', 'finance@najd.example', NULL, 'Tahlia Street, Al Rawdah', 'Tahlia Street, Al Rawdah', '300000000200003', 2, 3, NULL, NULL, 10000, 1, NULL, 1, NULL, NULL, NULL, '2210', 'Tahlia Street', 'Al Rawdah', 1, 1, '23435', '1122', NULL, NULL, '1001', 1, 1, 10, '2023-11-01 09:00:00', NULL, 1, 1, 1, 0, 10000, 5, 2, 1),
  (3, 1, 3, 'C003', 'C', 1, 'Riyadh Print House', NULL, NULL, 'Omar', '+966 11 400 3003', NULL, NULL, NULL, NULL, NULL, 1, 3, NULL, NULL, 0, 1, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL, 1, 1, NULL, NULL, NULL, NULL, NULL, 1, 1, 0, '2023-11-01 09:00:00', NULL, 1, 1, 0, 0, 0, 0, 5, 2),  -- CHECK Clients: ClientGroupId 5 is company 2's -> no group
  (4, 1, 4, 'C004', 'C', 5, 'Walk-in Customer', 'عميل نقدي', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 1, NULL, NULL, NULL, NULL, 1, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL, 1, 1, NULL, NULL, NULL, NULL, NULL, 1, 1, 0, '2023-11-01 09:00:00', NULL, 0, 1, 0, 0, NULL, 0, NULL, 2),
  (5, 1, 1, 'V001', 'V', 9, 'Gulf Paper Supplies', 'الخليج للورق', 'Gulf Paper Supplies LLC', 'Rami', '+966 13 800 5005', 'sales@gulfpaper.example', NULL, 'Industrial Area 2, Al Khobar', 'Industrial Area 2, Al Khobar', '300000000500003', 2, 3, NULL, NULL, 20000, 1, NULL, 1, NULL, NULL, NULL, '8810', 'Industrial Area 2', 'Al Khobar', 1, 1, '34441', '5566', NULL, 'Nasser', NULL, 1, 1, 0, '2023-11-01 09:00:00', NULL, 1, 0, 0, 0, 20000, 0, 3, 1),
  (6, 1, 2, 'V002', 'V', 12, 'Tech Toner Trading', NULL, 'Tech Toner Trading Est.', 'Ahmed', '+966 12 700 6006', 'orders@techtoner.example', NULL, NULL, NULL, '300000000600003', 2, 3, NULL, NULL, 15000, 1, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL, 1, 1, NULL, NULL, NULL, NULL, NULL, 1, 1, 0, '2023-11-01 09:00:00', NULL, 1, 0, NULL, 0, 15000, 0, 3, 1),  -- CreditCustomerType NULL
  (7, 1, 3, 'V003', 'V', 12, 'Al Waha Logistics', 'الواحة للخدمات اللوجستية', NULL, 'Fahad', '+966 11 500 7007', NULL, NULL, NULL, NULL, '300000000700003', 1, 3, NULL, NULL, 0, 4, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL, 1, 1, NULL, NULL, NULL, NULL, NULL, 1, 1, 0, '2023-11-01 09:00:00', NULL, 1, 0, 0, 0, 0, 0, 3, NULL),  -- vendor that also owes money on receivables (TrId 14)
  (8, 2, 1, 'C001', 'C', 6, 'Eastern Bakery', NULL, NULL, NULL, '+966 13 811 8008', NULL, NULL, NULL, NULL, NULL, 5, 3, NULL, NULL, 2000, 5, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL, 1, 1, NULL, NULL, NULL, NULL, NULL, 1, 1, 0, '2023-11-01 09:00:00', NULL, 1, 1, 1, 0, 2000, 0, 5, 2),
  (9, 2, 1, 'V001', 'V', 9, 'Dammam Packaging Materials', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 5, 3, NULL, NULL, NULL, 5, NULL, 1, NULL, NULL, NULL, NULL, NULL, NULL, 1, 1, NULL, NULL, NULL, NULL, NULL, 1, 1, 0, '2023-11-01 09:00:00', NULL, 1, 0, 0, 0, NULL, 0, 5, NULL);

INSERT INTO TblItems (ITEM_ID, CompanyId, ITEM_CODE, ITEM_PART_NUMBER, ITEM_NAME, LOCAL_NAME, SALE_DESC, BAR_CODE, ITEM_BRAND, ITEM_BRAND_MODEL, ITEM_BRAND_MAKE_YEAR, ITEM_COST, SELL_PRICE, CAT_ID, TYPE_ID, P_UOM, HAS_MULTI_UNITS, DEF_UOM_PURC, DEF_UOM_SALE, DEF_UOM_PRODUCTION, PREF_CLIENT_ID, ACC_CODE_ASSET, ACC_CODE_INCOME, ACC_CODE_COGS, ACC_CODE_PRODUCTION, ACC_CODE_CONSUMPTION, ACC_CODE_DEPRECIATION, TAX_TEMPLATE_ID, TAX_TEMPLATE_ID_READONLY, TAX_TEMPLATE_ID_PURCHASE, TAX_TEMPLATE_ID_PURCHASE_READONLY, ACTIVE, ReorderLevel, RackPosition, TrackingMethod, DefaultExpiryDayCount, DefaultBestBeforeDayCount, DefaultAlertDayCount) VALUES
  (1, 1, 'ITM-001', 'PAP-A4-80', 'A4 Copy Paper 80gsm', 'ورق تصوير A4', 'A4 paper, 500 sheets a ream', '6281000100014', 'Double A', NULL, NULL, 18, 25, 1, 2, 4, 1, 2, 4, NULL, 5, 6, 14, 17, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 50, 'A-01', 1, NULL, NULL, NULL),
  (2, 1, 'ITM-002', NULL, 'Ballpoint Pen Blue', 'قلم حبر أزرق', NULL, '6281000200011', 'Bic', NULL, NULL, 0.80, 1.50, 2, 2, 1, 1, 3, 1, NULL, NULL, 6, 14, 17, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 100, 'B-03', 1, NULL, NULL, NULL),
  (3, 1, 'ITM-003', 'CF285A', 'Printer Toner HP 85A', NULL, 'Black toner cartridge', '6281000300018', 'HP', NULL, NULL, 150, 210, 3, 2, 1, 0, 1, 1, NULL, 6, 6, 14, 17, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 5, 'C-10', 2, NULL, NULL, NULL),  -- batch tracked (TrackingMethod 2)
  (4, 1, 'SRV-001', NULL, 'Printer Maintenance Visit', 'زيارة صيانة', 'Per hour', NULL, NULL, NULL, NULL, 0, 100, 5, 1, 5, 0, 5, 5, NULL, NULL, NULL, 14, NULL, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 0, NULL, 1, NULL, NULL, NULL),  -- service
  (5, 1, 'ITM-005', NULL, 'Stapler Heavy Duty', NULL, NULL, '6281000500015', 'Kangaro', NULL, NULL, 35, 49, 2, 3, 1, 0, 1, 1, NULL, NULL, 6, 14, 17, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 0, 'B-07', 1, NULL, NULL, NULL),  -- CHECK Items: TYPE_ID 3 is not mapped -> TrackedGood (2)
  (6, 1, 'ITM-006', NULL, 'Desk Organizer', NULL, NULL, NULL, NULL, NULL, NULL, 22, 30, 2, 2, 6, 0, 6, 6, NULL, NULL, 6, 14, 17, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 0, NULL, 1, NULL, NULL, NULL),  -- CHECK Items: P_UOM 6 is company 2's unit -> no base unit
  (7, 1, 'ITM-007', NULL, 'Whiteboard Marker Set', NULL, 'Set of 4 colours', '6281000700017', NULL, NULL, NULL, 10, 15, 2, 2, 1, 0, 1, 1, NULL, NULL, 6, 14, 17, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 20, 'B-05', 1, NULL, NULL, NULL),
  (9, 1, 'AST-001', NULL, 'Forklift 2.5t', NULL, NULL, NULL, 'Toyota', NULL, NULL, 45000, 0, 2, 5, 1, 0, 1, 1, NULL, NULL, 6, 14, 17, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 0, NULL, NULL, NULL, NULL, NULL),  -- asset, TrackingMethod NULL
  (10, 1, 'PRT-001', 'FZ-10A', 'Spare Fuse 10A', NULL, NULL, NULL, NULL, NULL, NULL, 2, 3, 2, 7, 1, 0, 1, 1, NULL, NULL, 6, 14, 17, NULL, NULL, NULL, 1, NULL, 1, NULL, 1, 0, NULL, 1, NULL, NULL, NULL),  -- part
  (8, 2, 'BAG-01', NULL, 'Paper Bags', NULL, NULL, NULL, NULL, NULL, NULL, 5, 8, 6, 2, 7, 0, 7, 7, NULL, 9, 108, NULL, NULL, NULL, NULL, NULL, 5, NULL, 5, NULL, 1, 0, NULL, 1, NULL, NULL, NULL);

INSERT INTO TblItemUOM (ITEM_ID, UOM_ID, PACK, PRICE, BARCODE) VALUES
  (1, 4, 1, 25, '6281000100014'),
  (1, 2, 5, 120, '6281000100021'),
  (2, 1, 1, 1.50, '6281000200011'),
  (2, 3, 12, 15, NULL),
  (3, 1, 1, 210, '6281000300018'),
  (4, 5, 1, 100, NULL),
  (5, 1, NULL, 49, NULL),  -- CHECK ItemUnits: PACK NULL -> 1
  (6, 6, 1, 30, NULL),  -- CHECK ItemUnits: UOM 6 is company 2's -> Skipped (unit was not migrated)
  (7, 1, 1, 15, '6281000700017'),
  (8, 7, 1, 8, NULL);

-- Transactions. Each posted one is balanced (debits = credits) in TblAccountBalance and in
-- TblAccountLedgerBook alike; ClientId on TblTranMas is the header's client, on the ledger the line's.
INSERT INTO TblTranMas (TrId, CompanyId, BranchId, ClientId, VchDate, Posted) VALUES
  (1, 1, 1, NULL, '2024-01-02 09:00:00', 1),  -- capital paid into the bank
  (2, 1, 1, NULL, '2024-01-05 11:00:00', 1),  -- cash drawn from the bank
  (3, 1, 1, 5, '2024-01-10 10:30:00', 1),  -- purchase on credit from V001: 40 CTN x 5 reams paper @18, 50 x 12 pens @0.80 + VAT
  (4, 1, 2, 6, '2024-01-12 12:00:00', 1),  -- purchase on credit from V002 (Jeddah): 20 toner @150 (Pack NULL = 1), 50 reams @18 (Pack 0 = 1) + VAT
  (5, 1, 1, NULL, '2024-02-01 09:45:00', 1),  -- cash purchase: 30 markers @10, 10 staplers @35, 15 organizers @22 + VAT; 2 h of service keyed as a receipt at cost 0
  (6, 1, 1, 1, '2024-03-03 10:15:00', 1),  -- credit sale to C001: 40 reams @25, 200 pens @1.50 + VAT; cost 720 + 160
  (7, 1, 2, 2, '2024-03-20 13:00:00', 1),  -- credit sale to C002 from Jeddah: 5 toner @210, 35 markers @15 + VAT; cost 750 + 350 (Jeddah never received markers)
  (8, 1, 1, 1, '2024-04-15 10:00:00', 1),  -- receipt from C001 into the bank
  (9, 1, 1, 5, '2024-05-10 10:00:00', 1),  -- payment to V001 from the bank
  (10, 1, 1, NULL, '2024-06-01 09:00:00', 1),  -- shop rent for the year
  (11, 1, 1, 3, '2024-06-15 15:00:00', 1),  -- service sale to C003: 5 h maintenance @100 + VAT (IncreaseInv 0: no stock move)
  (12, 1, 1, 3, '2024-07-01 09:30:00', 1),  -- cash receipt from C003 (C003 now nets to zero)
  (13, 1, 1, 3, '2024-07-05 11:00:00', 1),  -- CHECK ROW (customer balances): receipt of 800 from C002, but the header was keyed on C003
  (14, 1, 1, 7, '2024-08-01 10:00:00', 1),  -- CHECK ROW (customer balances): packaging sold to vendor V003 on the receivables account
  (15, 1, 1, NULL, '2024-08-20 12:00:00', 1),  -- CHECK ROW (customer balances): receivables adjustment with no client
  (16, 1, 1, 7, '2024-09-01 10:00:00', 1),  -- bill from V003: stationery 400 + VAT
  (17, 1, 1, NULL, '2024-10-10 10:00:00', 1),  -- CHECK ROW (account balances): voucher voided in the ledger (Active = 0) but still in the balance cache
  (18, 1, 1, NULL, '2024-12-31 16:30:00', 1),  -- office furniture bought on the closing day in the afternoon (CAST(VchDate AS DATE) keeps it)
  (19, 1, 1, 5, '2024-12-15 10:00:00', 0),  -- draft purchase (Posted = 0): nothing in the books, stock reader skips it
  (20, 1, 1, 1, '2025-01-10 10:00:00', 1),  -- after the 2024-12-31 closing: sale to C001, 100 pens @1.50 + VAT, cost 80
  (21, 1, 1, 4, '2024-02-10 10:00:00', 1),  -- service sale to C004, 1 h @100 + VAT
  (22, 1, 1, 4, '2024-02-10 10:05:00', 1),  -- cash receipt from C004 (nets to zero: not carried)
  (31, 2, 3, NULL, '2024-03-01 09:00:00', 1),  -- company 2: capital into the cash box
  (32, 2, 3, 9, '2024-03-05 09:00:00', 1);  -- company 2: cash purchase of 20 bags @5

INSERT INTO TblAccountBalance (TrId, AccId, CompanyId, IsGroup, VchDate, DrBalance, CrBalance) VALUES
  (1, 4, 1, 0, '2024-01-02 09:00:00', 200000, 0),
  (1, 12, 1, 0, '2024-01-02 09:00:00', 0, 200000),
  (1, 2, 1, 1, '2024-01-02 09:00:00', 200000, 0),  -- roll-ups onto the groups (IsGroup = 1): skipped by the readers
  (1, 1, 1, 1, '2024-01-02 09:00:00', 200000, 0),
  (1, 11, 1, 1, '2024-01-02 09:00:00', 0, 200000),
  (2, 3, 1, 0, '2024-01-05 11:00:00', 20000, 0),
  (2, 4, 1, 0, '2024-01-05 11:00:00', 0, 20000),
  (3, 6, 1, 0, '2024-01-10 10:30:00', 4080, 0),
  (3, 7, 1, 0, '2024-01-10 10:30:00', 612, 0),
  (3, 9, 1, 0, '2024-01-10 10:30:00', 0, 4692),
  (4, 6, 1, 0, '2024-01-12 12:00:00', 3900, 0),
  (4, 7, 1, 0, '2024-01-12 12:00:00', 585, 0),
  (4, 9, 1, 0, '2024-01-12 12:00:00', 0, 4485),
  (5, 6, 1, 0, '2024-02-01 09:45:00', 980, 0),
  (5, 7, 1, 0, '2024-02-01 09:45:00', 147, 0),
  (5, 3, 1, 0, '2024-02-01 09:45:00', 0, 1127),
  (6, 5, 1, 0, '2024-03-03 10:15:00', 1495, 0),
  (6, 14, 1, 0, '2024-03-03 10:15:00', 0, 1300),
  (6, 10, 1, 0, '2024-03-03 10:15:00', 0, 195),
  (6, 17, 1, 0, '2024-03-03 10:15:00', 880, 0),
  (6, 6, 1, 0, '2024-03-03 10:15:00', 0, 880),
  (7, 5, 1, 0, '2024-03-20 13:00:00', 1811.25, 0),
  (7, 14, 1, 0, '2024-03-20 13:00:00', 0, 1575),
  (7, 10, 1, 0, '2024-03-20 13:00:00', 0, 236.25),
  (7, 17, 1, 0, '2024-03-20 13:00:00', 1100, 0),
  (7, 6, 1, 0, '2024-03-20 13:00:00', 0, 1100),
  (8, 4, 1, 0, '2024-04-15 10:00:00', 1000, 0),
  (8, 5, 1, 0, '2024-04-15 10:00:00', 0, 1000),
  (9, 9, 1, 0, '2024-05-10 10:00:00', 3000, 0),
  (9, 4, 1, 0, '2024-05-10 10:00:00', 0, 3000),
  (10, 18, 1, 0, '2024-06-01 09:00:00', 12000, 0),
  (10, 4, 1, 0, '2024-06-01 09:00:00', 0, 12000),
  (11, 5, 1, 0, '2024-06-15 15:00:00', 575, 0),
  (11, 14, 1, 0, '2024-06-15 15:00:00', 0, 500),
  (11, 10, 1, 0, '2024-06-15 15:00:00', 0, 75),
  (12, 3, 1, 0, '2024-07-01 09:30:00', 575, 0),
  (12, 5, 1, 0, '2024-07-01 09:30:00', 0, 575),
  (13, 4, 1, 0, '2024-07-05 11:00:00', 800, 0),
  (13, 5, 1, 0, '2024-07-05 11:00:00', 0, 800),
  (14, 5, 1, 0, '2024-08-01 10:00:00', 230, 0),
  (14, 15, 1, 0, '2024-08-01 10:00:00', 0, 200),
  (14, 10, 1, 0, '2024-08-01 10:00:00', 0, 30),
  (15, 5, 1, 0, '2024-08-20 12:00:00', 100, 0),
  (15, 15, 1, 0, '2024-08-20 12:00:00', 0, 100),
  (16, 20, 1, 0, '2024-09-01 10:00:00', 400, 0),
  (16, 7, 1, 0, '2024-09-01 10:00:00', 60, 0),
  (16, 9, 1, 0, '2024-09-01 10:00:00', 0, 460),
  (17, 20, 1, 0, '2024-10-10 10:00:00', 150, 0),
  (17, 3, 1, 0, '2024-10-10 10:00:00', 0, 150),
  (18, 22, 1, 0, '2024-12-31 16:30:00', 5000, 0),
  (18, 4, 1, 0, '2024-12-31 16:30:00', 0, 5000),
  (20, 5, 1, 0, '2025-01-10 10:00:00', 172.50, 0),
  (20, 14, 1, 0, '2025-01-10 10:00:00', 0, 150),
  (20, 10, 1, 0, '2025-01-10 10:00:00', 0, 22.50),
  (20, 17, 1, 0, '2025-01-10 10:00:00', 80, 0),
  (20, 6, 1, 0, '2025-01-10 10:00:00', 0, 80),
  (21, 5, 1, 0, '2024-02-10 10:00:00', 115, 0),
  (21, 14, 1, 0, '2024-02-10 10:00:00', 0, 100),
  (21, 10, 1, 0, '2024-02-10 10:00:00', 0, 15),
  (22, 3, 1, 0, '2024-02-10 10:05:00', 115, 0),
  (22, 5, 1, 0, '2024-02-10 10:05:00', 0, 115),
  (31, 102, 2, 0, '2024-03-01 09:00:00', 10000, 0),
  (31, 107, 2, 0, '2024-03-01 09:00:00', 0, 10000),
  (32, 108, 2, 0, '2024-03-05 09:00:00', 100, 0),
  (32, 102, 2, 0, '2024-03-05 09:00:00', 0, 100);

INSERT INTO TblAccountLedgerBook (TrId, CompanyId, ParentAccountId, ClientId, DrAmount, CrAmount, Active, VchDate) VALUES
  (1, 1, 4, NULL, 200000, 0, 1, '2024-01-02 09:00:00'),
  (1, 1, 12, NULL, 0, 200000, 1, '2024-01-02 09:00:00'),
  (2, 1, 3, NULL, 20000, 0, 1, '2024-01-05 11:00:00'),
  (2, 1, 4, NULL, 0, 20000, 1, '2024-01-05 11:00:00'),
  (3, 1, 6, NULL, 4080, 0, 1, '2024-01-10 10:30:00'),
  (3, 1, 7, NULL, 612, 0, 1, '2024-01-10 10:30:00'),
  (3, 1, 9, 5, 0, 4692, 1, '2024-01-10 10:30:00'),
  (4, 1, 6, NULL, 3900, 0, 1, '2024-01-12 12:00:00'),
  (4, 1, 7, NULL, 585, 0, 1, '2024-01-12 12:00:00'),
  (4, 1, 9, 6, 0, 4485, 1, '2024-01-12 12:00:00'),
  (5, 1, 6, NULL, 980, 0, 1, '2024-02-01 09:45:00'),
  (5, 1, 7, NULL, 147, 0, 1, '2024-02-01 09:45:00'),
  (5, 1, 3, NULL, 0, 1127, 1, '2024-02-01 09:45:00'),
  (6, 1, 5, 1, 1495, 0, 1, '2024-03-03 10:15:00'),
  (6, 1, 14, NULL, 0, 1300, 1, '2024-03-03 10:15:00'),
  (6, 1, 10, NULL, 0, 195, 1, '2024-03-03 10:15:00'),
  (6, 1, 17, NULL, 880, 0, 1, '2024-03-03 10:15:00'),
  (6, 1, 6, NULL, 0, 880, 1, '2024-03-03 10:15:00'),
  (7, 1, 5, 2, 1811.25, 0, 1, '2024-03-20 13:00:00'),
  (7, 1, 14, NULL, 0, 1575, 1, '2024-03-20 13:00:00'),
  (7, 1, 10, NULL, 0, 236.25, 1, '2024-03-20 13:00:00'),
  (7, 1, 17, NULL, 1100, 0, 1, '2024-03-20 13:00:00'),
  (7, 1, 6, NULL, 0, 1100, 1, '2024-03-20 13:00:00'),
  (8, 1, 4, NULL, 1000, 0, 1, '2024-04-15 10:00:00'),
  (8, 1, 5, 1, 0, 1000, 1, '2024-04-15 10:00:00'),
  (9, 1, 9, 5, 3000, 0, 1, '2024-05-10 10:00:00'),
  (9, 1, 4, NULL, 0, 3000, 1, '2024-05-10 10:00:00'),
  (10, 1, 18, NULL, 12000, 0, 1, '2024-06-01 09:00:00'),
  (10, 1, 4, NULL, 0, 12000, 1, '2024-06-01 09:00:00'),
  (11, 1, 5, 3, 575, 0, 1, '2024-06-15 15:00:00'),
  (11, 1, 14, NULL, 0, 500, 1, '2024-06-15 15:00:00'),
  (11, 1, 10, NULL, 0, 75, 1, '2024-06-15 15:00:00'),
  (12, 1, 3, NULL, 575, 0, 1, '2024-07-01 09:30:00'),
  (12, 1, 5, 3, 0, 575, 1, '2024-07-01 09:30:00'),
  (13, 1, 4, NULL, 800, 0, 1, '2024-07-05 11:00:00'),
  (13, 1, 5, 2, 0, 800, 1, '2024-07-05 11:00:00'),
  (14, 1, 5, 7, 230, 0, 1, '2024-08-01 10:00:00'),
  (14, 1, 15, NULL, 0, 200, 1, '2024-08-01 10:00:00'),
  (14, 1, 10, NULL, 0, 30, 1, '2024-08-01 10:00:00'),
  (15, 1, 5, NULL, 100, 0, 1, '2024-08-20 12:00:00'),
  (15, 1, 15, NULL, 0, 100, 1, '2024-08-20 12:00:00'),
  (16, 1, 20, NULL, 400, 0, 1, '2024-09-01 10:00:00'),
  (16, 1, 7, NULL, 60, 0, 1, '2024-09-01 10:00:00'),
  (16, 1, 9, 7, 0, 460, 1, '2024-09-01 10:00:00'),
  (17, 1, 20, NULL, 150, 0, 0, '2024-10-10 10:00:00'),  -- voided: Active = 0
  (17, 1, 3, NULL, 0, 150, 0, '2024-10-10 10:00:00'),  -- voided: Active = 0
  (18, 1, 22, NULL, 5000, 0, 1, '2024-12-31 16:30:00'),
  (18, 1, 4, NULL, 0, 5000, 1, '2024-12-31 16:30:00'),
  (20, 1, 5, 1, 172.50, 0, 1, '2025-01-10 10:00:00'),
  (20, 1, 14, NULL, 0, 150, 1, '2025-01-10 10:00:00'),
  (20, 1, 10, NULL, 0, 22.50, 1, '2025-01-10 10:00:00'),
  (20, 1, 17, NULL, 80, 0, 1, '2025-01-10 10:00:00'),
  (20, 1, 6, NULL, 0, 80, 1, '2025-01-10 10:00:00'),
  (21, 1, 5, 4, 115, 0, 1, '2024-02-10 10:00:00'),
  (21, 1, 14, NULL, 0, 100, 1, '2024-02-10 10:00:00'),
  (21, 1, 10, NULL, 0, 15, 1, '2024-02-10 10:00:00'),
  (22, 1, 3, NULL, 115, 0, 1, '2024-02-10 10:05:00'),
  (22, 1, 5, 4, 0, 115, 1, '2024-02-10 10:05:00'),
  (31, 2, 102, NULL, 10000, 0, 1, '2024-03-01 09:00:00'),
  (31, 2, 107, NULL, 0, 10000, 1, '2024-03-01 09:00:00'),
  (32, 2, 108, NULL, 100, 0, 1, '2024-03-05 09:00:00'),
  (32, 2, 102, NULL, 0, 100, 1, '2024-03-05 09:00:00');

INSERT INTO TblItemTranDtl (TrId, ItemId, IncreaseInv, QtyReceived, Pack, Cost) VALUES
  (3, 1, 1, 40, 5, 18),
  (3, 2, 1, 50, 12, 0.80),
  (4, 3, 1, 20, NULL, 150),
  (4, 1, 1, 50, 0, 18),
  (5, 7, 1, 30, 1, 10),
  (5, 5, 1, 10, 1, 35),
  (5, 6, 1, 15, 1, 22),
  (5, 4, 1, 2, 1, 0),
  (6, 1, -1, 40, 1, 18),
  (6, 2, -1, 200, 1, 0.80),
  (7, 3, -1, 5, 1, 150),
  (7, 7, -1, 35, 1, 10),
  (11, 4, 0, 5, 1, 0),
  (19, 1, 1, 100, 1, 18),
  (20, 2, -1, 100, 1, 0.80),
  (32, 8, 1, 20, 1, 5);
