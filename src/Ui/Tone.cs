namespace AllInOneHost.Ui
{
    /// <summary>The kind of a button or pill, which picks its colour.</summary>
    internal enum Tone
    {
        Plain,
        Main,
        Good,
        Info,
        Warn,
        Bad
    }
}
