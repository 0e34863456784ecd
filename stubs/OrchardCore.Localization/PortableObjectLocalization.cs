// Stand-in for OrchardCore.Localization.Core (portable object localization), which is not served here:
// AddPortableObjectLocalization with LocalizationOptions.ResourcesPath, and an IStringLocalizerFactory whose
// localizers read "<culture>.po" (msgid/msgstr) under ResourcesPath (relative to the content root) for
// CultureInfo.CurrentUICulture and its parents, and otherwise return the msgid formatted with its arguments.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using OrchardCore.Localization;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class PortableObjectServiceCollectionExtensions
    {
        public static IServiceCollection AddPortableObjectLocalization(this IServiceCollection services, Action<LocalizationOptions> setupAction)
        {
            services.Configure(setupAction);
            services.TryAddSingleton<PortableObjectCatalogs>();
            services.Replace(ServiceDescriptor.Singleton<IStringLocalizerFactory, PortableObjectStringLocalizerFactory>());
            services.TryAddTransient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>));
            return services;
        }
    }
}

namespace OrchardCore.Localization
{
    /// <summary>Parsed .po catalogs per culture name, read once from the resources folder.</summary>
    internal class PortableObjectCatalogs(IOptions<LocalizationOptions> options, IHostEnvironment environment)
    {
        private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _catalogs = new();

        public IReadOnlyDictionary<string, string> Get(string cultureName) => _catalogs.GetOrAdd(cultureName, name =>
        {
            var file = Path.Combine(environment.ContentRootPath, options.Value.ResourcesPath ?? "", name + ".po");
            return File.Exists(file) ? Parse(File.ReadLines(file)) : new Dictionary<string, string>();
        });

        // msgid/msgstr pairs with continuation lines ("...") and the usual escapes; other keywords are skipped.
        public static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            var entries = new Dictionary<string, string>();
            string? key = null, id = null;
            var text = new StringBuilder();
            void Flush()
            {
                if (key == "msgstr" && !string.IsNullOrEmpty(id) && text.Length > 0) entries[id] = text.ToString();
                if (key == "msgid") id = text.ToString();
                text.Clear();
            }
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.StartsWith('"')) { if (key != null) text.Append(Unquote(line)); continue; }
                if (line.Length == 0 || line.StartsWith('#')) continue;
                Flush();
                var space = line.IndexOf(' ');
                key = space < 0 ? line : line[..space];
                // Only msgid and msgstr are read, so msgctxt, msgid_plural and msgstr[n] lines are
                // dropped, and their text is not kept as part of any entry. OrchardCore reads
                // these for context-specific and plural translations.
                if (key != "msgid" && key != "msgstr") { key = null; continue; }
                if (key == "msgid") id = null;
                if (space > 0) text.Append(Unquote(line[(space + 1)..].Trim()));
            }
            Flush();
            return entries;
        }

        private static string Unquote(string s)
        {
            s = s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;
            var sb = new StringBuilder();
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                var c = s[++i];
                sb.Append(c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => c });
            }
            return sb.ToString();
        }
    }

    internal class PortableObjectStringLocalizerFactory(PortableObjectCatalogs catalogs) : IStringLocalizerFactory
    {
        /// <summary>
        /// Both overloads ignore their arguments, so every localizer shares the same catalogs and
        /// looks up by msgid alone. OrchardCore instead uses the resource type's full name as the
        /// msgctxt context of its lookups.
        /// </summary>
        public IStringLocalizer Create(Type resourceSource) => new PortableObjectStringLocalizer(catalogs);
        public IStringLocalizer Create(string baseName, string location) => new PortableObjectStringLocalizer(catalogs);
    }

    internal class PortableObjectStringLocalizer(PortableObjectCatalogs catalogs) : IStringLocalizer
    {
        public LocalizedString this[string name]
        {
            get
            {
                var translation = Translate(name);
                return new LocalizedString(name, translation ?? name, translation is null);
            }
        }

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var found = this[name];
                return new LocalizedString(name, string.Format(CultureInfo.CurrentCulture, found.Value, arguments), found.ResourceNotFound);
            }
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        {
            var seen = new HashSet<string>();
            foreach (var culture in Cultures(includeParentCultures))
                foreach (var (id, value) in catalogs.Get(culture.Name))
                    if (seen.Add(id)) yield return new LocalizedString(id, value);
        }

        // The current UI culture first, then its parents (de-AT, de), as the .po lookup falls back.
        private string? Translate(string name)
        {
            foreach (var culture in Cultures(true))
                if (catalogs.Get(culture.Name).TryGetValue(name, out var value)) return value;
            return null;
        }

        private static IEnumerable<CultureInfo> Cultures(bool includeParents)
        {
            for (var culture = CultureInfo.CurrentUICulture; !Equals(culture, CultureInfo.InvariantCulture); culture = culture.Parent)
            {
                yield return culture;
                if (!includeParents) yield break;
            }
        }
    }
}
