namespace PersonalViewManager.DataClasses
{
    /// <summary>
    /// An enabled CRM system user, offered in the tool's user lists by full name.
    /// </summary>
    public class User
    {
        public string DomainName { get; set; }
        public string FullName { get; set; }
        public string UserId { get; set; }
    }
}
