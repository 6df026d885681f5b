// Stand-in for LocalizationManager: loads the calling plug-in's embedded English.yml into the game's Localization.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load() => LoadFrom(Assembly.GetCallingAssembly());

        /// <summary>
        /// Only the embedded English file is read, while LocalizationManager also loads the
        /// player's chosen language.
        /// </summary>
        public static void LoadFrom(Assembly assembly)
        {
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("English.yml"));
            if (resource == null) return;
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
            var words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader);
            if (words == null) return;
            foreach (var word in words) Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}
