using System;

namespace PrtblBuilder
{
    static class FileHelper
    {
        /// <summary>
        /// Paths that already start with a double backslash are returned unchanged.
        /// </summary>
        public static string GetUNCPath(string path)
        {
            if ((path??"").StartsWith(@"\\") == true)
                return path;
            // Any other path gets the extended-length prefix, so "C:\Temp" becomes "\\?\C:\Temp".
            return @"\\?\" + path;
        }
    }
}
