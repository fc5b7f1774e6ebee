using System.Collections.Generic;

namespace WorklistAssistant
{
    /// <summary>
    /// The logged-in master user and its worklist accounts.
    /// </summary>
    public class UserData
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string AuthString { get; set; }
        public IEnumerable<RadUser> Users { get; set; }
    }
}
