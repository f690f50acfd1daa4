using Xunit;

namespace PrtblBuilder.Tests
{
    public class FileHelperTests
    {
        /// <summary>
        /// Every database, licence and template source path goes through this long-path rule.
        /// </summary>
        [Theory]
        [InlineData(@"C:\ProgramData\Data\base.db", @"\\?\C:\ProgramData\Data\base.db")]
        [InlineData(@"\\?\C:\ProgramData\Data\base.db", @"\\?\C:\ProgramData\Data\base.db")]
        [InlineData(@"\\server\share\base.db", @"\\server\share\base.db")]
        [InlineData(null, @"\\?\")]
        public void GetUNCPathAddsLongPathPrefixOnce(string path, string expected)
        {
            Assert.Equal(expected, FileHelper.GetUNCPath(path));
        }
    }
}
