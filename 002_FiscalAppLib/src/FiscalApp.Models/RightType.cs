namespace FiscalApp.Models
{
    public enum RightType
    {
        ADD = 1,
        Add,
        AddingRight,
        AlterAll,
        CanAdd,
        Cancel,
        Change,
        Create,
        DataModification,
        Delete,
        DirectAddEdit,
        Edit,
        FullAccess,
        GrandAuthorities,
        MODIFY,
        Modify,
        ModifyAnyRight,
        ModifyBack,
        ModifyOneDay,
        ModifySameDay,
        OwnData,
        Print,
        See,
        Undo,
        Update,
        View,
        Write,
    }
}
