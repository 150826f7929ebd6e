/*
 * Describes one language file: its code, display name, stem and source.
 */
namespace ObdaTo
{
    internal sealed class LangInfo
    {
        public string Code;
        public string Name;
        public string Stem;
        public string File;
        public string Resource;
    }
}
