namespace MiteZo.Core.Util;

/// <summary>
/// Localization facade. The default implementation returns the key itself; apps replace
/// <see cref="Translator"/> at startup to hook into their i18n provider.
/// </summary>
public static class Strings
{
    public static Func<string, string> Translator { get; set; } = k => k;

    /// <summary>
    /// Setting Translator to null makes every call here throw.
    /// </summary>
    public static string T(string key) => Translator(key);
}
