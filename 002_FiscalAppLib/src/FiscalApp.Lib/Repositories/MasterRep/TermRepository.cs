/*
 * Reads and writes payment terms in TblPaymentTerm through the MasterBase query helpers, with the
 * tenant context passed on to the base class. AddAsync and UpdateAsync both run
 * ValidateAndOptimizeModelAsync first. That call normalizes the model in place and throws
 * InvalidOperationException on bad or duplicate data before any write is sent. Every method stores
 * its statement in the inherited SqlQuery member before calling a helper, so the statement in use
 * is the one assigned last. Active-status operations throw NotSupportedException because terms
 * have no status column.
 */
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class TermRepository : MasterBase, IMasterRepository<PaymentTerm>
    {
        public TermRepository(ITenantContext tenantContext) : base(tenantContext) { }

        /// <summary>
        /// Lists every term sorted by NAME, with no status filter because terms have no active
        /// flag.
        /// </summary>
        public async Task<IEnumerable<PaymentTerm>> GetAllAsync()
        {
            SqlQuery = @"
SELECT `ID`, `NAME`, `DESCR`, `DAYS`, `EOM`, `EOM_PLUS_EOM`, `EOM_PLUS_DAYS`
FROM `TblPaymentTerm`
ORDER BY `NAME` ASC;";

            return await GetDataListAsync<PaymentTerm>(SqlQuery);
        }

        public async Task<PaymentTerm> GetByIdAsync(int id)
        {
            SqlQuery = @"
SELECT `ID`, `NAME`, `DESCR`, `DAYS`, `EOM`, `EOM_PLUS_EOM`, `EOM_PLUS_DAYS`
FROM `TblPaymentTerm`
WHERE `ID` = @Id;";

            return await GetDataSingleAsync<PaymentTerm>(SqlQuery, new { Id = id });
        }

        public async Task<bool> AddAsync(PaymentTerm model)
        {
            await ValidateAndOptimizeModelAsync(model);

            SqlQuery = @"
INSERT INTO `TblPaymentTerm` (`NAME`, `DESCR`, `DAYS`, `EOM`, `EOM_PLUS_EOM`, `EOM_PLUS_DAYS`)
VALUES (@NAME, @DESCR, @DAYS, @EOM, @EOM_PLUS_EOM, @EOM_PLUS_DAYS);";

            // ID is not in the column list, so only the six descriptive columns are supplied from
            // the model.
            var matches = await ExecuteAsync(SqlQuery, new
            {
                model.NAME,
                model.DESCR,
                model.DAYS,
                model.EOM,
                model.EOM_PLUS_EOM,
                model.EOM_PLUS_DAYS
            });

            // True when the statement reports at least one inserted row.
            return matches > 0;
        }

        public async Task<bool> UpdateAsync(PaymentTerm model)
        {
            await ValidateAndOptimizeModelAsync(model);

            SqlQuery = @"
UPDATE `TblPaymentTerm`
SET `NAME` = @NAME,
    `DESCR` = @DESCR,
    `DAYS` = @DAYS,
    `EOM` = @EOM,
    `EOM_PLUS_EOM` = @EOM_PLUS_EOM,
    `EOM_PLUS_DAYS` = @EOM_PLUS_DAYS
WHERE `ID` = @ID;";

            // ID feeds only the WHERE clause, so an ID that matches no row gives a count of zero
            // and a false result rather than an exception.
            var matches = await ExecuteAsync(SqlQuery, new
            {
                model.ID,
                model.NAME,
                model.DESCR,
                model.DAYS,
                model.EOM,
                model.EOM_PLUS_EOM,
                model.EOM_PLUS_DAYS
            });

            return matches > 0;
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = "DELETE FROM `TblPaymentTerm` WHERE `ID` = @Id;";
            var affected = await ExecuteAsync(SqlQuery, new { Id = id });

            return affected > 0;
        }

        /// <summary>
        /// Always throws, so callers must not offer a status toggle for payment terms.
        /// </summary>
        public Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            throw new NotSupportedException("Payment Terms do not support an active/inactive status.");
        }

        /// <summary>
        /// Changes the model in place so the write that follows stores the trimmed name and
        /// upper-cased flags. It either returns true or throws, never false.
        /// </summary>
        public async Task<bool> ValidateAndOptimizeModelAsync(PaymentTerm model)
        {
            // A null name becomes empty so the required check below rejects it instead of passing
            // null on.
            model.NAME = model.NAME?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(model.NAME))
            {
                throw new InvalidOperationException("Payment term name is required.");
            }

            if (model.DAYS < 0)
            {
                throw new InvalidOperationException("Days cannot be negative.");
            }

            if (model.EOM_PLUS_DAYS < 0)
            {
                throw new InvalidOperationException("EOM plus days cannot be negative.");
            }

            // Upper-casing before the check lets 'y' or 'n' pass and be stored as 'Y' or 'N'. Any
            // other character, including the '\0' of an unset char, is rejected below.
            model.EOM = char.ToUpperInvariant(model.EOM);
            model.EOM_PLUS_EOM = char.ToUpperInvariant(model.EOM_PLUS_EOM);

            if (model.EOM != 'Y' && model.EOM != 'N')
            {
                throw new InvalidOperationException("EOM flag must be 'Y' or 'N'.");
            }

            if (model.EOM_PLUS_EOM != 'Y' && model.EOM_PLUS_EOM != 'N')
            {
                throw new InvalidOperationException("EOM Plus EOM flag must be 'Y' or 'N'.");
            }

            // Counts other rows with the same name. Excluding the model's own ID lets an update
            // keep its name. For example, renaming term 5 to a name held by term 8 gives a count
            // of 1 and throws.
            SqlQuery = @"
SELECT COUNT(*) FROM `TblPaymentTerm`
WHERE `NAME` = @NAME AND `ID` <> @ID;";

            var duplicateCount = await ExecuteScalarAsync<int>(SqlQuery, new
            {
                model.NAME,
                model.ID
            });

            if (duplicateCount > 0)
            {
                throw new InvalidOperationException($"A payment term named '{model.NAME}' already exists.");
            }

            return true;
        }

        /// <summary>
        /// Always throws, like ToggleStatusAsync, since there is no status to filter on.
        /// </summary>
        public Task<IEnumerable<PaymentTerm>> GetActiveAsync()
        {
            throw new NotSupportedException("Payment Terms do not support an active/inactive status.");
        }
    }
}
