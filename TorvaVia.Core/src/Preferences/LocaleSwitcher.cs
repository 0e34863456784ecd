/*
 * Sets the process-wide default UI culture, either from the stored preferences or from an explicit
 * locale name. A null locale falls back to the culture captured at construction.
 */
using System.Globalization;

namespace TorvaVia.Core.Preferences;

public class LocaleSwitcher : ILocaleSwitcher
{
    private readonly IUserPreferencesStore _prefsStore;
    public CultureInfo DefaultUICulture { get; }

    public LocaleSwitcher(IUserPreferencesStore prefsStore)
    {
        _prefsStore = prefsStore;
        // This is captured once, so SetLocale(null) later restores whatever culture was in effect
        // when the switcher was built.
        DefaultUICulture = CultureInfo.DefaultThreadCurrentUICulture ?? Thread.CurrentThread.CurrentUICulture;
    }

    public async Task SetLocaleFromPrefs()
    {
        var prefs = await _prefsStore.GetUserPreferences();
        SetLocale(prefs.AppLocale);
    }

    public void SetLocale(string? locale)
    {
        CultureInfo.DefaultThreadCurrentUICulture = locale is null
            ? DefaultUICulture
            : CultureInfo.GetCultureInfo(locale);
    }
}
