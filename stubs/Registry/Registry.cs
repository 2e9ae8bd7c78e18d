/*
 * STAND-IN for the Windows registry (Microsoft.Win32.Registry, RegistryKey, SafeRegistryHandle),
 * compiled only where Windows is missing. Every hive lives in one JSON file, named by the
 * environment variable BELNEVAN_REGISTRY_FILE (default: registry.json in the working directory).
 * The file is read on each access and rewritten on each change, so separate processes share it:
 *
 *   { "HKEY_LOCAL_MACHINE": { "SOFTWARE\\BelneVan\\DEM": { "self-service-enabled": 1, "user-id": "a" } } }
 *
 * A key exists when its path, or a path below it, is listed. Names are case-insensitive; a JSON
 * string is a REG_SZ value and a JSON number a REG_DWORD value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32.SafeHandles;

namespace Microsoft.Win32.SafeHandles
{
    public sealed class SafeRegistryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeRegistryHandle(IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle) => SetHandle(preexistingHandle);

        /// <summary>
        /// Releasing does nothing here, whereas the real SafeRegistryHandle closes the native key
        /// when it is released.
        /// </summary>
        protected override bool ReleaseHandle() => true;
    }
}

namespace Microsoft.Win32
{
    public static class Registry
    {
        public static readonly RegistryKey ClassesRoot = new("HKEY_CLASSES_ROOT", "", true);
        public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", "", true);
        public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", "", true);
        public static readonly RegistryKey Users = new("HKEY_USERS", "", true);
        public static readonly RegistryKey CurrentConfig = new("HKEY_CURRENT_CONFIG", "", true);

        internal static readonly object FileLock = new();

        internal static string FilePath =>
            Environment.GetEnvironmentVariable("BELNEVAN_REGISTRY_FILE") is { Length: > 0 } path ? path : "registry.json";

        internal static JsonObject Load()
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    if (!File.Exists(FilePath))
                        return new JsonObject();
                    var text = File.ReadAllText(FilePath);
                    return text.Trim().Length == 0 ? new JsonObject() : JsonNode.Parse(text)!.AsObject();
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }

        internal static void Save(JsonObject root)
        {
            var temporary = FilePath + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, FilePath, overwrite: true);
        }

        internal static JsonObject? Find(JsonObject parent, string name, bool create)
        {
            foreach (var (key, node) in parent)
            {
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                    return node!.AsObject();
            }

            if (!create)
                return null;
            var added = new JsonObject();
            parent[name] = added;
            return added;
        }
    }

    public sealed class RegistryKey : IDisposable
    {
        private static long lastHandle;
        private readonly string hive;
        private readonly string path;
        private readonly bool isHive;
        private readonly SafeRegistryHandle handle = new(new IntPtr(Interlocked.Increment(ref lastHandle)), false);

        internal RegistryKey(string hive, string path, bool isHive = false)
        {
            this.hive = hive;
            this.path = path;
            this.isHive = isHive;
        }

        public string Name => path.Length == 0 ? hive : hive + "\\" + path;

        /// <summary>
        /// In this stub only this property checks for a closed key, whereas Windows also throws
        /// ObjectDisposedException from the other members once the key is closed.
        /// </summary>
        public SafeRegistryHandle Handle => handle.IsClosed ? throw new ObjectDisposedException(Name) : handle;

        private string Combine(string subKey) => path.Length == 0 ? subKey.Trim('\\') : path + "\\" + subKey.Trim('\\');

        private static bool Exists(JsonObject? keys, string keyPath) =>
            keyPath.Length == 0 || (keys is not null && keys.Any(k =>
                string.Equals(k.Key, keyPath, StringComparison.OrdinalIgnoreCase) ||
                k.Key.StartsWith(keyPath + "\\", StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Windows opens the key read-only with this overload, so a later SetValue or DeleteValue
        /// there throws UnauthorizedAccessException; the key returned here accepts writes.
        /// </summary>
        public RegistryKey? OpenSubKey(string name)
        {
            var subPath = Combine(name);
            lock (Registry.FileLock)
            {
                var keys = Registry.Find(Registry.Load(), hive, false);
                return Exists(keys, subPath) ? new RegistryKey(hive, subPath) : null;
            }
        }

        public RegistryKey CreateSubKey(string subkey)
        {
            var subPath = Combine(subkey);
            lock (Registry.FileLock)
            {
                var root = Registry.Load();
                var keys = Registry.Find(root, hive, true)!;
                if (!Exists(keys, subPath))
                {
                    keys[subPath] = new JsonObject();
                    Registry.Save(root);
                }
            }

            return new RegistryKey(hive, subPath);
        }

        private JsonNode? Read(string? name)
        {
            lock (Registry.FileLock)
            {
                var keys = Registry.Find(Registry.Load(), hive, false);
                var values = keys is null ? null : Registry.Find(keys, path, false);
                if (values is null)
                    return null;
                foreach (var (key, node) in values)
                {
                    if (string.Equals(key, name ?? "", StringComparison.OrdinalIgnoreCase))
                        return node;
                }

                return null;
            }
        }

        public object? GetValue(string? name) => GetValue(name, null);

        public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options = RegistryValueOptions.None) =>
            Read(name) switch
            {
                null => defaultValue,
                JsonValue value when value.GetValueKind() == JsonValueKind.Number => value.GetValue<int>(),
                var value => value.GetValue<string>()
            };

        public RegistryValueKind GetValueKind(string? name) =>
            Read(name) switch
            {
                null => throw new IOException($"The value '{name}' does not exist in '{Name}'."),
                JsonValue value when value.GetValueKind() == JsonValueKind.Number => RegistryValueKind.DWord,
                _ => RegistryValueKind.String
            };

        /// <summary>
        /// Every kind except DWord is stored as a string, so GetValueKind reads it back as String;
        /// Windows keeps Binary, QWord, MultiString and the other kinds as given.
        /// </summary>
        public void SetValue(string? name, object value, RegistryValueKind valueKind)
        {
            JsonNode node = valueKind == RegistryValueKind.DWord
                ? JsonValue.Create(Convert.ToInt32(value))
                : JsonValue.Create(Convert.ToString(value))!;
            Change(values =>
            {
                Remove(values, name);
                values[name ?? ""] = node;
            });
        }

        public void DeleteValue(string name, bool throwOnMissingValue)
        {
            Change(values =>
            {
                if (!Remove(values, name) && throwOnMissingValue)
                    throw new ArgumentException($"The value '{name}' does not exist in '{Name}'.", nameof(name));
            });
        }

        private static bool Remove(JsonObject values, string? name)
        {
            var existing = values.Select(v => v.Key).FirstOrDefault(k => string.Equals(k, name ?? "", StringComparison.OrdinalIgnoreCase));
            return existing is not null && values.Remove(existing);
        }

        private void Change(Action<JsonObject> change)
        {
            if (isHive)
                throw new UnauthorizedAccessException($"Values cannot be written to the hive '{Name}'.");
            lock (Registry.FileLock)
            {
                var root = Registry.Load();
                var values = Registry.Find(Registry.Find(root, hive, true)!, path, true)!;
                change(values);
                Registry.Save(root);
            }
        }

        /// <summary>
        /// A hive's own key stays open, as Windows keeps its predefined keys.
        /// </summary>
        public void Close()
        {
            if (!isHive)
                handle.Dispose();
        }

        public void Dispose() => Close();
    }
}
