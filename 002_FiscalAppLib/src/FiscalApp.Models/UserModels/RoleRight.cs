using FiscalApp.Models;

namespace FiscalApp.Models.UserModels
{
    /// <summary>
    /// Seven boolean rights for one role on one activity, including a one-day modify right kept
    /// separate from the general modify right.
    /// </summary>
    public class RoleRight
    {
        public AppActivity Activity { get; set; }
        public bool CancelRight { get; set; }
        public bool CreateRight { get; set; }
        public bool DeleteRight { get; set; }
        public bool ModifyOneDayRight { get; set; }
        public bool ModifyRight { get; set; }
        public bool PrintRight { get; set; }
        public int RoleId { get; set; }
        public bool ViewRight { get; set; }
    }
}
