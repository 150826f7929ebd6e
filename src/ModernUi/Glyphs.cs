namespace ModernUi
{
    // Code points of the Segoe icon fonts (Fluent Icons / MDL2 Assets share them).
    internal static class Glyphs
    {
        public const string Check = "\uE73E";
        public const string ChevronDown = "\uE70D";
        public const string Sun = "\uE706";
        public const string Moon = "\uE708";
        public const string GroupList = "\uF168";
        public const string List = "\uE8FD";
    }
}
