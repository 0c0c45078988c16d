// Stand-in for the Microsoft.Graph 4.x model classes (DirectoryObject, User, Group, MailboxSettings): only the
// members that SESAR reads.
namespace Microsoft.Graph
{
    public class DirectoryObject
    {
        public string Id { get; set; }

        /// <summary>
        /// "#microsoft.graph.user" or "#microsoft.graph.group".
        /// </summary>
        public string ODataType { get; set; }
    }

    public class User : DirectoryObject
    {
        public User()
        {
            ODataType = "#microsoft.graph.user";
        }

        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        public string MobilePhone { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public MailboxSettings MailboxSettings { get; set; }
    }

    public class Group : DirectoryObject
    {
        public Group()
        {
            ODataType = "#microsoft.graph.group";
        }

        public string DisplayName { get; set; }
    }

    public class MailboxSettings
    {
        public string TimeZone { get; set; }
    }
}
