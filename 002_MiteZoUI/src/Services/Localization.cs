using System.ComponentModel;

namespace MiteZo.UI.Services;

public sealed record LanguageOption(string Code, string DisplayName);

/// <summary>
/// UI string tables (English and Korean). XAML binds the indexer, e.g.
/// <c>{Binding [nav.sensors], Source={x:Static svc:Localization.Instance}}</c>; a language switch
/// refreshes those bindings and raises <see cref="LanguageChanged"/>. A key missing from the current
/// table falls back to English, then to the key itself.
/// </summary>
public sealed partial class Localization : INotifyPropertyChanged
{
    public static Localization Instance { get; } = new();

    public event Action? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<LanguageOption> SupportedLanguages { get; } =
    [
        new("en", "English"),
        new("ko", "한국어"),
    ];

    public string CurrentLanguage { get; private set; } = "en";

    public string this[string key] =>
        (CurrentLanguage == "ko" && Ko.TryGetValue(key, out var ko)) ? ko
        : En.TryGetValue(key, out var en) ? en
        : key;

    public void SetLanguage(string code)
    {
        if (code == CurrentLanguage) return;
        CurrentLanguage = code;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        LanguageChanged?.Invoke();
    }
}
