/*
 * Describes one checkable copy option, with display text, a checked flag and an Id naming which
 * category it covers.
 */
namespace PrtblBuilder
{
    public class CopySettingsItem
    {
        public enum SettingsID
        {
            CopyDataBases = 0,
            CopyUserTemplates,
            CopySettings,
        }

        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsChecked { get; set; }
        public SettingsID Id { get; set; }
    }
}
