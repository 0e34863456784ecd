/*
 * Loads and saves user preferences and raises an event carrying the updated preferences.
 */
namespace TorvaVia.Core.Preferences;

public interface IUserPreferencesStore {
    Task<UserPreferences> GetUserPreferences();
    Task SaveUserPreferences(UserPreferences userPreferences);
    event EventHandler<UserPreferences> PreferencesUpdated;
}
