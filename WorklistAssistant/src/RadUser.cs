namespace WorklistAssistant
{
    /// <summary>
    /// A radiologist account of the master user. Access holds the address and credentials its
    /// worklist counts are read with; GetWorklistInfo moves the address when the server redirects.
    /// </summary>
    public class RadUser
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string AuthString { get; set; }
        public AccessParam Access { get; set; }
    }
}
