/*
 * Handles device-based sign-in for company tenants: pairing phones with a one-time code and a PIN,
 * signing paired phones and point-of-sale devices in with a stored device token and a PIN, and a
 * superuser reset that empties and rebuilds a company's own database. Each sign-in flow first
 * loads the company (by id, and by secret code once a device is paired), then opens a connection
 * to that company's database through its stored connection string and works on the device, user
 * and attempt tables there. Device tokens are stored only as hashes, so every lookup hashes the
 * presented token with PosSaleRepository.HashToken. PINs and master passwords are checked with
 * BCrypt. Failed attempts are counted in tenant tables and lead to expired codes, revoked phones
 * or timed lockouts, while successful sign-ins record a login session and blank the connection
 * string before returning.
 */
using Dapper;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.CompanyModels;
using FiscalApp.Models.MobileModels;
using FiscalApp.Models.NonDBModels;
using FiscalApp.Models.PosModels;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.PosRepo;
using MySqlConnector;
using BCrypt.Net;
using Microsoft.AspNetCore.DataProtection;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;



namespace FiscalApp.Lib.Repositories.CompanyRep
{
    public partial class CompanyRepository : RepoBase, ICompanyRepository
    {
        #region Mobile app: pairing and PIN login

        /// <summary>Pairs a phone from its pairing code and a chosen 4-digit PIN. Returns the
        /// login data together with the new device token.</summary>
        public async Task<MobileSignInResult> PairMobileDeviceAsync(MobilePairRequest request)
        {
            // Only the digits of the pairing code are kept, so spaces or dashes typed by the user
            // don't matter; a null code becomes empty.
            string clean = new string((request.PairCode ?? "").Where(char.IsDigit).ToArray());
            // The last 8 digits are the code and everything before them is the company id. For
            // example, "42-1234-5678" cleans to "4212345678", giving company 42 and code 12345678.
            // With 8 or fewer digits the prefix is empty, TryParse fails and the code is rejected.
            var cc = clean.Length > 8 ? clean[..^8] : "";
            if (!int.TryParse(cc, out var companyId) || companyId <= 0)
                throw new UnauthorizedAccessException("That pairing code is not valid. Check it and try again.");
            // This slice can't fail, because reaching here means clean has more than 8 digits.
            string code = clean[^8..];
            // The PIN must be exactly four characters, each a digit; a null or empty PIN is
            // refused.
            if (string.IsNullOrEmpty(request.Pin) || request.Pin.Length != 4 || !request.Pin.All(char.IsDigit))
                throw new UnauthorizedAccessException("Choose a 4-digit PIN.");

            // The secret code is passed as null, since a phone being paired doesn't hold one yet;
            // the PIN sign-in below passes the stored secret instead.
            var company = await LoadMobileCompanyAsync(companyId, null, "That pairing code is not valid or has expired. Create a new one in Fiscal.");
            using var cn = DapperConnection(company.HashedConnectionString ?? "");

            // Only a row whose code is unused (no token), unrevoked and unexpired can match; if
            // several share the hash, the newest Id is taken.
            const string selDev = "SELECT `Id`, `UserId`, `PinHash`, `FailedCount` FROM `TblMobileDevice` WHERE `PairCodeHash` = @Hash AND `TokenHash` IS NULL AND `RevokedAt` IS NULL AND `PairCodeExpiresAt` > UTC_TIMESTAMP() ORDER BY `Id` DESC LIMIT 1;";
            // The code is hashed together with the company id, so the stored hash is compared
            // rather than the raw 8 digits.
            var device = await cn.QueryFirstOrDefaultAsync<MobileDeviceRow>(selDev, new { Hash = HashMobilePairCode(companyId, code) });
            if (device is null)
            {
                // A wrong code also counts against every live (unused, unexpired) code, so the 8 digits
                // can't be guessed by brute force.
                await cn.ExecuteAsync("UPDATE `TblMobileDevice` SET `FailedCount` = `FailedCount` + 1 WHERE `TokenHash` IS NULL AND `RevokedAt` IS NULL AND `PairCodeExpiresAt` > UTC_TIMESTAMP();");
                // After the counters are raised, any live code that has reached MobileCodeAttempts
                // failures is expired at once, so it stops working even if later entered
                // correctly.
                await cn.ExecuteAsync(
                    "UPDATE `TblMobileDevice` SET `PairCodeExpiresAt` = UTC_TIMESTAMP() WHERE `TokenHash` IS NULL AND `RevokedAt` IS NULL AND `PairCodeExpiresAt` > UTC_TIMESTAMP() AND `FailedCount` >= @Max;",
                    new { Max = MobileCodeAttempts });
                throw new UnauthorizedAccessException("That pairing code is not valid or has expired. Create a new one in Fiscal.");
            }
            // The paired user must exist, be active and not be a POS-only user.
            var user = await cn.QuerySingleOrDefaultAsync<MobileUserRow>("SELECT `Id`, `Name`, `Email`, `IsMaster`, `IsActive`, `IsPosOnly` FROM `TblAppUser` WHERE `Id` = @Id;", new { Id = device.UserId });
            if (user is null || !user.IsActive || user.IsPosOnly)
                throw new UnauthorizedAccessException("This user cannot use the Fiscal mobile app.");

            // The login data is built before the code is consumed; if the consuming update below
            // finds nothing, this data is simply thrown away.
            var login = await BuildMobileLoginAsync(company, user);
            // 32 random bytes, Base64 encoded with padding removed and '+'/'/' swapped for
            // '-'/'_', give a 43-character URL-safe token.
            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Consume the code atomically -- two phones entering the same code can't both pair.
            int consumed = await cn.ExecuteAsync(@"
UPDATE `TblMobileDevice`
SET `TokenHash` = @TokenHash, `PinHash` = @PinHash, `PairCodeHash` = NULL, `PairCodeExpiresAt` = NULL, `FailedCount` = 0,
    `DeviceName` = @DeviceName, `AppVersion` = @AppVersion, `PairedAt` = UTC_TIMESTAMP(), `LastSeenAt` = UTC_TIMESTAMP()
WHERE `Id` = @Id AND `TokenHash` IS NULL AND `RevokedAt` IS NULL;",
                new { device.Id, TokenHash = PosSaleRepository.HashToken(token), PinHash = BCrypt.Net.BCrypt.HashPassword(request.Pin), DeviceName = Clip(request.DeviceName, 100) ?? "Phone", AppVersion = Clip(request.AppVersion, 30) });
            // Zero rows means another request gave this row a token, or revoked it, between the
            // SELECT and this UPDATE.
            if (consumed == 0)
                throw new UnauthorizedAccessException("That pairing code has just been used. Create a new one in Fiscal.");

            login.LoginSessionId = await RecordTenantLoginAsync(login, true, request.ClientIpAddress, request.ClientUserAgent);
            // The connection string is cleared so the tenant database details are not part of the
            // returned result.
            login.HashedConnectionString = string.Empty;
            // This is the only place the raw token is handed out; only its hash is stored, so it
            // can't be recovered later.
            return new MobileSignInResult { Login = login, DeviceId = device.Id, DeviceToken = token };
        }

        /// <summary>Signs a paired phone in with its device token and PIN. Five wrong PINs in a row
        /// revoke the phone.</summary>
        public async Task<MobileSignInResult> AuthenticateMobilePinAsync(int companyId, string secretCode, string deviceToken, MobilePinLoginRequest request)
        {
            // Missing inputs are reported with MobileDeviceGoneException, the same as an unknown
            // token, which the caller can tell apart from a wrong PIN.
            if (companyId <= 0 || string.IsNullOrWhiteSpace(secretCode) || string.IsNullOrWhiteSpace(deviceToken))
                throw new MobileDeviceGoneException("This phone is no longer paired. Pair it again with a new code from Fiscal.");
            var company = await LoadMobileCompanyAsync(companyId, secretCode, "This phone is no longer paired. Pair it again with a new code from Fiscal.");
            using var cn = DapperConnection(company.HashedConnectionString ?? "");

            // A revoked or unknown token finds no row and is treated as an unpaired phone.
            var device = await cn.QuerySingleOrDefaultAsync<MobileDeviceRow>("SELECT `Id`, `UserId`, `PinHash`, `FailedCount` FROM `TblMobileDevice` WHERE `TokenHash` = @Hash AND `RevokedAt` IS NULL;", new { Hash = PosSaleRepository.HashToken(deviceToken) })
                ?? throw new MobileDeviceGoneException("This phone is no longer paired. Pair it again with a new code from Fiscal.");
            var user = await cn.QuerySingleOrDefaultAsync<MobileUserRow>("SELECT `Id`, `Name`, `Email`, `IsMaster`, `IsActive`, `IsPosOnly` FROM `TblAppUser` WHERE `Id` = @Id;", new { Id = device.UserId });
            // A missing or inactive user gets a plain authorization error, which leaves the phone
            // paired.
            if (user is null || !user.IsActive)
                throw new UnauthorizedAccessException("Your account is not active.");

            // A device with no stored PIN hash fails like a wrong PIN; a null PIN is checked as an
            // empty string.
            if (string.IsNullOrEmpty(device.PinHash) || !BCrypt.Net.BCrypt.Verify(request.Pin ?? "", device.PinHash))
            {
                // The counter is raised in SQL and read back, so the count reflects what is
                // stored. For example, a stored 3 becomes 4 and the message says "1 attempt(s)
                // left".
                await cn.ExecuteAsync("UPDATE `TblMobileDevice` SET `FailedCount` = `FailedCount` + 1 WHERE `Id` = @Id;", new { device.Id });
                int failed = await cn.ExecuteScalarAsync<int>("SELECT `FailedCount` FROM `TblMobileDevice` WHERE `Id` = @Id;", new { device.Id });
                const int lockAt = 5;
                if (failed >= lockAt)
                {
                    // Too many wrong PINs: the phone is revoked and has to be paired again.
                    await cn.ExecuteAsync("UPDATE `TblMobileDevice` SET `FailedCount` = @Failed, `RevokedAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;", new { Failed = failed, device.Id });
                    // The failed attempt is logged with only the connection string and user id,
                    // which is all the logging call gets here.
                    await RecordTenantLoginAsync(new TenantLoginData { HashedConnectionString = company.HashedConnectionString, TenantAppUserId = user.Id }, false, request.ClientIpAddress, request.ClientUserAgent);
                    throw new MobileDeviceGoneException("Too many wrong PINs. This phone was unpaired; pair it again with a new code from Fiscal.");
                }
                await RecordTenantLoginAsync(new TenantLoginData { HashedConnectionString = company.HashedConnectionString, TenantAppUserId = user.Id }, false, request.ClientIpAddress, request.ClientUserAgent);
                throw new UnauthorizedAccessException($"Wrong PIN. {lockAt - failed} attempt(s) left.");
            }

            var login = await BuildMobileLoginAsync(company, user);
            // A correct PIN resets the counter, so the lock needs five wrong PINs in a row.
            // COALESCE keeps the stored app version when none is sent.
            await cn.ExecuteAsync("UPDATE `TblMobileDevice` SET `FailedCount` = 0, `LastSeenAt` = UTC_TIMESTAMP(), `AppVersion` = COALESCE(@AppVersion, `AppVersion`) WHERE `Id` = @Id;", new { device.Id, AppVersion = Clip(request.AppVersion, 30) });
            login.LoginSessionId = await RecordTenantLoginAsync(login, true, request.ClientIpAddress, request.ClientUserAgent);
            login.HashedConnectionString = string.Empty;
            // No token is returned here, since the phone already holds it.
            return new MobileSignInResult { Login = login, DeviceId = device.Id };
        }

        /// <summary>Best-effort: tell Fiscal the phone is gone. Never throws — signing out must always
        /// succeed whatever the server has to say.</summary>
        public async Task ForgetMobileDeviceAsync(int companyId, string secretCode, string deviceToken)
        {
            // Every failure, including an unknown company or token, is swallowed so sign-out on
            // the phone always completes.
            try
            {
                // The error message is empty because any exception from this load is discarded
                // anyway.
                var company = await LoadMobileCompanyAsync(companyId, secretCode, "");
                using var cn = DapperConnection(company.HashedConnectionString ?? "");
                // RevokedByUserId is set to the device's own user, marking the revocation as done
                // by its owner.
                await cn.ExecuteAsync("UPDATE `TblMobileDevice` SET `RevokedAt` = UTC_TIMESTAMP(), `RevokedByUserId` = `UserId` WHERE `TokenHash` = @Hash AND `RevokedAt` IS NULL;", new { Hash = PosSaleRepository.HashToken(deviceToken) });
            }
            catch { }
        }
        #endregion

        #region Payment terminal devices (Android/iOS pairing + PIN login)

        /// <summary>The company + the paired device's branch/terminal, or an auth error if the token is
        /// unknown or the device/terminal has been unpaired or deactivated.</summary>
        private async Task<(TenantLoginData Company, PosDeviceRow Device)> ResolvePosDeviceAsync(int companyId, string secretCode, string deviceToken)
        {
            var company = await ResolveDeviceCompanyAsync(companyId, secretCode, deviceToken, "This device is not paired with a terminal.");
            // Point of Sale must be part of the company's subscription plan.
            if ((await GetTenantAccessAsync(companyId, secretCode))?.PosEnabled != true)
                throw new UnauthorizedAccessException("Point of Sale is not included in the subscription plan of " + company.CompanyName + ".");
            using var cn = DapperConnection(company.HashedConnectionString ?? "");

            // The device must be unrevoked, have DeviceKind 1 and belong to an active terminal;
            // the joins to terminal and branch supply the header fields returned to callers.
            var device = await cn.QuerySingleOrDefaultAsync<PosDeviceRow>(@"
SELECT d.`Id` AS DeviceId, t.`Id` AS TerminalId, t.`Code` AS TerminalCode, t.`Name` AS TerminalName, b.`Name` AS BranchName
FROM `TblPosDevice` d
INNER JOIN `TblPosTerminal` t ON t.`Id` = d.`TerminalId`
INNER JOIN `TblBranch` b ON b.`Id` = t.`BranchId`
WHERE d.`TokenHash` = @Hash AND d.`RevokedAt` IS NULL AND d.`DeviceKind` = @Kind AND t.`IsActive` = 1;",
                new { Hash = PosSaleRepository.HashToken(deviceToken), Kind = 1 })
                ?? throw new UnauthorizedAccessException("This device was unpaired or its terminal is inactive. Pair it again.");
            return (company, device);
        }

        /// <summary>Finds the tenant company by id + secret, checks active and subscription.</summary>
        private async Task<TenantLoginData> ResolveDeviceCompanyAsync(int companyId, string secretCode, string deviceToken, string notPairedMessage)
        {
            if (companyId <= 0 || string.IsNullOrWhiteSpace(secretCode) || string.IsNullOrWhiteSpace(deviceToken))
                throw new UnauthorizedAccessException(notPairedMessage);
            // The LEFT JOINs keep a company with no subscription of Status 1, giving a null expiry
            // date that fails the check below; a null IsActive counts as active.
            SqlQuery = @"
SELECT c.Id AS CompanyId, c.CompanyName, c.DbConnectionString AS HashedConnectionString, c.CompanyVatRegNumber AS CompanyTaxId,
       c.SecretCode, p.PlanName AS SubscriptionPlanName, s.EndDate AS SubscriptionExpiryDate, COALESCE(c.IsActive, 1) AS CompanyIsActive
FROM TblCompanies c
LEFT JOIN TblCompanySubscriptions s ON s.CompanyId = c.Id AND s.Status = 1
LEFT JOIN TblSubscriptionPlans p ON p.Id = s.PlanId
WHERE c.Id = @Id AND c.SecretCode = @Secret;";
            var company = await GetDataSingleAsync<TenantLoginData>(SqlQuery, new { Id = companyId, Secret = secretCode })
                ?? throw new UnauthorizedAccessException(notPairedMessage);
            if (!company.CompanyIsActive)
                throw new UnauthorizedAccessException($"{company.CompanyName} is not active. Please contact support.");
            // Dates are compared in UTC by day only, so a subscription ending today still works
            // for the rest of that day.
            if (!company.SubscriptionExpiryDate.HasValue || company.SubscriptionExpiryDate.Value.Date < DateTime.UtcNow.Date)
                throw new UnauthorizedAccessException($"The subscription plan for {company.CompanyName} has expired.");
            return company;
        }

        /// <summary>Terminal header + the staff tiles for that terminal (no PINs in the payload).</summary>
        public async Task<PosDeviceInfo> GetPosDeviceInfoAsync(int companyId, string secretCode, string deviceToken)
        {
            var (company, device) = await ResolvePosDeviceAsync(companyId, secretCode, deviceToken);
            using var cn = DapperConnection(company.HashedConnectionString ?? "");

            // Only active users assigned to this terminal are listed; HasPin says whether a PIN is
            // set without sending the hash.
            var staffRows = await cn.QueryAsync<PosStaffTile>(@"
SELECT u.`Id` AS UserId, u.`Name`, (u.`PosPinHash` IS NOT NULL) AS HasPin
FROM `TblAppUser` u
WHERE u.`IsActive` = 1 AND EXISTS (SELECT 1 FROM `TblPosTerminalUser` tu WHERE tu.`TerminalId` = @TerminalId AND tu.`UserId` = u.`Id`)
ORDER BY u.`Name`;", new { device.TerminalId });
            var staff = staffRows.ToList();

            // Fetching the terminal info also counts as the device being seen.
            await cn.ExecuteAsync("UPDATE `TblPosDevice` SET `LastSeenAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;", new { Id = device.DeviceId });
            return new PosDeviceInfo
            {
                TerminalId = device.TerminalId, TerminalCode = device.TerminalCode,
                TerminalName = device.TerminalName, BranchName = device.BranchName, CompanyName = company.CompanyName,
                Staff = staff
            };
        }

        /// <summary>Verifies the picked user's PIN on this device's terminal and returns the login data.
        /// Repeated wrong PINs lock that user out on this device for a while.</summary>
        public async Task<TenantLoginData> AuthenticatePosUserAsync(int companyId, string secretCode, string deviceToken, PosPinLoginRequest request)
        {
            var (company, device) = await ResolvePosDeviceAsync(companyId, secretCode, deviceToken);
            using var cn = DapperConnection(company.HashedConnectionString ?? "");

            var user = await cn.QuerySingleOrDefaultAsync<PosUserRow>("SELECT `Id`, `Name`, `Email`, `IsMaster`, `IsActive`, `IsPosOnly`, `PosPinHash` FROM `TblAppUser` WHERE `Id` = @Id;", new { Id = request.UserId });
            // The terminal assignment count is only queried when the user exists and is active,
            // because && stops early.
            var allowed = user is not null && user.IsActive &&
                (await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblPosTerminalUser` WHERE `TerminalId` = @TerminalId AND `UserId` = @UserId;", new { device.TerminalId, UserId = request.UserId })) > 0;
            if (!allowed || user is null) throw new UnauthorizedAccessException("You are not allowed on this terminal.");
            if (string.IsNullOrEmpty(user.PosPinHash))
                throw new UnauthorizedAccessException("No PIN is set for you yet. Ask a manager to set it in POS Staff.");

            // For POS-only users, UserEmail is filled with their name instead of their email.
            var login = new TenantLoginData
            {
                CompanyId = company.CompanyId, CompanyName = company.CompanyName, CompanyTaxId = company.CompanyTaxId,
                SecretCode = company.SecretCode, SubscriptionPlanName = company.SubscriptionPlanName,
                SubscriptionExpiryDate = company.SubscriptionExpiryDate, HashedConnectionString = company.HashedConnectionString,
                TenantAppUserId = user.Id, UserEmail = user.IsPosOnly ? user.Name : user.Email, UserName = user.Name, IsMaster = user.IsMaster
            };

            // This call throws on a locked user or a wrong PIN, so the steps below run only after
            // a correct PIN.
            await CheckDevicePinAsync(cn, login, user.PosPinHash, device.DeviceId, request);
            await cn.ExecuteAsync("UPDATE `TblPosDevice` SET `LastSeenAt` = UTC_TIMESTAMP() WHERE `Id` = @Id;", new { Id = device.DeviceId });
            login.LoginSessionId = await RecordTenantLoginAsync(login, true, request.ClientIpAddress, request.ClientUserAgent);
            // This runs while the connection string is still set; it is cleared only afterwards.
            await AttachTenantLoginData(login);
            login.HashedConnectionString = string.Empty;
            return login;
        }

        /// <summary>Checks the PIN and the per-(user, device) lockout.</summary>
        private async Task CheckDevicePinAsync(IDbConnection cn, TenantLoginData login, string pinHash, int deviceId, PosPinLoginRequest request)
        {
            // The lockout is keyed by user and device together, so a lock on one device doesn't
            // block the same user on another.
            var key = new { request.UserId, DeviceId = deviceId };
            // Settings come from row 1; if that row is missing, the defaults are 5 attempts and 5
            // minutes.
            var setting = (await cn.QueryAsync<(int LockAt, int Minutes)>("SELECT `PinLockAttempts`, `PinLockMinutes` FROM `TblPosSetting` WHERE `Id` = 1;")).FirstOrDefault((LockAt: 5, Minutes: 5));
            var lockedUntil = await cn.ExecuteScalarAsync<DateTime?>("SELECT `LockedUntil` FROM `TblPosPinAttempt` WHERE `UserId` = @UserId AND `DeviceId` = @DeviceId;", key);
            if (lockedUntil.HasValue && lockedUntil.Value > DateTime.UtcNow)
            {
                // The wait is rounded up to whole minutes and is at least 1; for example, 90
                // seconds left shows as 2 minutes.
                int remaining = Math.Max(1, (int)Math.Ceiling((lockedUntil.Value - DateTime.UtcNow).TotalMinutes));
                throw new UnauthorizedAccessException($"Too many wrong PINs. Try again in {remaining} minute(s).");
            }
            if (!BCrypt.Net.BCrypt.Verify(request.Pin ?? "", pinHash))
            {
                // The first failure inserts a row with count 1; when a row for this user and
                // device already exists under a unique key, its count is raised instead.
                await cn.ExecuteAsync("INSERT INTO `TblPosPinAttempt` (`UserId`, `DeviceId`, `FailedCount`, `LockedUntil`) VALUES (@UserId, @DeviceId, 1, NULL) ON DUPLICATE KEY UPDATE `FailedCount` = `FailedCount` + 1;", key);
                int failed = await cn.ExecuteScalarAsync<int>("SELECT `FailedCount` FROM `TblPosPinAttempt` WHERE `UserId` = @UserId AND `DeviceId` = @DeviceId;", key);
                // The failure is logged before the lock decision, so every wrong PIN is recorded,
                // including the one that triggers the lock.
                await RecordTenantLoginAsync(login, false, request.ClientIpAddress, request.ClientUserAgent);
                // Settings below 1 are raised to 1, so a bad setting can't make the limit zero or
                // negative.
                int lockAt = Math.Max(1, setting.LockAt);
                if (failed >= lockAt)
                {
                    // Reaching the limit resets the count to 0 and sets LockedUntil, so after the
                    // lock runs out the user gets the full number of attempts again. With LockAt
                    // 5, failures 1 to 4 report 4 to 1 attempts left and the fifth sets the lock.
                    await cn.ExecuteAsync("UPDATE `TblPosPinAttempt` SET `FailedCount` = 0, `LockedUntil` = DATE_ADD(UTC_TIMESTAMP(), INTERVAL @Minutes MINUTE) WHERE `UserId` = @UserId AND `DeviceId` = @DeviceId;",
                        new { Minutes = Math.Max(1, setting.Minutes), key.UserId, key.DeviceId });
                    throw new UnauthorizedAccessException($"Too many wrong PINs. Locked for {Math.Max(1, setting.Minutes)} minute(s).");
                }
                throw new UnauthorizedAccessException($"Wrong PIN. {lockAt - failed} attempt(s) left.");
            }
            // A correct PIN deletes the row, clearing both the count and any lock that has run
            // out.
            await cn.ExecuteAsync("DELETE FROM `TblPosPinAttempt` WHERE `UserId` = @UserId AND `DeviceId` = @DeviceId;", key);
        }


        #endregion

        #region Superuser: tenant database reset

        /// <summary>Empties a company's database after its name and master password are confirmed,
        /// builds its tables again and keeps only the master logins.</summary>
        public async Task<string?> ResetTenantDatabaseAsync(int companyId, TenantDatabaseResetRequest request)
        {
            var company = await GetSetupCompanyAsync(companyId);
            // A connection string that is blank or contains the text "server_name" is treated as
            // no database.
            if (string.IsNullOrWhiteSpace(company.DbConnectionString) || company.DbConnectionString.Contains("server_name"))
                throw new Exception("This company has no database yet.");
            // The typed name is compared trimmed and case-insensitive with the stored company
            // name.
            if (!string.Equals(request.ConfirmCompanyName?.Trim(), company.CompanyName?.Trim(), StringComparison.OrdinalIgnoreCase))
                throw new Exception("Type the company name exactly as shown to confirm.");
            if (!MasterPasswordMatches(request.MasterPassword, company.MasterPassword))
                throw new Exception("The master password is not correct.");

            var info = DatabaseConnectionInfo.Parse(company.DbConnectionString);
            // The reset is refused when another company's connection string points at the same
            // server and database (trimmed, case-insensitive), since emptying it would also remove
            // that company's data.
            var shared = (await GetDataListAsync<(int Id, string CompanyName, string ConnStr)>(
                    "SELECT `Id`, `CompanyName`, `DbConnectionString` FROM `TblCompanies` WHERE `Id` <> @Id;", new { Id = companyId }))
                .FirstOrDefault(o =>
                {
                    var c = DatabaseConnectionInfo.Parse(o.ConnStr);
                    return string.Equals(c.Server.Trim(), info.Server.Trim(), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(c.Database.Trim(), info.Database.Trim(), StringComparison.OrdinalIgnoreCase);
                });
            // FirstOrDefault on a tuple gives Id 0 when nothing matches, so an Id above 0 means a
            // sharing company was found.
            if (shared.Id > 0)
                throw new Exception($"This database is also used by {shared.CompanyName}. It was not reset.");

            await WipeTenantDatabaseAsync(company.DbConnectionString, company.SecretCode);

            // Only the master portal logins are kept, and open sessions are revoked.
            await ExecuteAsync("DELETE FROM `TblCompanyUser` WHERE `CompanyId` = @Id AND `IsMaster` = 0;", new { Id = companyId });
            await ExecuteAsync("UPDATE `TblRefreshToken` SET `RevokedAt` = UTC_TIMESTAMP() WHERE `CompanyId` = @Id AND `RevokedAt` IS NULL;", new { Id = companyId });

            // Only master users are passed on to the rebuild, matching the logins kept above.
            company.Users = company.Users?.Where(u => u.IsMaster).ToList();
            string? warning;
            try
            {
                warning = await PrepareTenantDatabaseAsync(company);
            }
            catch (Exception ex)
            {
                // The message tells the operator that the database is already empty and to run the
                // reset again; the original exception is kept as the inner one.
                throw new Exception($"The database was emptied but could not be built again: {ex.Message} Run Reset & Reconfigure again.", ex);
            }
            // Setup is set back to the TablesCreated step with its completion time cleared, and
            // the result text records the UTC time plus any warning.
            await ExecuteAsync(@"
UPDATE `TblCompanies` SET `SetupStep` = @Step, `SetupCompletedAt` = NULL, `InitDBResult` = @Result
WHERE `Id` = @Id;",
                new
                {
                    Id = companyId,
                    Step = (int)CompanySetupSteps.TablesCreated,
                    Result = $"Reset {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC; tables created" + (warning is null ? "" : "; " + warning)
                });
            // The warning is null when the rebuild reported none.
            return warning;
        }

        /// <summary>BCrypt-checks the typed master password against the stored hash.
        /// Any malformed hash simply fails the check.</summary>
        private static bool MasterPasswordMatches(string attempt, string hash)
        {
            // Empty inputs fail without calling BCrypt, and an exception from a malformed hash is
            // caught and treated as a mismatch.
            if (string.IsNullOrEmpty(attempt) || string.IsNullOrEmpty(hash)) return false;
            try { return BCrypt.Net.BCrypt.Verify(attempt, hash); }
            catch { return false; }
        }



        #endregion
    }
}
