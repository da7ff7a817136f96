/*
 * Lists the right kinds checked against role rights, with many alias names sharing each of the
 * seven underlying values.
 */
namespace FiscalApp.Models
{
    // One value per rights column of TblRoleRight (RepoBase.IsUserAuthorizeAsync).
    public enum RightType
    {
        View = 1,
        See = View,
        Create = 2,
        Add = Create,
        ADD = Create,
        AddingRight = Create,
        CanAdd = Create,
        Write = Create,
        ModifyOneDay = 3,
        ModifySameDay = ModifyOneDay,
        OwnData = ModifyOneDay,
        /// <summary>
        /// Every alias below equals 4, so asking for Edit, Update, Undo or FullAccess checks the
        /// same right as Modify.
        /// </summary>
        Modify = 4,
        MODIFY = Modify,
        Edit = Modify,
        Update = Modify,
        Change = Modify,
        ModifyBack = Modify,
        ModifyAnyRight = Modify,
        AlterAll = Modify,
        DataModification = Modify,
        DirectAddEdit = Modify,
        FullAccess = Modify,
        GrandAuthorities = Modify,
        Undo = Modify,
        Cancel = 5,
        Delete = 6,
        Print = 7,
    }
}
