namespace AllInOneHost.Ui
{
    /// <summary>
    /// The tongues' names and their word lists. The lists are laid against English block by block
    /// (see Pack); a tongue whose list is not written yet reads in English.
    /// </summary>
    internal static partial class Tr
    {
        static Tr()
        {
            Languages = new[] { "English", "Nederlands", "Deutsch", "Français", "Español", "Русский", "Polski", "Български", "Монгол", "Afrikaans", "Italiano" };
            InEnglish = new[] { "English", "Dutch", "German", "French", "Spanish", "Russian", "Polish", "Bulgarian", "Mongolian", "Afrikaans", "Italian" };
            English = new string[0];
            Tables = new System.Collections.Generic.Dictionary<string, string>[Languages.Length];
        }
    }
}
