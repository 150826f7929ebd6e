namespace ObdaTo
{
    /// <summary>
    /// One plugin type's heading row in the listing; <see cref="Closed"/> is true while
    /// the group is collapsed and not forced open.
    /// </summary>
    sealed class PluginGroup
    {
        public string Type, Title;
        public int    Count, Updates;
        public bool   Collapsed;
        public bool   ForceOpen;

        /// <summary>
        /// ForceOpen overrides Collapsed here without clearing it.
        /// </summary>
        public bool Closed { get { return Collapsed && !ForceOpen; } }
    }
}
