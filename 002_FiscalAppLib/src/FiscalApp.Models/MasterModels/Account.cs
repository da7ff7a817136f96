/*
 * Holds an account: number, names, type, level, balance, status flags, parent link and audit
 * users, with a Children list of accounts that can nest into a tree.
 */
using FiscalApp.Models.NonDBModels;

namespace FiscalApp.Models.MasterModels
{
    public class Account
    {
        public decimal AccBalance { get; set; }
        public string? AccName { get; set; }
        public string? AccNumber { get; set; }
        public int AccTypeId { get; set; }
        public int AccountLevel { get; set; }
        /// <summary>
        /// Children has no initializer, so any account not given children holds null, not an empty
        /// list.
        /// </summary>
        public List<Account> Children { get; set; }
        public string FullPathName { get; set; }
        public int Id { get; set; }
        public bool IsActive { get; set; }
        public bool IsFreeze { get; set; }
        public bool IsGroup { get; set; }
        public bool IsLocked { get; set; }
        public string ParentAccName { get; set; }
        public string ParentAccNumber { get; set; }
        /// <summary>
        /// ParentId is a plain int, so an account with no parent still holds a number, 0 by
        /// default.
        /// </summary>
        public int ParentId { get; set; }
        public int UserIdCreated { get; set; }
        public int UserIdModified { get; set; }
        public AccountType accountType { get; set; }
        public string RegionalName { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
        public int? OpBalTrId { get; set; }
        public string AccTypeName { get; set; }
    }
}
