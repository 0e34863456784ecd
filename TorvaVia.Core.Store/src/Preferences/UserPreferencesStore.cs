using System.IO.Abstractions;
using TorvaVia.Core.Preferences;
using Microsoft.Extensions.Logging;

namespace TorvaVia.Core.Store.Preferences;

internal class UserPreferencesStore : FileSystemStoreBase, IUserPreferencesStore {
    public event EventHandler<UserPreferences>? PreferencesUpdated;

    private readonly string _filePath;

    public UserPreferencesStore(IFileSystem fileSystem, ILoggerFactory loggerFactory) : base(fileSystem, loggerFactory) {
        _filePath = Path.Combine(FileSystemPaths.TorvaViaAppDataBasePath, "userPreferences.json");
    }

    public async Task<UserPreferences> GetUserPreferences() {
        var fileExists = this.FileSystem.AccessFileSystem(fs => fs.File.Exists(_filePath));
        // When the file is missing, the defaults are returned and nothing is written.
        if (!fileExists) {
            return UserPreferences.Default;
        }

        var preferences = (await this.ReadFromJsonFile<FileSystemUserPreferences>(_filePath)).ToDomain();
        // An empty key is replaced with the default key and written back, so this read also raises
        // PreferencesUpdated.
        if (string.IsNullOrEmpty(preferences.ApiKey)) {
            preferences.ApiKey = UserPreferences.Default.ApiKey;
            await SaveUserPreferences(preferences);
        }

        return preferences;
    }

    public async Task SaveUserPreferences(UserPreferences userPreferences) {
        var fsPrefs = FileSystemUserPreferences.FromDomain(userPreferences);
        await this.WriteToJsonFile(_filePath, fsPrefs);
        // Raised only after the write finishes, and it passes the caller's object rather than a
        // copy read back from the file.
        this.PreferencesUpdated?.Invoke(this, userPreferences);
    }
}
