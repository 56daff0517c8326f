namespace MiteZo.UI.Services;

public sealed partial class Localization
{
    private static readonly Dictionary<string, string> En = new()
    {
    };
}
