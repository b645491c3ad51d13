using System;

namespace PersonalViewManager.DataClasses
{
    /// <summary>
    /// The rights one user holds on one shared personal view; IsNewRow marks a row added in the
    /// sharing grid and not saved yet.
    /// </summary>
    public class ShareAccess
    {
        public string UserName { get; set; }
        public Guid UserId { get; set; }
        public Guid UserQueryId { get; set; }
        public string UserQueryName { get; set; }
        public bool HasRead { get; set; }
        public bool HasWrite { get; set; }
        public bool HasDelete { get; set; }
        public bool HasShare { get; set; }
        public bool HasAppend { get; set; }
        public bool HasAssign { get; set; }
        public bool IsNewRow { get; set; }
    }
}
