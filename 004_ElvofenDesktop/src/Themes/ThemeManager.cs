using System.Windows;

namespace Elvofen.Desktop.Themes;

public enum AppTheme { Light, Dark }

/// <summary>
/// Holds the app's brushes: Light.xaml or Dark.xaml, merged into the application's resources.
/// Views take the brushes by key with DynamicResource, so swapping the dictionary recolors them.
/// </summary>
public static class ThemeManager
{
    private static ResourceDictionary? _dictionary;

    public static AppTheme Current { get; private set; }

    public static event EventHandler? Changed;

    /// <summary>The app starts in the light theme.</summary>
    public static void Initialize() => Apply(AppTheme.Light);

    public static void Toggle() => Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark);

    private static void Apply(AppTheme theme)
    {
        var dictionaries = Application.Current.Resources.MergedDictionaries;
        if (_dictionary is not null)
        {
            dictionaries.Remove(_dictionary);
        }

        _dictionary = new ResourceDictionary
        {
            Source = new Uri($"/Elvofen.Desktop;component/src/Themes/{theme}.xaml", UriKind.Relative)
        };
        dictionaries.Add(_dictionary);
        Current = theme;
        Changed?.Invoke(null, EventArgs.Empty);
    }
}
