namespace ObdaTo
{
    /// <summary>
    /// Where a plugin stands against its online release; None until it has been checked.
    /// </summary>
    internal enum PluginState
    {
        None,
        Checking,
        Current,
        Update,
        Unknown,
        NotFound,
        Ignored,
        Error,
    }
}
