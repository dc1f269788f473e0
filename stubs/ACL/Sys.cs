// Replacement of the ACL library's ACL.Sys part (the maker's library is not available): program arguments,
// a loading cache, the exe folder and JSON settings files under etc/.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ACL.Sys
{
    /// <summary>name=value arguments, names case-insensitive; a leading -, -- or / is allowed</summary>
    public class AppArguments(string[] args)
    {
        public string? this[string name] => args
            .Select(a => a.TrimStart('-', '/').Split('=', 2))
            .LastOrDefault(p => p.Length == 2 && string.Equals(p[0], name, StringComparison.OrdinalIgnoreCase))?[1];
    }

    /// <summary>Loads each key once with the function it was made with</summary>
    public class Cache<K, V>(Func<K, V> load) where K : notnull
    {
        private readonly ConcurrentDictionary<K, Lazy<V>> Items = new();

        public V this[K key] => Items.GetOrAdd(key, k => new Lazy<V>(() => load(k))).Value;
    }

    public static class Tools
    {
        public static string ExeDirectory => AppContext.BaseDirectory;

        public static string GetFullEtcPath(string name) => Path.Combine(ExeDirectory, "etc", name + ".json");
    }

    public static class EtcHandler<T> where T : new()
    {
        /// <summary>Reads the JSON file (the one named by envVar when set), or writes it with defaults when missing</summary>
        public static T LoadOrCreate(string envVar, string path, T? defaults)
        {
            path = Environment.GetEnvironmentVariable(envVar) ?? path;
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path))!;

            var value = defaults ?? new T();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
            return value;
        }
    }
}
