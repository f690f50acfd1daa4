namespace PrtblBuilder
{
    /// <summary>
    /// Installed program found in the registry or picked by its executable.
    /// </summary>
    public class ProductDescription
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public string InstallLocation { get; set; }
        public string HelpLink { get; set; }
        public string InstallSource { get; set; }
        public string HelpTelephone { get; set; }
        public string InstallDate { get; set; }
    }
}
