/*
 * Merges one warehouse into another and moves a warehouse to a second branch, checking the
 * previews, the stock on hand and the rows in the adjustment, stock ledger, journal and balance
 * tables. As a class fixture, the TenantFixture is shared by these three tests only. Warehouse 1
 * on branch 1, which the preview names Dubai Warehouse, is the merge target. SecondBranchAsync
 * adds the second branch the first time any test asks for it.
 */
using Dapper;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models.CommonModels;
using FiscalApp.Models.MasterModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.MasterData
{
    // Its own company: warehouses are merged away and moved to a second branch.
    public class WarehouseMergeMoveTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture _t;
        public WarehouseMergeMoveTests(TenantFixture t) => _t = t;

        /// <summary>
        /// Returns the new id by looking the warehouse up by name, so each name must be unique
        /// within the company.
        /// </summary>
        private static async Task<int> NewWarehouseAsync(TenantContext ctx, int branchId, string code, string name)
        {
            var warehouses = new WarehouseRepository(ctx);
            Assert.True(await warehouses.AddAsync(new Warehouse { BranchId = branchId, Code = code, Name = name }));
            return (await warehouses.GetAllAsync()).Single(w => w.Name == name).Id;
        }

        // The plan's second branch, added once.
        private static async Task<int> SecondBranchAsync(TenantContext ctx)
        {
            var branches = new BranchRepository(ctx);
            var branch = (await branches.GetAllAsync()).FirstOrDefault(b => b.Name == "Abu Dhabi Branch");
            // The tests may run in either order, so whichever asks first creates the region and
            // the branch, and later calls reuse them by name.
            if (branch == null)
            {
                var regions = new RegionRepository(ctx);
                await regions.AddAsync(new Region { CountryId = 784, Name = "Abu Dhabi" });
                await branches.AddAsync(new Branch { RegionId = (await regions.GetAllAsync()).Single(r => r.Name == "Abu Dhabi").Id, Code = "BR-AUH", Name = "Abu Dhabi Branch" });
                branch = (await branches.GetAllAsync()).Single(b => b.Name == "Abu Dhabi Branch");
            }
            return branch.Id;
        }

        [Fact]
        public async Task Merging_a_warehouse_moves_its_stock_and_documents_into_the_target_and_deletes_it()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            var item = await MasterSetup.NewProductAsync(ctx, await MasterSetup.CategoryAsync(ctx, "Merge tests"), "MRG-1", "Shelf bracket");
            int oldStore = await NewWarehouseAsync(ctx, 1, "WH-OLD", "Old Store");
            // 40 pieces go into Old Store and 10 into warehouse 1, each through one posted
            // adjustment.
            var adj = await MasterSetup.StockInAsync(ctx, item, 1, oldStore, 40, 2.5m);
            await MasterSetup.StockInAsync(ctx, item, 1, 1, 10, 2.5m);

            var merges = new WarehouseMergeRepository(ctx);
            var preview = await merges.PreviewAsync(oldStore, 1, user);
            Assert.True(preview.CanMerge);
            Assert.Equal(("Old Store", "Dubai Warehouse"), (preview.SourceName, preview.TargetName));
            // The preview counts the rows per table that point at the source: the one adjustment
            // and its one stock ledger row.
            Assert.Contains(preview.Tables, t => t.Table.Equals("TblStockLedger", StringComparison.OrdinalIgnoreCase) && t.Rows == 1);
            Assert.Contains(preview.Tables, t => t.Table.Equals("TblInventoryAdjustment", StringComparison.OrdinalIgnoreCase) && t.Rows == 1);

            var merged = await merges.MergeAsync(new WarehouseMergeRequest { SourceWarehouseId = oldStore, TargetWarehouseId = 1, DeleteSource = true, UserId = user });
            Assert.True(merged.Merged && merged.SourceDeleted);

            Assert.Null(await new WarehouseRepository(ctx).GetByIdAsync(oldStore));
            var onHand = await new ItemRepository(ctx, new UnitRepository(ctx)).GetOnHandByWarehouseAsync(item.ItemId);
            // After the merge, one warehouse row remains with 40 + 10 = 50 on hand.
            Assert.Equal((1, 50m), (Assert.Single(onHand).WarehouseId, onHand[0].OnHandQty));
            using var cn = new MySqlConnection(ctx.ConnectionString);
            // Checks in the database that the adjustment now points at warehouse 1 and that no
            // ledger row points at the deleted warehouse.
            Assert.Equal(1, await cn.ExecuteScalarAsync<int>("SELECT `WarehouseId` FROM `TblInventoryAdjustment` WHERE `Id` = @Id", new { adj.Id }));
            Assert.Equal(0, await cn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM `TblStockLedger` WHERE `WarehouseId` = @oldStore", new { oldStore }));
        }

        [Fact]
        public async Task Moving_a_warehouse_to_another_branch_takes_its_documents_and_their_journal_entries_along()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            int abuDhabi = await SecondBranchAsync(ctx);
            var item = await MasterSetup.NewProductAsync(ctx, await MasterSetup.CategoryAsync(ctx, "Move tests"), "MOV-1", "Cable tray");
            int yard = await NewWarehouseAsync(ctx, 1, "WH-YARD", "Yard Store");
            var adj = await MasterSetup.StockInAsync(ctx, item, 1, yard, 12, 30);

            var moves = new WarehouseBranchMoveRepository(ctx, new UserBranchAccessRepository(ctx));
            var preview = await moves.PreviewAsync(yard, abuDhabi, user);
            // The blockers are joined into the failure message so that a refused preview shows
            // why.
            Assert.True(preview.CanMove, string.Join(" ", preview.Blockers));
            Assert.Contains(preview.Tables, t => t.Table.Equals("TblInventoryAdjustment", StringComparison.OrdinalIgnoreCase));
            // The one posted adjustment for 12 pieces at 30 is expected to have two journal rows
            // to move.
            Assert.Equal(2, preview.JournalRows);

            Assert.True((await moves.MoveAsync(new WarehouseBranchMoveRequest { WarehouseId = yard, TargetBranchId = abuDhabi, UserId = user })).Moved);

            Assert.Equal(abuDhabi, (await new WarehouseRepository(ctx).GetByIdAsync(yard)).BranchId);
            using var cn = new MySqlConnection(ctx.ConnectionString);
            Assert.Equal(abuDhabi, await cn.ExecuteScalarAsync<int>("SELECT `BranchId` FROM `TblInventoryAdjustment` WHERE `Id` = @Id", new { adj.Id }));
            // The UNION of journal entry branches and account balance branches for that adjustment
            // must be only the new branch, so both tables must have been repointed.
            Assert.Equal(new[] { abuDhabi }, await cn.QueryAsync<int>(@"SELECT DISTINCT je.`BranchId` FROM `TblJournalEntry` je
                WHERE je.`RefType` = 'InventoryAdjustment' AND je.`RefTrId` = @Id
                UNION SELECT DISTINCT b.`BranchId` FROM `TblAccountBalance` b JOIN `TblJournalEntry` je ON je.`Id` = b.`TrId`
                WHERE je.`RefType` = 'InventoryAdjustment' AND je.`RefTrId` = @Id", new { adj.Id }));
        }

        [Fact]
        public async Task A_merge_into_itself_or_across_branches_and_a_move_to_its_own_branch_are_refused()
        {
            var ctx = _t.SignIn();
            int user = _t.Login.TenantAppUserId;
            int abuDhabi = await SecondBranchAsync(ctx);
            int remote = await NewWarehouseAsync(ctx, abuDhabi, "WH-MUS", "Mussafah Store");
            var merges = new WarehouseMergeRepository(ctx);

            Assert.Contains("two different warehouses", Assert.Single((await merges.PreviewAsync(1, 1, user)).Blockers));
            var across = await merges.PreviewAsync(remote, 1, user);
            Assert.Contains("different branches", Assert.Single(across.Blockers));
            // ThrowsAsync matches the exact type, so MergeAsync must throw a plain Exception
            // carrying the same reason the preview gave. Mussafah Store must still exist
            // afterwards.
            var refused = await Assert.ThrowsAsync<Exception>(() =>
                merges.MergeAsync(new WarehouseMergeRequest { SourceWarehouseId = remote, TargetWarehouseId = 1, DeleteSource = true, UserId = user }));
            Assert.Contains("different branches", refused.Message);
            Assert.NotNull(await new WarehouseRepository(ctx).GetByIdAsync(remote));

            var moves = new WarehouseBranchMoveRepository(ctx, new UserBranchAccessRepository(ctx));
            // Moving a warehouse to the branch it is already in is blocked in the preview and
            // throws in MoveAsync.
            Assert.Contains("is already in", Assert.Single((await moves.PreviewAsync(remote, abuDhabi, user)).Blockers));
            await Assert.ThrowsAsync<Exception>(() => moves.MoveAsync(new WarehouseBranchMoveRequest { WarehouseId = remote, TargetBranchId = abuDhabi, UserId = user }));
        }
    }
}
