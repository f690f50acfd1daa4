/*
 * Holds the source and destination paths for copying one file.
 */
namespace PrtblBuilder
{
    public class CopyFileInfo
    {
        public string Source { get; set; }
        public string Destination { get; set; }

        public CopyFileInfo()
        {
        }
    }
}
