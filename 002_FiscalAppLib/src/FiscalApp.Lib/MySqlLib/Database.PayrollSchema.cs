/*
 * Creates the HR and payroll tables in MySQL through Dapper, one CREATE TABLE IF NOT EXISTS
 * statement at a time, in array order. The order matters because foreign keys point back at tables
 * made earlier in the same list: departments and designations come before TblEmployeeHr, pay
 * components before TblEmployeePay, and runs before run employees, their lines and payments.
 * TblEmployee, TblBranch, TblAccount, TblVoucherType and TblAppUser are referenced but not created
 * here. DefaultPayComponents returns the seed component rows; its saudi flag switches only
 * Housing's social-insurance and end-of-service flags.
 */
using Dapper;
using System;
using System.Data;
using System.Threading.Tasks;

namespace FiscalApp.Lib.MySqlLib
{
    public partial class Database : MySqlDb
    {
        /// <summary>
        /// Builds the DDL list and hands each string to the loop below on the caller's connection.
        /// IF NOT EXISTS only checks the table name, so an existing table is left exactly as it is.
        /// Adding or changing a column in these strings will not alter a table that is already
        /// there. Within each table, a foreign key can only name a table that exists by then.
        /// Moving TblPayrollLine above TblPayrollEmployee, for example, would make that CREATE fail
        /// on its foreign key.
        /// </summary>
        private async Task CreateHrTablesAsync(IDbConnection cn)
        {
            // ---- organisational structure ---------------------------------------
            // idempotent, so a database that predates the HR module picks them up
            string[] ddl =
            [
                "CREATE TABLE IF NOT EXISTS `TblDepartment` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `Name` VARCHAR(150) NOT NULL,\n" +
                "    `RegionalName` VARCHAR(150) NULL,\n" +
                "    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,\n" +
                "    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),\n" +
                "    UNIQUE KEY `UQ_TblDepartment_Name` (`Name`)\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                "CREATE TABLE IF NOT EXISTS `TblDesignation` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `Name` VARCHAR(150) NOT NULL,\n" +
                "    `RegionalName` VARCHAR(150) NULL,\n" +
                "    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,\n" +
                "    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),\n" +
                "    UNIQUE KEY `UQ_TblDesignation_Name` (`Name`)\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // ---- who the employee is -------------------------------------------
                // one row per employee; everything the payroll, the leaves, the
                // attendance report and the file of their papers look at
                "CREATE TABLE IF NOT EXISTS `TblEmployeeHr` (\n" +
                "    `EmployeeId` INT NOT NULL PRIMARY KEY,\n" +
                "    `RegionalName` VARCHAR(150) NULL,\n" +
                "    `NationalityId` INT NULL,                       -- TblCountries.Id\n" +
                "    `Gender` CHAR(1) NULL,                          -- M / F\n" +
                "    `DateOfBirth` DATE NULL,\n" +
                "    `BranchId` INT NULL,\n" +
                "    `DepartmentId` INT NULL,\n" +
                "    `DesignationId` INT NULL,\n" +
                "    `ProjectId` INT NULL,                           -- salary cost goes to this project\n" +
                "    `JoinDate` DATE NULL,\n" +
                "    `ContractType` INT NOT NULL DEFAULT 1,          -- 1 unlimited, 2 limited\n" +
                "    `ContractEndDate` DATE NULL,\n" +
                "    `ProbationEndDate` DATE NULL,\n" +
                "    `IdNumber` VARCHAR(30) NULL,                    -- Saudi ID / Iqama / Emirates ID\n" +
                "    `IdExpiryDate` DATE NULL,\n" +
                "    `PassportNo` VARCHAR(30) NULL,\n" +
                "    `PassportExpiryDate` DATE NULL,\n" +
                "    `LabourCardNo` VARCHAR(30) NULL,                -- UAE MOHRE person ID (WPS) / KSA work permit\n" +
                "    `LabourCardExpiryDate` DATE NULL,\n" +
                "    `InPayroll` TINYINT(1) NOT NULL DEFAULT 0,\n" +
                "    `PaymentMethod` INT NOT NULL DEFAULT 1,         -- 1 bank transfer, 2 cash, 3 salary card\n" +
                "    `BankName` VARCHAR(100) NULL,\n" +
                "    `BankRoutingCode` VARCHAR(20) NULL,             -- UAE WPS agent / routing code\n" +
                "    `Iban` VARCHAR(34) NULL,\n" +
                "    `SocialInsuranceScheme` INT NOT NULL DEFAULT 0, -- 0 none, 1 GOSI Saudi (before Jul 2024), 2 GOSI Saudi (from Jul 2024),\n" +
                "                                                    -- 3 GOSI non-Saudi, 4 GPSSA (from Nov 2023), 5 GPSSA (before Nov 2023), 6 GCC national\n" +
                "    `SocialInsuranceNo` VARCHAR(30) NULL,\n" +
                "    `AttendanceCode` VARCHAR(30) NULL,              -- the employee's ID on the clock / in the Excel file\n" +
                "    `ShiftStart` TIME NULL,                         -- NULL = the company's working hours\n" +
                "    `ShiftEnd` TIME NULL,\n" +
                "    `LeftDate` DATE NULL,\n" +
                "    `LeftReason` VARCHAR(250) NULL,\n" +
                "    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),\n" +
                "    UNIQUE KEY `UQ_TblEmployeeHr_AttendanceCode` (`AttendanceCode`),\n" +
                "    INDEX `IX_TblEmployeeHr_Branch` (`BranchId`),\n" +
                "    CONSTRAINT `FK_TblEmployeeHr_Employee` FOREIGN KEY (`EmployeeId`) REFERENCES `TblEmployee`(`Id`) ON DELETE CASCADE,\n" +
                "    CONSTRAINT `FK_TblEmployeeHr_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblEmployeeHr_Department` FOREIGN KEY (`DepartmentId`) REFERENCES `TblDepartment`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblEmployeeHr_Designation` FOREIGN KEY (`DesignationId`) REFERENCES `TblDesignation`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // ---- allowances and deductions --------------------------------------
                // the company's own list: what Saudi and UAE contracts split a wage into.
                // SystemRole marks the few that the calculation itself must recognise.
                //
                // CalcType 1 is a monthly amount, 2 a percentage of basic, 3 an amount
                // entered in each payroll run.
                //
                //   ProratedByDays  reduced for unpaid days and for a part month, and
                //   IsVariablePay   paid variable (WPS) rather than a fixed wage.
                "CREATE TABLE IF NOT EXISTS `TblPayComponent` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `Code` VARCHAR(20) NOT NULL,\n" +
                "    `Name` VARCHAR(100) NOT NULL,\n" +
                "    `RegionalName` VARCHAR(100) NULL,\n" +
                "    `Kind` INT NOT NULL,                            -- 1 earning, 2 deduction\n" +
                "    `CalcType` INT NOT NULL DEFAULT 1,              -- 1 fixed monthly amount, 2 % of basic, 3 entered in each payroll run\n" +
                "    `Percent` DECIMAL(9,4) NULL,                    -- CalcType 2\n" +
                "    `SystemRole` INT NOT NULL DEFAULT 0,            -- 0 none, 1 basic, 2 housing, 3 overtime, 4 absence\n" +
                "    `InSocialInsuranceWage` TINYINT(1) NOT NULL DEFAULT 0,\n" +
                "    `InEndOfServiceWage` TINYINT(1) NOT NULL DEFAULT 0,\n" +
                "    `InLeaveWage` TINYINT(1) NOT NULL DEFAULT 0,\n" +
                "    `ProratedByDays` TINYINT(1) NOT NULL DEFAULT 1, -- reduced for unpaid days and part months\n" +
                "    `IsVariablePay` TINYINT(1) NOT NULL DEFAULT 0,  -- UAE WPS: variable rather than fixed salary\n" +
                "    `AccId` INT NULL,                               -- earning: expense debited; deduction: account credited\n" +
                "    `SortOrder` INT NOT NULL DEFAULT 0,\n" +
                "    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,\n" +
                "    UNIQUE KEY `UQ_TblPayComponent_Code` (`Code`),\n" +
                "    CONSTRAINT `FK_TblPayComponent_Account` FOREIGN KEY (`AccId`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // ---- what each employee is paid --------------------------------------
                // a value history, like item prices: the salary in force on a date is the
                // newest row that has begun by then, so a raise or a change of allowance
                // is one row and a run can still be recalculated exactly as it was paid
                "CREATE TABLE IF NOT EXISTS `TblEmployeePay` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `EmployeeId` INT NOT NULL,\n" +
                "    `ComponentId` INT NOT NULL,\n" +
                "    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `EffectiveFrom` DATE NOT NULL,\n" +
                "    `UserIdAdd` INT NOT NULL,\n" +
                "    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),\n" +
                "    UNIQUE KEY `UQ_TblEmployeePay` (`EmployeeId`, `ComponentId`, `EffectiveFrom`),\n" +
                "    CONSTRAINT `FK_TblEmployeePay_Employee` FOREIGN KEY (`EmployeeId`) REFERENCES `TblEmployee`(`Id`) ON DELETE CASCADE,\n" +
                "    CONSTRAINT `FK_TblEmployeePay_Component` FOREIGN KEY (`ComponentId`) REFERENCES `TblPayComponent`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // ---- social insurance ------------------------------------------------
                // rates per scheme and the date they take effect, so a past run is
                // always worked out from the rate that was in force then. The wage cap
                // and the below-wage limit are set only for the parts that have them.
                "CREATE TABLE IF NOT EXISTS `TblSocialInsuranceRate` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `Scheme` INT NOT NULL,                          -- TblEmployeeHr.SocialInsuranceScheme\n" +
                "    `Part` VARCHAR(50) NOT NULL,                    -- e.g. Annuities, SANED, Occupational hazards, Pension\n" +
                "    `EffectiveFrom` DATE NOT NULL,\n" +
                "    `EmployeeRate` DECIMAL(7,4) NOT NULL DEFAULT 0, -- percent of the insurable wage\n" +
                "    `EmployerRate` DECIMAL(7,4) NOT NULL DEFAULT 0,\n" +
                "    `WageCap` DECIMAL(18,2) NULL,                   -- insurable wage is capped at this\n" +
                "    `AppliesBelowWage` DECIMAL(18,2) NULL,          -- part only applies when the wage is below this (UAE government share)\n" +
                "    UNIQUE KEY `UQ_TblSocialInsuranceRate` (`Scheme`, `Part`, `EffectiveFrom`)\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // ---- how payroll posts -------------------------------------------------
                // one singleton: the ledger accounts the salaries book against, plus the
                // attendance rules a day is read by and the overtime multipliers
                "CREATE TABLE IF NOT EXISTS `TblPayrollSetting` (\n" +
                "    `Id` INT NOT NULL DEFAULT 1 PRIMARY KEY,\n" +
                "    `AccIdSalariesPayable` INT NULL,\n" +
                "    `AccIdSocialInsurancePayable` INT NULL,\n" +
                "    `AccIdSocialInsuranceExpense` INT NULL,\n" +
                "    `DayBasis` INT NOT NULL DEFAULT 1,              -- daily rate: 1 = monthly pay / 30, 2 = / days in the month\n" +
                "    `WorkStart` TIME NOT NULL DEFAULT '08:00:00',\n" +
                "    `WorkEnd` TIME NOT NULL DEFAULT '17:00:00',\n" +
                "    `BreakMinutes` INT NOT NULL DEFAULT 60,\n" +
                "    `WeekendDays` VARCHAR(20) NOT NULL DEFAULT '5,6', -- 0 = Sunday … 6 = Saturday\n" +
                "    `LateGraceMinutes` INT NOT NULL DEFAULT 15,\n" +
                "    `OvertimeRate` DECIMAL(5,2) NOT NULL DEFAULT 1.50,        -- × hourly rate\n" +
                "    `OvertimeRateRestDay` DECIMAL(5,2) NOT NULL DEFAULT 1.50,\n" +
                "    `OvertimeFromAttendance` TINYINT(1) NOT NULL DEFAULT 0,\n" +
                "    `AbsenceFromAttendance` TINYINT(1) NOT NULL DEFAULT 0,\n" +
                "    `EmployerMolId` VARCHAR(20) NULL,               -- UAE MOHRE establishment ID (WPS)\n" +
                "    `EmployerBankRoutingCode` VARCHAR(20) NULL,     -- UAE WPS\n" +
                "    `GosiEstablishmentNo` VARCHAR(30) NULL,         -- KSA\n" +
                "    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),\n" +
                "    CONSTRAINT `CHK_TblPayrollSetting_SingletonId` CHECK (`Id` = 1),\n" +
                "    CONSTRAINT `FK_TblPayrollSetting_SalariesPayable` FOREIGN KEY (`AccIdSalariesPayable`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblPayrollSetting_SIPayable` FOREIGN KEY (`AccIdSocialInsurancePayable`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblPayrollSetting_SIExpense` FOREIGN KEY (`AccIdSocialInsuranceExpense`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // ---- attendance ---------------------------------------------------------
                "CREATE TABLE IF NOT EXISTS `TblPublicHoliday` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `HolidayDate` DATE NOT NULL,\n" +
                "    `Name` VARCHAR(100) NOT NULL,\n" +
                "    `RegionalName` VARCHAR(100) NULL,\n" +
                "    UNIQUE KEY `UQ_TblPublicHoliday_Date` (`HolidayDate`)\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                "CREATE TABLE IF NOT EXISTS `TblAttendanceDevice` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `Name` VARCHAR(100) NOT NULL,\n" +
                "    `ConnectionType` INT NOT NULL DEFAULT 1,        -- 1 the clock sends to Fiscal (ZKTeco ADMS / cloud server); 2 local agent (later)\n" +
                "    `SerialNo` VARCHAR(50) NULL,\n" +
                "    `BranchId` INT NULL,\n" +
                "    `LastContactAt` DATETIME NULL,\n" +
                "    `LastPunchAt` DATETIME NULL,\n" +
                "    `IsActive` TINYINT(1) NOT NULL DEFAULT 1,\n" +
                "    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),\n" +
                "    UNIQUE KEY `UQ_TblAttendanceDevice_SerialNo` (`SerialNo`),\n" +
                "    CONSTRAINT `FK_TblAttendanceDevice_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE SET NULL\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // every punch as the clock recorded it, kept as it arrived so that the
                // days can be read again from the raw punches
                "CREATE TABLE IF NOT EXISTS `TblAttendancePunch` (\n" +
                "    `Id` BIGINT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `AttendanceCode` VARCHAR(30) NOT NULL,\n" +
                "    `EmployeeId` INT NULL,                          -- matched by AttendanceCode; NULL until the employee has that code\n" +
                "    `PunchTime` DATETIME NOT NULL,                  -- local time, as the clock records it\n" +
                "    `Direction` INT NOT NULL DEFAULT 0,             -- 0 unknown, 1 in, 2 out\n" +
                "    `Source` INT NOT NULL,                          -- 1 clock, 3 Excel, 4 entered by hand\n" +
                "    `DeviceId` INT NULL,\n" +
                "    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),\n" +
                "    UNIQUE KEY `UQ_TblAttendancePunch_Code_Time` (`AttendanceCode`, `PunchTime`),\n" +
                "    INDEX `IX_TblAttendancePunch_Employee_Time` (`EmployeeId`, `PunchTime`),\n" +
                "    CONSTRAINT `FK_TblAttendancePunch_Employee` FOREIGN KEY (`EmployeeId`) REFERENCES `TblEmployee`(`Id`) ON DELETE SET NULL,\n" +
                "    CONSTRAINT `FK_TblAttendancePunch_Device` FOREIGN KEY (`DeviceId`) REFERENCES `TblAttendanceDevice`(`Id`) ON DELETE SET NULL\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // the day, as attendance sees it: when they came, when they left, how much
                // of that was work, late or overtime. IsManual keeps a day that someone
                // set by hand from being overtaken the next time the punches are read
                "CREATE TABLE IF NOT EXISTS `TblAttendanceDay` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `EmployeeId` INT NOT NULL,\n" +
                "    `WorkDate` DATE NOT NULL,\n" +
                "    `FirstIn` TIME NULL,\n" +
                "    `LastOut` TIME NULL,\n" +
                "    `WorkedMinutes` INT NOT NULL DEFAULT 0,\n" +
                "    `LateMinutes` INT NOT NULL DEFAULT 0,\n" +
                "    `OvertimeMinutes` INT NOT NULL DEFAULT 0,\n" +
                "    `Status` INT NOT NULL DEFAULT 1,                -- 1 present, 2 absent, 3 weekend, 4 holiday, 5 excused\n" +
                "    `IsManual` TINYINT(1) NOT NULL DEFAULT 0,       -- edited or imported as a day; not recalculated from punches\n" +
                "    `Note` VARCHAR(250) NULL,\n" +
                "    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),\n" +
                "    UNIQUE KEY `UQ_TblAttendanceDay_Employee_Date` (`EmployeeId`, `WorkDate`),\n" +
                "    CONSTRAINT `FK_TblAttendanceDay_Employee` FOREIGN KEY (`EmployeeId`) REFERENCES `TblEmployee`(`Id`) ON DELETE CASCADE\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // ---- payroll runs --------------------------------------------------------
                // a run per month and branch; it is drafted, approved, then posted, and
                // is cancelled rather than deleted
                "CREATE TABLE IF NOT EXISTS `TblPayrollRun` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `VchTypeId` INT NOT NULL DEFAULT 51,\n" +
                "    `VchNo` INT NOT NULL,\n" +
                "    `FullVchNo` VARCHAR(50) NOT NULL,\n" +
                "    `PeriodYear` INT NOT NULL,\n" +
                "    `PeriodMonth` INT NOT NULL,\n" +
                "    `PeriodStart` DATE NOT NULL,\n" +
                "    `PeriodEnd` DATE NOT NULL,\n" +
                "    `BranchId` INT NOT NULL,\n" +
                "    `PostingDate` DATE NOT NULL,\n" +
                "    `Status` INT NOT NULL DEFAULT 1,                -- 1 draft, 2 approved, 3 posted, 4 cancelled\n" +
                "    `TotalEarnings` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `TotalDeductions` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `TotalEmployeeContribution` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `TotalEmployerContribution` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `TotalNet` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `TotalPaid` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `Note` VARCHAR(500) NULL,\n" +
                "    `CancelReason` VARCHAR(250) NULL,\n" +
                "    `ApprovedBy` INT NULL,\n" +
                "    `ApprovedAt` DATETIME NULL,\n" +
                "    `UserIdAdd` INT NOT NULL,\n" +
                "    `UserIdModify` INT NULL,\n" +
                "    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),\n" +
                "    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),\n" +
                "    INDEX `IX_TblPayrollRun_Period` (`PeriodYear`, `PeriodMonth`, `BranchId`),\n" +
                "    CONSTRAINT `FK_TblPayrollRun_VoucherType` FOREIGN KEY (`VchTypeId`) REFERENCES `TblVoucherType`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblPayrollRun_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblPayrollRun_UserIdAdd` FOREIGN KEY (`UserIdAdd`) REFERENCES `TblAppUser`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                "CREATE TABLE IF NOT EXISTS `TblPayrollEmployee` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `RunId` INT NOT NULL,\n" +
                "    `EmployeeId` INT NOT NULL,\n" +
                "    `DepartmentId` INT NULL,\n" +
                "    `ProjectId` INT NULL,\n" +
                "    `PeriodDays` DECIMAL(6,2) NOT NULL DEFAULT 0,\n" +
                "    `PaidDays` DECIMAL(6,2) NOT NULL DEFAULT 0,\n" +
                "    `UnpaidDays` DECIMAL(6,2) NOT NULL DEFAULT 0,\n" +
                "    `OvertimeHours` DECIMAL(8,2) NOT NULL DEFAULT 0,\n" +
                "    `RestDayOvertimeHours` DECIMAL(8,2) NOT NULL DEFAULT 0,\n" +
                "    `Earnings` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `Deductions` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `EmployeeContribution` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `EmployerContribution` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `Net` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `Paid` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `PaymentMethod` INT NOT NULL DEFAULT 1,\n" +
                "    `Iban` VARCHAR(34) NULL,                        -- as on the day of the run (WPS)\n" +
                "    `BankRoutingCode` VARCHAR(20) NULL,\n" +
                "    `Note` VARCHAR(250) NULL,\n" +
                "    UNIQUE KEY `UQ_TblPayrollEmployee_Run_Employee` (`RunId`, `EmployeeId`),\n" +
                "    CONSTRAINT `FK_TblPayrollEmployee_Run` FOREIGN KEY (`RunId`) REFERENCES `TblPayrollRun`(`Id`) ON DELETE CASCADE,\n" +
                "    CONSTRAINT `FK_TblPayrollEmployee_Employee` FOREIGN KEY (`EmployeeId`) REFERENCES `TblEmployee`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // employees taken out of a draft run, so working it out again leaves them out
                "CREATE TABLE IF NOT EXISTS `TblPayrollRemovedEmployee` (\n" +
                "    `RunId` INT NOT NULL,\n" +
                "    `EmployeeId` INT NOT NULL,\n" +
                "    PRIMARY KEY (`RunId`, `EmployeeId`),\n" +
                "    CONSTRAINT `FK_TblPayrollRemovedEmployee_Run` FOREIGN KEY (`RunId`) REFERENCES `TblPayrollRun`(`Id`) ON DELETE CASCADE\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // the working: component lines and contributions underneath the employee
                // total
                "CREATE TABLE IF NOT EXISTS `TblPayrollLine` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `PayrollEmployeeId` INT NOT NULL,\n" +
                "    `LineType` INT NOT NULL,                        -- 1 earning, 2 deduction, 3 employee contribution, 4 employer contribution\n" +
                "    `ComponentId` INT NULL,\n" +
                "    `Description` VARCHAR(150) NOT NULL,\n" +
                "    `Quantity` DECIMAL(10,2) NULL,                  -- hours or days, when the line is worked out from them\n" +
                "    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `AccId` INT NULL,\n" +
                "    INDEX `IX_TblPayrollLine_Employee` (`PayrollEmployeeId`),\n" +
                "    CONSTRAINT `FK_TblPayrollLine_PayrollEmployee` FOREIGN KEY (`PayrollEmployeeId`) REFERENCES `TblPayrollEmployee`(`Id`) ON DELETE CASCADE,\n" +
                "    CONSTRAINT `FK_TblPayrollLine_Component` FOREIGN KEY (`ComponentId`) REFERENCES `TblPayComponent`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // ---- salary payment -------------------------------------------------------
                "CREATE TABLE IF NOT EXISTS `TblSalaryPayment` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `VchTypeId` INT NOT NULL DEFAULT 52,\n" +
                "    `VchNo` INT NOT NULL,\n" +
                "    `FullVchNo` VARCHAR(50) NOT NULL,\n" +
                "    `RunId` INT NOT NULL,\n" +
                "    `PaymentDate` DATE NOT NULL,\n" +
                "    `BranchId` INT NOT NULL,\n" +
                "    `AccId` INT NOT NULL,                           -- bank or cash account credited\n" +
                "    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    `Status` INT NOT NULL DEFAULT 1,                -- 1 posted, 2 cancelled\n" +
                "    `RefNumber` VARCHAR(100) NULL,\n" +
                "    `Note` VARCHAR(500) NULL,\n" +
                "    `CancelReason` VARCHAR(250) NULL,\n" +
                "    `UserIdAdd` INT NOT NULL,\n" +
                "    `UserIdModify` INT NULL,\n" +
                "    `CreatedAt` DATETIME NOT NULL DEFAULT UTC_TIMESTAMP(),\n" +
                "    `UpdatedAt` DATETIME NULL ON UPDATE CURRENT_TIMESTAMP(),\n" +
                "    CONSTRAINT `FK_TblSalaryPayment_VoucherType` FOREIGN KEY (`VchTypeId`) REFERENCES `TblVoucherType`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblSalaryPayment_Run` FOREIGN KEY (`RunId`) REFERENCES `TblPayrollRun`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblSalaryPayment_Branch` FOREIGN KEY (`BranchId`) REFERENCES `TblBranch`(`Id`) ON DELETE RESTRICT,\n" +
                "    CONSTRAINT `FK_TblSalaryPayment_Account` FOREIGN KEY (`AccId`) REFERENCES `TblAccount`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",

                // which employees a payment covers; an employee appears once per payment
                "CREATE TABLE IF NOT EXISTS `TblSalaryPaymentDetail` (\n" +
                "    `Id` INT AUTO_INCREMENT PRIMARY KEY,\n" +
                "    `PaymentId` INT NOT NULL,\n" +
                "    `PayrollEmployeeId` INT NOT NULL,\n" +
                "    `Amount` DECIMAL(18,4) NOT NULL DEFAULT 0,\n" +
                "    UNIQUE KEY `UQ_TblSalaryPaymentDetail` (`PaymentId`, `PayrollEmployeeId`),\n" +
                "    CONSTRAINT `FK_TblSalaryPaymentDetail_Payment` FOREIGN KEY (`PaymentId`) REFERENCES `TblSalaryPayment`(`Id`) ON DELETE CASCADE,\n" +
                "    CONSTRAINT `FK_TblSalaryPaymentDetail_PayrollEmployee` FOREIGN KEY (`PayrollEmployeeId`) REFERENCES `TblPayrollEmployee`(`Id`) ON DELETE RESTRICT\n" +
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;",
            ];

            // Runs the statements one by one and awaits each before the next, so every referenced
            // table exists before anything points at it. Each statement may take up to 180
            // seconds. If one throws, the loop stops, and the tables created before it stay in
            // place. A later call skips those tables and creates the rest.
            foreach (string stmt in ddl)
                await cn.ExecuteAsync(stmt, commandTimeout: 180);
        }

        // the components a fresh company starts with. Housing counts toward the social
        // insurance and end-of-service wage only for a Saudi company.
        //
        // Item:  Code, Name, RegionalName, Kind(1 earning, 2 deduction), CalcType,
        //        SystemRole, InSocialInsuranceWage, InEndOfServiceWage, InLeaveWage,
        //        ProratedByDays, IsVariablePay, AccId, SortOrder
        private static (string Code, string Name, string Regional, int Kind, int CalcType, int Role,
            bool Gosi, (bool Eos, bool Leave, bool Prorated, bool Variable, string Account, int Sort))[]
            DefaultPayComponents(bool saudi) =>
        [
            ("BASIC",     "Basic Salary",            "الراتب الأساسي", 1, 1, 1, true,
                (true,  true,  true,  false, "610001", 10)),
            ("HOUSING",   "Housing Allowance",       "بدل السكن",      1, 1, 2, saudi,
                (saudi, true,  true,  false, "610002", 20)),
            ("TRANSPORT", "Transport Allowance",     "بدل المواصلات",  1, 1, 0, false,
                (false, false, true,  false, "610002", 30)),
            ("OTHER",     "Other Allowance",         "بدلات أخرى",     1, 1, 0, false,
                (false, false, true,  false, "610002", 40)),
            ("OVERTIME",  "Overtime",                "العمل الإضافي",  1, 3, 3, false,
                (false, false, false, true,  "610003", 50)),
            ("BONUS",     "Bonus",                   "مكافأة",         1, 3, 0, false,
                (false, false, false, true,  "610008", 60)),
            ("ABSENCE",   "Absence Deduction",       "خصم الغياب",     2, 3, 4, false,
                (false, false, false, false, "610001", 110)),
            ("ADVANCE",   "Salary Advance Recovery", "استرداد سلفة الراتب", 2, 3, 0, false,
                (false, false, false, false, "140003", 120)),
            ("LOAN",      "Loan Instalment",         "قسط القرض",      2, 3, 0, false,
                (false, false, false, false, "140003", 130)),
            ("OTHERDED",  "Other Deduction",         "خصومات أخرى",    2, 3, 0, false,
                (false, false, false, false, "630013", 140)),
        ];
    }
}
