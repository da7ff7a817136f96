/*
 * Reads and saves the tenant's SMTP sending account, keeping the password encrypted at rest
 * through IEmailCredentialProtector. Two reads return the same row: one for display with the
 * password blanked, one with it decrypted for sending mail. Saving checks the required fields
 * first. It then encrypts a newly entered password, or keeps the stored ciphertext when the field
 * is blank. Finally it updates the existing row or inserts the first one. Every query takes only
 * the first row, so the table is treated as holding one account.
 */
using System.Threading.Tasks;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Lib.Services;
using FiscalApp.Models.EmailModels;

namespace FiscalApp.Lib.Repositories.CommonRep
{
    public class TenantEmailAccountRepository : MasterBase, ITenantEmailAccountRepository
    {
        private readonly IEmailCredentialProtector _protector;

        public TenantEmailAccountRepository(ITenantContext tenantContext, IEmailCredentialProtector protector) : base(tenantContext)
        {
            _protector = protector;
        }

        public async Task<TenantEmailAccount> GetAsync()
        {
            // SELECT * feeds a value tuple, which Dapper fills by column position, not by name;
            // adding or reordering table columns changes what lands in each field.
            SqlQuery = @"SELECT * FROM `TblTenantEmailAccount` LIMIT 1;";

            // Columns: Id, SmtpHost, SmtpPort, SmtpUsername, SmtpPasswordEncrypted, UseSsl,
            // FromEmail, FromDisplayName, DefaultReplyTo, IsActive (in table column order).
            var row = await GetDataSingleAsync<(int Id, string SmtpHost, int SmtpPort, string SmtpUsername, string PasswordEnc, bool UseSsl,
                string FromEmail, string FromDisplayName, string DefaultReplyTo, bool IsActive)?>(SqlQuery);

            // A null tuple, as when no account has been saved, yields null rather than an empty
            // model.
            if (row == null) return null;

            return new TenantEmailAccount
            {
                Id = row.Value.Id,
                SmtpHost = row.Value.SmtpHost,
                SmtpPort = row.Value.SmtpPort,
                SmtpUsername = row.Value.SmtpUsername,
                SmtpPassword = null, // never expose the encrypted value
                UseSsl = row.Value.UseSsl,
                FromEmail = row.Value.FromEmail,
                FromDisplayName = row.Value.FromDisplayName,
                DefaultReplyTo = row.Value.DefaultReplyTo,
                IsActive = row.Value.IsActive
            };
        }

        /// <summary>
        /// Same positional read as GetAsync, but the stored ciphertext goes through the protector,
        /// so the caller gets the plain password where GetAsync blanks it.
        /// </summary>
        public async Task<TenantEmailAccount> GetWithDecryptedPasswordAsync()
        {
            SqlQuery = @"SELECT * FROM `TblTenantEmailAccount` LIMIT 1;";

            var row = await GetDataSingleAsync<(int Id, string SmtpHost, int SmtpPort, string SmtpUsername, string PasswordEnc, bool UseSsl,
                string FromEmail, string FromDisplayName, string DefaultReplyTo, bool IsActive)?>(SqlQuery);

            if (row == null) return null;

            return new TenantEmailAccount
            {
                Id = row.Value.Id,
                SmtpHost = row.Value.SmtpHost,
                SmtpPort = row.Value.SmtpPort,
                SmtpUsername = row.Value.SmtpUsername,
                SmtpPassword = _protector.Decrypt(row.Value.PasswordEnc),
                UseSsl = row.Value.UseSsl,
                FromEmail = row.Value.FromEmail,
                FromDisplayName = row.Value.FromDisplayName,
                DefaultReplyTo = row.Value.DefaultReplyTo,
                IsActive = row.Value.IsActive
            };
        }

        public async Task<bool> SaveAsync(TenantEmailAccount model, int userId)
        {
            // Both checks run before any database access, so invalid input changes nothing.
            if (string.IsNullOrWhiteSpace(model.SmtpHost))
                throw new System.InvalidOperationException("SMTP Host is required.");
            if (string.IsNullOrWhiteSpace(model.FromEmail))
                throw new System.InvalidOperationException("From Email is required.");

            SqlQuery = @"SELECT `Id`, `SmtpPasswordEncrypted` FROM `TblTenantEmailAccount` LIMIT 1;";
            // Only Id and the ciphertext are read: the Id picks the row to update, and the
            // ciphertext lets a blank password keep its stored value.
            var existing = await GetDataSingleAsync<(int Id, string PasswordEnc)?>(SqlQuery);

            string encryptedPassword;
            if (string.IsNullOrWhiteSpace(model.SmtpPassword))
            {
                // A blank password keeps the stored ciphertext unchanged, so editing only the host
                // with the password field empty writes back the same encrypted value. It throws
                // when no row exists yet or the stored ciphertext is null, so the first save must
                // supply a password.
                encryptedPassword = existing?.PasswordEnc
                    ?? throw new System.InvalidOperationException("SMTP Password is required for initial setup.");
            }
            else
            {
                // Only a non-blank entry is encrypted, and only the ciphertext is written to the
                // table.
                encryptedPassword = _protector.Encrypt(model.SmtpPassword);
            }

            // An existing row is updated by its Id, so later saves change that row instead of
            // adding another account.
            if (existing != null)
            {
                SqlQuery = @"
UPDATE `TblTenantEmailAccount` SET
    `SmtpHost` = @SmtpHost, `SmtpPort` = @SmtpPort, `SmtpUsername` = @SmtpUsername, `SmtpPasswordEncrypted` = @Password,
    `UseSsl` = @UseSsl, `FromEmail` = @FromEmail, `FromDisplayName` = @FromDisplayName, `DefaultReplyTo` = @DefaultReplyTo,
    `IsActive` = @IsActive, `UserIdModify` = @UserId
WHERE `Id` = @Id;";

                var affected = await ExecuteAsync(SqlQuery, new
                {
                    SmtpHost = model.SmtpHost,
                    SmtpPort = model.SmtpPort,
                    SmtpUsername = model.SmtpUsername,
                    Password = encryptedPassword,
                    UseSsl = model.UseSsl,
                    FromEmail = model.FromEmail,
                    FromDisplayName = model.FromDisplayName,
                    DefaultReplyTo = model.DefaultReplyTo,
                    IsActive = model.IsActive,
                    UserId = userId,
                    Id = existing.Value.Id
                });

                return affected > 0;
            }

            // Reached only when no row was found; UserIdModify records the saving user on the
            // first insert as well.
            SqlQuery = @"
INSERT INTO `TblTenantEmailAccount` (`SmtpHost`, `SmtpPort`, `SmtpUsername`, `SmtpPasswordEncrypted`, `UseSsl`, `FromEmail`, `FromDisplayName`, `DefaultReplyTo`, `IsActive`, `UserIdModify`)
VALUES (@SmtpHost, @SmtpPort, @SmtpUsername, @Password, @UseSsl, @FromEmail, @FromDisplayName, @DefaultReplyTo, @IsActive, @UserId);";

            var inserted = await ExecuteAsync(SqlQuery, new
            {
                SmtpHost = model.SmtpHost,
                SmtpPort = model.SmtpPort,
                SmtpUsername = model.SmtpUsername,
                Password = encryptedPassword,
                UseSsl = model.UseSsl,
                FromEmail = model.FromEmail,
                FromDisplayName = model.FromDisplayName,
                DefaultReplyTo = model.DefaultReplyTo,
                IsActive = model.IsActive,
                UserId = userId
            });

            return inserted > 0;
        }
    }
}
