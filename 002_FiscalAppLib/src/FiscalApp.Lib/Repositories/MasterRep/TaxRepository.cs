/*
 * Stores tax templates in TblTaxTemplate and their group membership in TblTaxGroupMembers, where a
 * group template lists child templates by Id. AddAsync and UpdateAsync first run
 * ValidateAndOptimizeModelAsync, which normalises the model in place and throws on a bad one. They
 * then write the template and its member links inside one transaction. Reads rebuild each group's
 * Children from the link rows and replace a group's Rate with the sum of its children's rates.
 * Every query text goes through the shared SqlQuery field, so it is set right before each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.MasterModels;
using System.Data;
using FiscalApp.Lib.Repositories.CommonRep;
using FiscalApp.Models.EInvoicingModels;
using MySqlConnector;

namespace FiscalApp.Lib.Repositories.MasterRep
{
    public class TaxRepository : MasterBase, IMasterRepository<TaxTemplate> 
    {
        public TaxRepository(ITenantContext tenantContext) : base(tenantContext)
        {
            
        }
        public async Task<bool> AddAsync(TaxTemplate model)
        {
            // Validation runs before any connection opens. It may flip IsGroup and clear or
            // default the exemption and category fields, so the INSERT writes the normalised
            // values, and a duplicate name or bad code throws before anything is written.
            await ValidateAndOptimizeModelAsync(model);

            using (var connection = DapperConnection())
            {
                // BeginTransaction needs an open connection, so the connection is opened here when
                // it is still closed.
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        SqlQuery = @"
                INSERT INTO TblTaxTemplate (Name, Description, Type, Rate, RecevableAccId, PayableAccId, IsGroup, ZatcaExemptionCode, ZatcaExemptionReason, UaeTaxCategory)
                VALUES (@Name, @Description, @Type, @Rate, @RecevableAccId, @PayableAccId, @IsGroup, @ZatcaExemptionCode, @ZatcaExemptionReason, @UaeTaxCategory);
                SELECT LAST_INSERT_ID();";

                        // 1. Insert main template and get ID
                        int generatedId = await connection.QuerySingleAsync<int>(SqlQuery, model, transaction);

                        
                        // IsGroup was recomputed by validation to mean Children is non-empty. Each
                        // child contributes only its Id, e.g. children 3 and 7 yield the link rows
                        // (newId, 3) and (newId, 7).
                        if (model.IsGroup && model.Children != null)
                        {
                            SqlQuery = "INSERT INTO TblTaxGroupMembers (ParentGroupId, ChildTaxId) VALUES (@ParentId, @ChildId);";
                            foreach (var child in model.Children)
                            {
                                await connection.ExecuteAsync(SqlQuery, new { ParentId = generatedId, ChildId = child.Id }, transaction);
                            }
                        }

                        // The commit comes only after every link row succeeds; the method never
                        // returns false, and failures surface as exceptions.
                        transaction.Commit();
                        return true;
                    }
                    catch
                    {
                        // Any failure, including a child Id the database rejects, also undoes the
                        // template insert, and the original exception is rethrown unchanged.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }

        public async Task<bool> UpdateAsync(TaxTemplate model)
        {
            // The duplicate-name check excludes model.Id, so a template can keep its own name.
            await ValidateAndOptimizeModelAsync(model);

            using (var connection = DapperConnection())
            {
                if (connection.State == ConnectionState.Closed)
                {
                    connection.Open();
                }
                using (var transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // 1. Update main record
                        SqlQuery = @"
                UPDATE TblTaxTemplate 
                SET Name = @Name, Description = @Description, Type = @Type, Rate = @Rate, 
                    RecevableAccId = @RecevableAccId, PayableAccId = @PayableAccId, IsGroup = @IsGroup,
                    ZatcaExemptionCode = @ZatcaExemptionCode, ZatcaExemptionReason = @ZatcaExemptionReason, UaeTaxCategory = @UaeTaxCategory
                WHERE Id = @Id";
                        await connection.ExecuteAsync(SqlQuery, model, transaction);

                        // 2. Clear old group members to re-sync
                        SqlQuery = "DELETE FROM TblTaxGroupMembers WHERE ParentGroupId = @Id";
                        // Members are replaced wholesale rather than diffed: every link for this
                        // parent is deleted, then the current Children are re-inserted, so a
                        // template that validation turned into a non-group ends with no links.
                        await connection.ExecuteAsync(SqlQuery, new { model.Id }, transaction);

                        // 3. Insert updated group members
                        if (model.IsGroup && model.Children != null)
                        {
                            SqlQuery = "INSERT INTO TblTaxGroupMembers (ParentGroupId, ChildTaxId) VALUES (@ParentId, @ChildId);";
                            foreach (var child in model.Children)
                            {
                                await connection.ExecuteAsync(SqlQuery, new { ParentId = model.Id, ChildId = child.Id }, transaction);
                            }
                        }

                        transaction.Commit();
                        return true;
                    }
                    catch
                    {
                        // The link delete ran in the same transaction, so rolling back restores
                        // the old members as well as the old template values.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
        }


        public Task<bool> ToggleStatusAsync(int id, bool isActive)
        {
            // Tax templates have no active flag, so this and GetActiveAsync throw instead of
            // returning data.
            throw new NotSupportedException("Tax templates do not support an active/inactive status.");
        }

        public async Task<bool> DeleteAsync(int id)
        {
            SqlQuery = "DELETE FROM TblTaxTemplate WHERE Id = @Id";

            try
            {
                // Returns false when no row has that Id.
                int rows = await ExecuteAsync(SqlQuery, new { Id = id });
                return rows > 0;
            }
            catch (MySqlException ex) when (ex.Number == 1451) // Dependency Constraint
            {
                // The dependency-constraint error is turned into a message explaining that the
                // template is still referenced; the MySQL exception is kept as the inner
                // exception.
                throw new InvalidOperationException("This tax template cannot be deleted because it is actively assigned to transactions or configurations.", ex);
            }
            catch (Exception ex)
            {
                // Any other failure is rethrown as a plain Exception carrying only the message,
                // without the original type or stack trace.
                throw new Exception(ex.Message);
            }
        }

        public async Task<IEnumerable<TaxTemplate>> GetAllAsync()
        {
            // Two result sets in one round trip, first every template and then every link row, are
            // joined in memory instead of in SQL.
            SqlQuery = @"
            SELECT * FROM TblTaxTemplate;
            SELECT ParentGroupId, ChildTaxId FROM TblTaxGroupMembers;";

            using var connection = DapperConnection();
            using var multi = await connection.QueryMultipleAsync(SqlQuery);

            // 1. Read all tax templates
            var allTaxes = (await multi.ReadAsync<TaxTemplate>()).ToList();

            // 2. Read all group members (this returns dynamic objects)
            var groupMembers = (await multi.ReadAsync<dynamic>()).ToList();

            // 3. Create a dictionary for fast lookups
            var taxDictionary = allTaxes.ToDictionary(t => t.Id);

            // 4. Link children to parents in memory
            foreach (var member in groupMembers)
            {
                // Cast dynamic to int
                int parentId = (int)member.ParentGroupId;
                int childId = (int)member.ChildTaxId;

                // Link rows whose parent or child Id has no template are ignored. A child linked
                // under several parents is the same object instance in each parent's Children.
                if (taxDictionary.TryGetValue(parentId, out var parent) &&
                    taxDictionary.TryGetValue(childId, out var child))
                {
                    // Children may come back null from the read, so the list is created on the
                    // first link.
                    parent.Children ??= new List<TaxTemplate>();
                    parent.Children.Add(child);
                }
            }

            // 5. Calculate aggregate rates for groups
            foreach (var group in allTaxes.Where(t => t.IsGroup))
            {
                if (group.Children != null && group.Children.Any())
                {
                    // A group's stored Rate is replaced by the sum of its direct children, e.g.
                    // children at 5 and 10 give 15. A group with no link rows keeps its stored
                    // Rate.
                    group.Rate = group.Children.Sum(c => c.Rate);
                }
            }

            return allTaxes;
        }

        public async Task<TaxTemplate?> GetByIdAsync(int id)
        {
            using var connection = DapperConnection();

            // We return Parent first, then its Children
            using var multi = await connection.QueryMultipleAsync(@"
            SELECT * FROM TblTaxTemplate WHERE Id = @Id;
            SELECT t.* FROM TblTaxTemplate t
            INNER JOIN TblTaxGroupMembers m ON t.Id = m.ChildTaxId
            WHERE m.ParentGroupId = @Id;", new { Id = id });

            // The first set holds at most one row; for a missing Id the method returns null
            // without reading the member set.
            var tax = await multi.ReadFirstOrDefaultAsync<TaxTemplate>();

            if (tax != null)
            {
                // Children is always a list here, empty for a template with no links. Unlike
                // GetAllAsync, a group with no members gets Rate 0, because the sum of an empty
                // list is 0.
                tax.Children = (await multi.ReadAsync<TaxTemplate>()).ToList();
                if (tax.IsGroup)
                {
                    tax.Rate = tax.Children.Sum(c => c.Rate);
                }
            }

            return tax;
        }

        public async Task<bool> ValidateAndOptimizeModelAsync(TaxTemplate model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("Invalid Model!!!");
            }

            // IsGroup is derived from Children and overrides whatever the caller sent: a non-empty
            // list makes a group, and null or empty makes a leaf.
            if (model.Children != null && model.Children.Any())
            {
                model.IsGroup = true;
            }
            else
            {
                model.IsGroup = false;
            }

            #region Check duplicate tax name

            SqlQuery = @"
SELECT COUNT(*) FROM `TblTaxTemplate`
WHERE `Name` = @Name AND `Id` <> @Id;";

            // Rows with model.Id are excluded so an update may keep its own name; a match on any
            // other row throws.
            int nameCount = await ExecuteScalarAsync<int>(SqlQuery, new
            {
                model.Name,
                model.Id
            });

            if (nameCount > 0)
            {
                throw new InvalidOperationException("A tax named '" + model.Name + "' already exists.");
            }

            #endregion

            #region ZATCA — normalise and validate the exemption reason

            // Only a zero-rated VAT line carries an exemption reason; a taxable
            // (non-zero) line must have none, so a stale value never reaches the
            // signed XML. An unknown code would make ZATCA reject the invoice.
            model.ZatcaExemptionCode = string.IsNullOrWhiteSpace(model.ZatcaExemptionCode) || model.Rate != 0
                ? null
                : model.ZatcaExemptionCode.Trim();

            // The code is checked only after normalising. A non-zero rate or a blank code has
            // already become null and skips the check, so e.g. Rate 15 with a code set is stored
            // without one.
            if (model.ZatcaExemptionCode is not null && !ZatcaExemptionCodes.IsKnown(model.ZatcaExemptionCode))
            {
                throw new InvalidOperationException("'" + model.ZatcaExemptionCode + "' is not a ZATCA exemption reason code.");
            }

            // The reason text goes verbatim into the signed XML — default it from
            // the catalogue when the operator picked only the code.
            model.ZatcaExemptionReason = model.ZatcaExemptionCode is null
                ? null
                : string.IsNullOrWhiteSpace(model.ZatcaExemptionReason)
                    ? ZatcaExemptionCodes.DefaultText(model.ZatcaExemptionCode)
                    : model.ZatcaExemptionReason.Trim();

            #endregion

            #region UAE — normalise and check the tax category code

            // Only a leaf goes into UBL tax totals — a group expands into its
            // members, each carrying its own code.
            model.UaeTaxCategory = string.IsNullOrWhiteSpace(model.UaeTaxCategory) ? null : model.UaeTaxCategory.Trim().ToUpperInvariant();

            // The category was trimmed and upper-cased, so " s " becomes S. Groups skip both
            // checks but still store the normalised value.
            if (model.UaeTaxCategory is not null && !model.IsGroup)
            {
                if (!UaeTaxCategories.IsKnown(model.UaeTaxCategory))
                {
                    throw new InvalidOperationException("'" + model.UaeTaxCategory + "' is not a UAE tax category.");
                }

                // S must carry 5% and every other category must carry 0%, or the
                // invoice computes a VAT that contradicts its own category.
                if (model.UaeTaxCategory == "S" ? model.Rate != 5m : model.Rate != 0)
                {
                    // e.g. S with Rate 15 throws the 5% message, and any other known category with
                    // Rate 5 throws the 0% message.
                    throw new InvalidOperationException(model.UaeTaxCategory == "S"
                        ? "The UAE standard-rated category (S) needs a 5% rate."
                        : "The UAE category " + model.UaeTaxCategory + " needs a 0% rate.");
                }
            }

            #endregion

            // Returns true or throws. AddAsync and UpdateAsync ignore the result and rely on the
            // in-place changes to the model.
            return true;
        }

        public Task<IEnumerable<TaxTemplate>> GetActiveAsync()
        {
            throw new NotSupportedException("Tax templates do not support an active/inactive status.");
        }
    }
}
