/*
 * Manages mobile phone records in TblMobileDevice: it lists paired phones and the users who may
 * get one, issues one-time eight-digit pairing codes, revokes paired phones and checks whether a
 * phone token is still valid. Each method opens its own connection from DapperConnection, and the
 * two write methods run inside a transaction together with an activity log entry, so the change
 * and its log entry commit or roll back as one. Rows created here carry only a hashed code and its
 * expiry. Listing and unpairing act only on rows whose PairedAt is set.
 */
using Dapper;
using FiscalApp.Lib.Helpers;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Repositories.PosRepo;
using FiscalApp.Models.MobileModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace FiscalApp.Lib.Repositories.MobileRepo
{
    public class MobileDeviceRepository : MasterBase, IMobileDeviceRepository
    {
        /// <summary>
        /// Lifetime of a pairing code in minutes, so a code issued at 12:00 UTC expires at 12:10
        /// UTC.
        /// </summary>
        private const int CodeMinutes = 10;

        public MobileDeviceRepository(ITenantContext tenantContext) : base(tenantContext)
        {
        }

        /// <summary>
        /// A null userId returns paired phones for every user. Pending code rows are skipped
        /// because their PairedAt is null. Ordering by "RevokedAt IS NULL DESC" puts active phones
        /// first, newest pairing first within each group.
        /// </summary>
        public async Task<List<MobileDevice>> GetDevicesAsync(int? userId)
        {
            using (IDbConnection cn = DapperConnection())
            {
                // The inner join drops phones whose owner row is gone. The creator name falls back
                // to an empty string, while RevokedByName stays null for active phones.
                IEnumerable<MobileDevice> rows = await cn.QueryAsync<MobileDevice>(@"
SELECT d.`Id`, d.`UserId`, u.`Name` AS UserName, d.`DeviceName`, d.`AppVersion`, d.`CreatedAt`, COALESCE(c.`Name`, '') AS CreatedByName,
       d.`PairedAt`, d.`LastSeenAt`, d.`RevokedAt`, r.`Name` AS RevokedByName
FROM `TblMobileDevice` d
INNER JOIN `TblAppUser` u ON u.`Id` = d.`UserId`
LEFT JOIN `TblAppUser` c ON c.`Id` = d.`CreatedByUserId`
LEFT JOIN `TblAppUser` r ON r.`Id` = d.`RevokedByUserId`
WHERE d.`PairedAt` IS NOT NULL AND (@UserId IS NULL OR d.`UserId` = @UserId)
ORDER BY d.`RevokedAt` IS NULL DESC, d.`PairedAt` DESC;", new { UserId = userId });
                return rows.ToList();
            }
        }

        /// <summary>
        /// Uses the same filter as CreatePairCodeAsync: active users not flagged POS-only, where a
        /// null flag counts as not POS-only. Every user listed here can therefore be given a code.
        /// </summary>
        public async Task<List<MobileDeviceUser>> GetUsersAsync()
        {
            using (IDbConnection cn = DapperConnection())
            {
                IEnumerable<MobileDeviceUser> rows = await cn.QueryAsync<MobileDeviceUser>(
                    "SELECT `Id`, `Name`, `Email` FROM `TblAppUser` WHERE `IsActive` = 1 AND COALESCE(`IsPosOnly`, 0) = 0 ORDER BY `Name`;");
                return rows.ToList();
            }
        }

        // Creates a one-time pairing code, replacing any earlier unused code for the user.
        public async Task<MobilePairCode> CreatePairCodeAsync(int companyId, int userId, int createdByUserId)
        {
            using (IDbConnection cn = DapperConnection())
            {
                // The connection has to be opened explicitly before a transaction can be started
                // on it.
                cn.Open();
                using (IDbTransaction transaction = cn.BeginTransaction())
                {
                    try
                    {
                        // If the user is missing, inactive or POS-only, the query yields null and
                        // the throw falls into the catch below, which rolls back.
                        var userName = await cn.ExecuteScalarAsync<string>(
                            "SELECT `Name` FROM `TblAppUser` WHERE `Id` = @Id AND `IsActive` = 1 AND COALESCE(`IsPosOnly`, 0) = 0;",
                            new { Id = userId }, transaction)
                            ?? throw new InvalidOperationException("User not found or not active.");

                        // Deletes only rows that never completed pairing, including expired ones.
                        // Paired and revoked phones are left untouched.
                        await cn.ExecuteAsync(
                            "DELETE FROM `TblMobileDevice` WHERE `UserId` = @UserId AND `TokenHash` IS NULL AND `PairedAt` IS NULL;",
                            new { UserId = userId }, transaction);

                        // The upper bound is exclusive, so values run from 0 to 99,999,999. "D8"
                        // zero-pads them, for example 42 becomes "00000042".
                        var digits = RandomNumberGenerator.GetInt32(0, 100000000).ToString("D8");
                        var expiresAt = DateTime.UtcNow.AddMinutes(CodeMinutes);
                        // LAST_INSERT_ID runs in the same batch on the same connection, so it
                        // returns this row's id. Only a hash of the code is stored, and the hash
                        // is keyed by companyId.
                        var id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblMobileDevice` (`UserId`, `PairCodeHash`, `PairCodeExpiresAt`, `CreatedByUserId`)
VALUES (@UserId, @Hash, @ExpiresAt, @CreatedBy);
SELECT LAST_INSERT_ID();",
                            new
                            {
                                UserId = userId,
                                Hash = CompanyRep.CompanyRepository.HashMobilePairCode(companyId, digits),
                                ExpiresAt = expiresAt,
                                CreatedBy = createdByUserId
                            }, transaction);

                        // The log entry is written in the same transaction, so it disappears if
                        // the commit never happens.
                        await ActivityLogHelper.LogAsync(cn, transaction, "MobileDevice", id, "PairCode",
                            "Mobile pairing code created for " + userName + ".", createdByUserId);
                        transaction.Commit();

                        // The plain code exists only in this return value. For company 7 and
                        // digits "00000042" the code is "7-0000-0042".
                        return new MobilePairCode
                        {
                            Code = companyId + "-" + digits.Substring(0, 4) + "-" + digits.Substring(4),
                            ExpiresAt = expiresAt,
                            UserName = userName
                        };
                    }
                    catch
                    {
                        // Rolls back any partial delete or insert, then rethrows the original
                        // exception unchanged.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Returns 0 when no row has that id.
        /// </summary>
        public async Task<int> GetDeviceUserIdAsync(int deviceId)
        {
            using (IDbConnection cn = DapperConnection())
            {
                var userId = await cn.ExecuteScalarAsync<int?>(
                    "SELECT `UserId` FROM `TblMobileDevice` WHERE `Id` = @Id;", new { Id = deviceId });
                return userId ?? 0;
            }
        }

        public async Task UnpairAsync(int deviceId, int byUserId)
        {
            using (IDbConnection cn = DapperConnection())
            {
                cn.Open();
                using (IDbTransaction transaction = cn.BeginTransaction())
                {
                    try
                    {
                        // The timestamp comes from the database clock in UTC. The row is kept, so
                        // it still appears in GetDevicesAsync together with the name of whoever
                        // revoked it.
                        var rows = await cn.ExecuteAsync(
                            "UPDATE `TblMobileDevice` SET `RevokedAt` = UTC_TIMESTAMP(), `RevokedByUserId` = @By WHERE `Id` = @Id AND `RevokedAt` IS NULL AND `PairedAt` IS NOT NULL;",
                            new { Id = deviceId, By = byUserId }, transaction);
                        // Zero rows covers an unknown id, a pending code row and an already
                        // revoked phone alike. The throw triggers the rollback in the catch.
                        if (rows == 0)
                        {
                            throw new InvalidOperationException("Phone not found or already unpaired.");
                        }

                        await ActivityLogHelper.LogAsync(cn, transaction, "MobileDevice", deviceId, "Unpaired",
                            "Mobile phone unpaired.", byUserId);
                        transaction.Commit();
                    }
                    catch
                    {
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        public async Task<bool> IsDeviceActiveAsync(string deviceToken, int userId)
        {
            using (IDbConnection cn = DapperConnection())
            {
                // The raw token is never sent to the database; it is hashed with the same routine
                // PosSaleRepository uses. The row must belong to the given user and must not be
                // revoked.
                var count = await cn.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM `TblMobileDevice` WHERE `TokenHash` = @Hash AND `UserId` = @UserId AND `RevokedAt` IS NULL;",
                    new { Hash = PosSaleRepository.HashToken(deviceToken), UserId = userId });
                return count > 0;
            }
        }
    }
}
