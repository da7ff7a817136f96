using Dapper;
using FiscalApp.Lib.Repositories.InventoryRepo;
using FiscalApp.Lib.Repositories.MasterRep;
using FiscalApp.Lib.Repositories.MultiTenancyRep;
using FiscalApp.Models;
using FiscalApp.Models.MasterModels;
using MySqlConnector;
using Xunit;

namespace FiscalApp.Tests.Inventory
{
    // What the inventory tests add to StockSetup: another warehouse of the first branch, production and packing staff,
    // the repositories that take other repositories (built as a host builds them), and stock and journal read-backs.
    public static class InventorySetup
    {
        public static async Task<Warehouse> NewWarehouseAsync(TenantContext ctx, string name)
        {
            var warehouses = new WarehouseRepository(ctx);
            var code = "WH-" + Guid.NewGuid().ToString("N")[..6];
            Assert.True(await warehouses.AddAsync(new Warehouse { BranchId = 1, Code = code, Name = name + " " + code }));
            return (await warehouses.GetAllAsync()).Single(w => w.Code == code);
        }

        // The company's production or packing staff member (made on first use: the plan limits employees).
        public static async Task<int> StaffAsync(TenantContext ctx, EmployeeType type)
        {
            var employees = new EmployeeRepository(ctx);
            var code = "INV-" + (int)type;
            var staff = (await employees.GetActiveAsync()).FirstOrDefault(e => e.Code == code);
            if (staff == null)
            {
                Assert.True(await employees.AddAsync(new Employee { Name = type + " staff", Code = code, Email = "", PhoneNo = "", Note = "", EmployeeType = type, IsActive = true }));
                staff = (await employees.GetActiveAsync()).Single(e => e.Code == code);
            }
            return staff.Id;
        }

        public static InventoryRequestRepository Requests(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            return new InventoryRequestRepository(ctx, new ItemRepository(ctx, units), units);
        }

        public static StockTransferRepository Transfers(TenantContext ctx)
        {
            var units = new UnitRepository(ctx);
            return new StockTransferRepository(ctx, new UserBranchAccessRepository(ctx), Requests(ctx), new ItemRepository(ctx, units), units);
        }

        // On-hand base quantity of an item in a warehouse, from the stock ledger.
        public static async Task<decimal> OnHandAsync(TenantContext ctx, int itemId, int warehouseId)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            return await cn.ExecuteScalarAsync<decimal>(
                "SELECT COALESCE(SUM(Flow * BaseQty), 0) FROM TblStockLedger WHERE ItemId = @itemId AND WarehouseId = @warehouseId", new { itemId, warehouseId });
        }

        // Net debit (Dr - Cr) a document left on an account.
        public static async Task<decimal> NetAsync(TenantContext ctx, string refType, int refTrId, int accId)
        {
            using var cn = new MySqlConnection(ctx.ConnectionString);
            return await cn.ExecuteScalarAsync<decimal>(
                "SELECT COALESCE(SUM(DrAmount - CrAmount), 0) FROM TblJournalEntry WHERE RefType = @refType AND RefTrId = @refTrId AND AccId = @accId", new { refType, refTrId, accId });
        }
    }
}
