/*
 * Contract that switches the application locale from a locale string.
 */
namespace TorvaVia.Core.Preferences;

public interface ILocaleSwitcher {
    public void SetLocale(string locale);
}
