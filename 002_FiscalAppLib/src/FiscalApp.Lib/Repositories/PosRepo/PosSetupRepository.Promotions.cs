/*
 * Loads and saves discounts with their target rows, and dining areas with their tables, through
 * Dapper on connections from `DapperConnection`. Each read runs a few flat queries and attaches
 * the child rows to their parents in memory. Each save first validates and normalises the model.
 * Then, in one transaction, it checks the name for duplicates, inserts or updates the header row,
 * and rewrites the child rows, committing only at the end. A failure inside a transaction is
 * rolled back and rethrown as a plain `Exception` with the same message. Deletes refuse a discount
 * or area that orders already reference.
 */
using System.Data;
using Dapper;
using FiscalApp.Models;
using FiscalApp.Models.PosModels;

namespace FiscalApp.Lib.Repositories.PosRepo
{
	/// <summary>
	/// Discounts and dining areas, in their own partial. They share <c>PosSetupRepository</c>'s connection and
	/// <c>Clean</c> helper.
	/// </summary>
	public partial class PosSetupRepository
	{
		// ---- Discounts -------------------------------------------------------------------------

		public async Task<IEnumerable<PosDiscount>> GetDiscountsAsync()
		{
			using var cn = DapperConnection();
			var discounts = (await cn.QueryAsync<PosDiscount>(
				"SELECT * FROM `TblPosDiscount` ORDER BY `SortOrder`, `Name`;")).ToList();
			// All target rows for every discount are read once and filtered per discount below, so
			// the number of queries does not grow with the number of discounts.
			var targets = (await cn.QueryAsync<(int DiscountId, int TargetType, int TargetId)>(
				"SELECT `DiscountId`, `TargetType`, `TargetId` FROM `TblPosDiscountTarget`;")).ToList();

			var itemIds = targets.Where(t => t.TargetType == (int)PosDiscountTargetType.Item)
								 .Select(t => t.TargetId).Distinct().ToArray();
			// When no discount targets an item, the name query is skipped and an empty map is used
			// instead.
			var names = itemIds.Length == 0
				? new Dictionary<int, string>()
				: (await cn.QueryAsync<(int Id, string Name)>(
					"SELECT `ItemId`, `ItemName` FROM `TblItem` WHERE `ItemId` IN @Ids;", new { Ids = itemIds }))
					.ToDictionary(x => x.Id, x => x.Name);

			foreach (var d in discounts)
			{
				// Each discount's targets are split by `TargetType` into three lists; a target row
				// with any other type is not put in any list.
				d.ItemIds = targets.Where(t => t.DiscountId == d.Id && t.TargetType == (int)PosDiscountTargetType.Item)
								   .Select(t => t.TargetId).ToList();
				// Only ids found in `TblItem` get a name, so an item id with no item row stays in
				// `ItemIds` but has no `ItemNames` entry.
				d.ItemNames = d.ItemIds.Where(names.ContainsKey).ToDictionary(id => id, id => names[id]);
				d.PosGroupIds = targets.Where(t => t.DiscountId == d.Id && t.TargetType == (int)PosDiscountTargetType.PosGroup)
									   .Select(t => t.TargetId).ToList();
				d.TerminalIds = targets.Where(t => t.DiscountId == d.Id && t.TargetType == (int)PosDiscountTargetType.PosTerminal)
									   .Select(t => t.TargetId).ToList();
			}
			return discounts;
		}

		/// <summary>
		/// Returns the discount's id, which on insert is the new id, also written back into
		/// `model.Id`.
		/// </summary>
		public async Task<int> SaveDiscountAsync(PosDiscount model)
		{
			// A null name becomes empty, so the length check below rejects it the same way as a
			// blank name.
			model.Name = model.Name?.Trim() ?? string.Empty;
			model.RegionalName = Clean(model.RegionalName);
			if (model.Name.Length == 0 || model.Name.Length > 60)
				throw new InvalidOperationException("Discount name is required (up to 60 characters).");
			// `Enum.IsDefined` also rejects integers cast into the enum that match no named
			// member.
			if (!Enum.IsDefined(model.DiscountType) || !Enum.IsDefined(model.Scope))
				throw new InvalidOperationException("Choose the discount type and what it applies to.");
			if (model.Value <= 0)
				throw new InvalidOperationException("The discount value must be more than zero.");
			// Only percent discounts have an upper bound here; a fixed-value discount only has to
			// be above zero.
			if (model.DiscountType == PosDiscountType.Percent && model.Value > 100)
				throw new InvalidOperationException("A percent discount cannot be more than 100.");
			// The range is compared only when both dates are given, and equal dates pass.
			if (model.ValidFrom is not null && model.ValidTo is not null && model.ValidTo.Value < model.ValidFrom.Value)
				throw new InvalidOperationException("'Valid to' is before 'Valid from'.");
			if ((model.TimeFrom is null) != (model.TimeTo is null))
				throw new InvalidOperationException("Give both times of the daily window, or neither.");
			// Keeps only the low seven bits, one per weekday; for example 131 (0b10000011) becomes
			// 3 (0b11).
			model.DaysOfWeek &= 0b1111111;
			if (model.DaysOfWeek == 0)
				throw new InvalidOperationException("Choose at least one day of the week.");
			// Item and POS Group scopes each need at least one target of their kind, while
			// terminal targets are optional for every scope.
			if (model.Scope == PosDiscountScope.Items && !model.ItemIds.Any())
				throw new InvalidOperationException("Choose the items the discount applies to.");
			if (model.Scope == PosDiscountScope.PosGroup && !model.PosGroupIds.Any())
				throw new InvalidOperationException("Choose the POS Groups the discount applies to.");

			using var cn = DapperConnection();
			// `BeginTransaction` needs an open connection, so a closed one is opened first.
			if (cn.State == ConnectionState.Closed) cn.Open();
			using var transaction = cn.BeginTransaction();
			try
			{
				// The row being edited is excluded by `Id`, so saving a discount under its own
				// name is not a conflict.
				if (await cn.ExecuteScalarAsync<int>(
					"SELECT COUNT(*) FROM `TblPosDiscount` WHERE `Name` = @Name AND `Id` <> @Id;",
					new { model.Name, model.Id }, transaction) > 0)
					throw new InvalidOperationException($"A discount named '{model.Name}' already exists.");

				// Enums are passed as ints, and `.Date` drops any time of day from the validity
				// dates.
				var values = new
				{
					model.Id,
					model.Name,
					model.RegionalName,
					DiscountType = (int)model.DiscountType,
					model.Value,
					Scope = (int)model.Scope,
					model.RequiresApproval,
					ValidFrom = model.ValidFrom?.Date,
					ValidTo = model.ValidTo?.Date,
					model.TimeFrom,
					model.TimeTo,
					model.DaysOfWeek,
					model.SortOrder,
					model.IsActive
				};

				// A positive `Id` means update; zero or a negative value means insert.
				if (model.Id > 0)
				{
					var placed = await cn.ExecuteAsync(@"
UPDATE `TblPosDiscount` SET `Name` = @Name, `RegionalName` = @RegionalName, `DiscountType` = @DiscountType, `Value` = @Value, `Scope` = @Scope,
    `RequiresApproval` = @RequiresApproval, `ValidFrom` = @ValidFrom, `ValidTo` = @ValidTo, `TimeFrom` = @TimeFrom, `TimeTo` = @TimeTo,
    `DaysOfWeek` = @DaysOfWeek, `SortOrder` = @SortOrder, `IsActive` = @IsActive
WHERE `Id` = @Id;", values, transaction);
					// No matching row means the id was not found, and the transaction is rolled
					// back.
					if (placed == 0)
						throw new InvalidOperationException("Discount not found.");
				}
				else
				{
					// The insert and `LAST_INSERT_ID()` run as one batch on the same connection,
					// so the new id is read back and used for the target rows and the return
					// value.
					model.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosDiscount` (`Name`, `RegionalName`, `DiscountType`, `Value`, `Scope`, `RequiresApproval`, `ValidFrom`, `ValidTo`, `TimeFrom`, `TimeTo`,
    `DaysOfWeek`, `SortOrder`, `IsActive`)
VALUES (@Name, @RegionalName, @DiscountType, @Value, @Scope, @RequiresApproval, @ValidFrom, @ValidTo, @TimeFrom, @TimeTo, @DaysOfWeek, @SortOrder, @IsActive);
SELECT LAST_INSERT_ID();", values, transaction);
				}

				// Targets are rewritten as a whole: every old row for this discount is deleted,
				// then the current set is inserted.
				await cn.ExecuteAsync(
					"DELETE FROM `TblPosDiscountTarget` WHERE `DiscountId` = @Id;", new { model.Id }, transaction);
				// Scope picks which list is used, and terminal ids are added for every scope.
				// Non-positive ids are dropped and repeated pairs are merged. For example, Items
				// scope with `ItemIds` [5, 5, 0] and `TerminalIds` [2] gives (Item, 5) and
				// (PosTerminal, 2).
				var targets = (model.Scope switch
				{
					PosDiscountScope.Items => model.ItemIds.Select(id => (PosDiscountTargetType.Item, id)),
					PosDiscountScope.PosGroup => model.PosGroupIds.Select(id => (PosDiscountTargetType.PosGroup, id)),
					_ => Enumerable.Empty<(PosDiscountTargetType, int)>()
				})
				.Concat(model.TerminalIds.Select(id => (PosDiscountTargetType.PosTerminal, id)))
				.Where(t => t.Item2 > 0).Distinct()
				.Select(t => new { DiscountId = model.Id, TargetType = (int)t.Item1, TargetId = t.Item2 })
				.ToList();
				// Dapper runs the insert once for each element of the list.
				if (targets.Any())
					await cn.ExecuteAsync(
						"INSERT INTO `TblPosDiscountTarget` (`DiscountId`, `TargetType`, `TargetId`) VALUES (@DiscountId, @TargetType, @TargetId);",
						targets, transaction);

				transaction.Commit();
				return model.Id;
			}
			catch (Exception ex)
			{
				// Rethrowing wraps the original, so an `InvalidOperationException` raised above
				// reaches callers only as the `InnerException`.
				transaction.Rollback();
				throw new Exception(ex.Message, ex);
			}
		}

		public async Task DeleteDiscountAsync(int id)
		{
			// Any order that used this discount blocks the delete.
			if (await ExecuteScalarAsync<int>(
				"SELECT COUNT(*) FROM `TblPosOrderDiscount` WHERE `DiscountId` = @Id;", new { Id = id }) > 0)
				throw new InvalidOperationException(
					"This discount has been used on orders, so it cannot be deleted. Make it inactive instead.");

			if (await ExecuteAsync("DELETE FROM `TblPosDiscount` WHERE `Id` = @Id;", new { Id = id }) == 0)
				throw new InvalidOperationException("Discount not found.");
		}

		// ---- Dining areas, with their tables ------------------------------------------------------

		public async Task<IEnumerable<PosDiningArea>> GetDiningAreasAsync()
		{
			using var cn = DapperConnection();
			// The inner join to `TblBranch` returns only areas whose branch row exists, sorted by
			// branch name first.
			var areas = (await cn.QueryAsync<PosDiningArea>(@"
SELECT a.*, b.`Name` AS BranchName FROM `TblPosDiningArea` a INNER JOIN `TblBranch` b ON b.`Id` = a.`BranchId`
ORDER BY b.`Name`, a.`SortOrder`, a.`Name`;")).ToList();
			var tables = (await cn.QueryAsync<PosTable>(
				"SELECT * FROM `TblPosTable` ORDER BY `SortOrder`, `Name`;")).ToList();
			// Tables are loaded once for all areas and split by `AreaId`, keeping their sort
			// order. A table whose area is not in the list is not returned.
			foreach (var a in areas)
				a.Tables = tables.Where(t => t.AreaId == a.Id).ToList();
			return areas;
		}

		public async Task<int> SaveDiningAreaAsync(PosDiningArea model)
		{
			model.Name = model.Name?.Trim() ?? string.Empty;
			model.RegionalName = Clean(model.RegionalName);
			// Table names are trimmed and checked before any query runs. Seats are clamped, not
			// rejected: 0 becomes 1 and 150 becomes 99.
			if (model.BranchId <= 0)
				throw new InvalidOperationException("Choose the branch.");
			if (model.Name.Length == 0 || model.Name.Length > 60)
				throw new InvalidOperationException("Area name is required (up to 60 characters).");
			foreach (var t in model.Tables)
			{
				t.Name = t.Name?.Trim() ?? string.Empty;
				if (t.Name.Length == 0 || t.Name.Length > 30)
					throw new InvalidOperationException("Every table needs a name (up to 30 characters).");
				t.Seats = Math.Clamp(t.Seats, 1, 99);
			}
			// Names are compared case-insensitively within the submitted list only, so "Bar 1" and
			// "bar 1" conflict.
			var duplicate = model.Tables.GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
										.FirstOrDefault(g => g.Count() > 1);
			if (duplicate != null)
				throw new InvalidOperationException($"Table '{duplicate.Key}' is listed twice.");

			using var cn = DapperConnection();
			if (cn.State == ConnectionState.Closed) cn.Open();
			using var transaction = cn.BeginTransaction();
			try
			{
				// Area names need only be unique within one branch.
				if (await cn.ExecuteScalarAsync<int>(
					"SELECT COUNT(*) FROM `TblPosDiningArea` WHERE `BranchId` = @BranchId AND `Name` = @Name AND `Id` <> @Id;",
					new { model.BranchId, model.Name, model.Id }, transaction) > 0)
					throw new InvalidOperationException($"This branch already has an area named '{model.Name}'.");

				if (model.Id > 0)
				{
					// The stored branch is read to detect a move; a null result means no area has
					// this id.
					var oldBranch = await cn.ExecuteScalarAsync<int?>(
						"SELECT `BranchId` FROM `TblPosDiningArea` WHERE `Id` = @Id;", new { model.Id }, transaction);
					if (oldBranch == null)
						throw new InvalidOperationException("Area not found.");
					// Moving an area between branches would strand its open orders' tables, so it's allowed only while no order has
					// used a table of this area.
					if (oldBranch.Value != model.BranchId && await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblPosOrder` o INNER JOIN `TblPosTable` t ON t.`Id` = o.`TableId` WHERE t.`AreaId` = @Id;",
						new { model.Id }, transaction) > 0)
						throw new InvalidOperationException("This area's tables have orders, so it cannot move to another branch.");
					// The model is bound directly; its `Tables` list is not used by this
					// statement.
					await cn.ExecuteAsync(@"
UPDATE `TblPosDiningArea` SET `BranchId` = @BranchId, `Name` = @Name, `RegionalName` = @RegionalName, `SortOrder` = @SortOrder, `IsActive` = @IsActive
WHERE `Id` = @Id;", model, transaction);
				}
				else
				{
					model.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosDiningArea` (`BranchId`, `Name`, `RegionalName`, `SortOrder`, `IsActive`) VALUES (@BranchId, @Name, @RegionalName, @SortOrder, @IsActive);
SELECT LAST_INSERT_ID();", model, transaction);
				}

				// Tables are kept as a set: submitted ones are upserted, the rest are deleted. One that still has open
				// orders blocks the save - deleting its row would take those orders with it.
				var keepIds = model.Tables.Where(t => t.Id > 0).Select(t => t.Id).ToList();
				// Stored tables of this area that are missing from the submitted list are the ones
				// to remove; a new area has none.
				var current = (await cn.QueryAsync<(int Id, string Name)>(
					"SELECT `Id`, `Name` FROM `TblPosTable` WHERE `AreaId` = @Id;", new { model.Id }, transaction))
					.Where(t => !keepIds.Contains(t.Id));
				foreach (var t in current)
				{
					var used = await cn.ExecuteScalarAsync<int>(
						"SELECT COUNT(*) FROM `TblPosOrder` WHERE `TableId` = @Id;", new { Id = t.Id }, transaction);
					// A table that was never used on an order is deleted outright.
					if (used == 0)
					{
						await cn.ExecuteAsync("DELETE FROM `TblPosTable` WHERE `Id` = @Id;", new { Id = t.Id }, transaction);
						continue;
					}
					var open = await cn.ExecuteScalarAsync<int>(
						"SELECT COUNT(*) FROM `TblPosOrder` WHERE `TableId` = @Id AND `Status` IN (1, 2);",
						new { Id = t.Id }, transaction);
					// A used table without open orders is kept inactive and renamed. For example,
					// "Window" with Id 12 becomes "Window (old 12)", cut to 30 characters.
					if (open > 0)
						throw new InvalidOperationException($"Table {t.Name} has open orders. Settle or move them first.");
					// Keeps the history but hides the table from the floor.
					await cn.ExecuteAsync(
						"UPDATE `TblPosTable` SET `IsActive` = 0, `Name` = LEFT(CONCAT(`Name`, ' (old ', `Id`, ')'), 30) WHERE `Id` = @Id;",
						new { Id = t.Id }, transaction);
				}

				// `SortOrder` is rewritten from list position, starting at 1, so the submitted
				// order replaces the stored one.
				var sort = 0;
				foreach (var t in model.Tables)
				{
					t.AreaId = model.Id;
					t.SortOrder = ++sort;
					if (t.Id > 0)
					{
						// The `AreaId` condition makes a table id from another area, or an unknown
						// id, match no row, and the save fails.
						if (await cn.ExecuteAsync(@"
UPDATE `TblPosTable` SET `Name` = @Name, `Seats` = @Seats, `SortOrder` = @SortOrder, `IsActive` = @IsActive WHERE `Id` = @Id AND `AreaId` = @AreaId;",
							t, transaction) == 0)
							throw new InvalidOperationException($"Table {t.Name} belongs to another area.");
					}
					else
					{
						// New tables get their generated id written back into the submitted model.
						t.Id = await cn.ExecuteScalarAsync<int>(@"
INSERT INTO `TblPosTable` (`AreaId`, `Name`, `Seats`, `SortOrder`, `IsActive`) VALUES (@AreaId, @Name, @Seats, @SortOrder, @IsActive);
SELECT LAST_INSERT_ID();", t, transaction);
					}
				}

				transaction.Commit();
				return model.Id;
			}
			catch (Exception ex)
			{
				transaction.Rollback();
				throw new Exception(ex.Message, ex);
			}
		}

		/// <summary>
		/// All checks and deletes run in one transaction, so a failed step leaves the area and its
		/// tables unchanged.
		/// </summary>
		public async Task DeleteDiningAreaAsync(int id)
		{
			using var cn = DapperConnection();
			if (cn.State == ConnectionState.Closed) cn.Open();
			using var transaction = cn.BeginTransaction();
			try
			{
				// An order on any table of the area blocks the delete, whatever that order's
				// status.
				if (await cn.ExecuteScalarAsync<int>(@"
SELECT COUNT(*) FROM `TblPosOrder` o INNER JOIN `TblPosTable` t ON t.`Id` = o.`TableId` WHERE t.`AreaId` = @Id;", new { Id = id }, transaction) > 0)
					throw new InvalidOperationException(
						"This area's tables have orders, so it cannot be deleted. Make it inactive instead.");

				// The tables are deleted before the area row, and this delete is rolled back if
				// the area turns out not to exist.
				await cn.ExecuteAsync("DELETE FROM `TblPosTable` WHERE `AreaId` = @Id;", new { Id = id }, transaction);
				if (await cn.ExecuteAsync("DELETE FROM `TblPosDiningArea` WHERE `Id` = @Id;", new { Id = id }, transaction) == 0)
					throw new InvalidOperationException("Area not found.");

				transaction.Commit();
			}
			catch (Exception ex)
			{
				transaction.Rollback();
				throw new Exception(ex.Message, ex);
			}
		}
	}
}
