/*
 * Enforces monthly free-tier quotas and feature gates for the PDF tools, with a Pro flag that
 * lifts every limit and gate. Counters, the month marker and the Pro flag live in a key-value
 * store picked once at construction: the app's local settings when the process has package
 * identity, otherwise a JSON file under the user's local application data. Every count read first
 * runs the month check, so counters drop back to zero the first time they are read in a new UTC
 * month. Pro is only honoured while a stored hash matches one recomputed from the machine name.
 * Successful consumes and the IsPro setter raise StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.ApplicationModel;
using Windows.Storage;

namespace PDFCompressor.Services
{
    public class FreeTierTracker
    {
        /// <summary>
        /// Per-month allowances for free users; each counter below is compared against its matching
        /// limit here.
        /// </summary>
        public const int SingleCompressLimit = 3;
        public const int MultiplePrepLimit = 1;
        public const int PortalWizardLimit = 1;

        /// <summary>
        /// Holds the UTC "yyyy-MM" month that the three counters belong to; a mismatch with the
        /// current month zeroes them.
        /// </summary>
        private const string MonthKey = "MonthlyCompressionMonth";
        private const string ProKey = "IsProUnlocked";
        private const string SignatureKey = "ProLicenseSignature";
        private const string SingleCompressKey = "SingleCompressCount";
        private const string MultiplePrepKey = "MultiplePrepCount";
        private const string PortalWizardKey = "PortalWizardCount";
        private const string SecretSalt = "REPLACE_WITH_LICENSE_SALT";

        private readonly ISettingsStorage _storage;

        /// <summary>
        /// Raised after a successful free-tier consume and after any IsPro assignment, but not when
        /// the getter revokes Pro by itself.
        /// </summary>
        public event Action? StatusChanged;

        /// <summary>
        /// The storage choice is made once, so every later read and write for this instance goes to
        /// the same backing store.
        /// </summary>
        public FreeTierTracker()
        {
            if (HasPackageIdentity())
            {
                _storage = new PackagedSettingsStorage();
                return;
            }
            _storage = new JsonSettingsStorage();
        }

        /// <summary>
        /// Package.Current throws when the process runs without package identity, so the catch
        /// turns that case into false.
        /// </summary>
        private static bool HasPackageIdentity()
        {
            try
            {
                return Package.Current != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// SHA-256 over machine name, salt and a fixed suffix, rendered as uppercase hex, so a
        /// signature copied to a machine with another name no longer matches.
        /// </summary>
        private static string GenerateLicenseSignature(string machineName)
        {
            string input = machineName + "_" + SecretSalt + "_PRO_VERIFIED";
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
        }

        public bool IsPro
        {
            get
            {
                // The flag alone is not enough: the stored signature must also be present and
                // equal, ignoring case, to the one recomputed for this machine.
                if (_storage.TryGetValue(ProKey, out bool unlocked) && unlocked)
                {
                    if (_storage.TryGetValue(SignatureKey, out string? signature) && !string.IsNullOrEmpty(signature))
                    {
                        string expected = GenerateLicenseSignature(Environment.MachineName);
                        if (string.Equals(signature, expected, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    // A flag without a valid signature is wiped on read, so one failed check turns
                    // Pro off for good until the setter runs again.
                    _storage.SetValue(ProKey, false);
                    _storage.RemoveValue(SignatureKey);
                    return false;
                }
                return false;
            }
            // Setting true stores the flag together with a fresh signature for the current machine
            // name; setting false removes both.
            set
            {
                if (value)
                {
                    string signature = GenerateLicenseSignature(Environment.MachineName);
                    _storage.SetValue(ProKey, true);
                    _storage.SetValue(SignatureKey, signature);
                }
                else
                {
                    _storage.SetValue(ProKey, false);
                    _storage.RemoveValue(SignatureKey);
                }
                StatusChanged?.Invoke();
            }
        }

        /// <summary>
        /// A missing or wrongly typed value reads as zero, which is also what a store that has
        /// never been written returns.
        /// </summary>
        private int GetCount(string key)
        {
            ResetIfNewMonth();
            if (_storage.TryGetValue(key, out int count))
            {
                return count;
            }
            return 0;
        }

        /// <summary>
        /// Pro short-circuits, so for Pro users the counter is not read and the month check does
        /// not run.
        /// </summary>
        public bool CanRunSingleCompress() => IsPro || GetCount(SingleCompressKey) < SingleCompressLimit;
        public bool CanRunMultiplePrep() => IsPro || GetCount(MultiplePrepKey) < MultiplePrepLimit;
        public bool CanRunPortalWizard() => IsPro || GetCount(PortalWizardKey) < PortalWizardLimit;

        /// <summary>
        /// Clamped at zero so a counter above its limit never shows a negative remainder; Pro
        /// reports int.MaxValue. Example: limit 3, count 1 gives 2.
        /// </summary>
        public int SingleCompressRemaining() => IsPro ? int.MaxValue : Math.Max(0, SingleCompressLimit - GetCount(SingleCompressKey));
        public int MultiplePrepRemaining() => IsPro ? int.MaxValue : Math.Max(0, MultiplePrepLimit - GetCount(MultiplePrepKey));
        public int PortalWizardRemaining() => IsPro ? int.MaxValue : Math.Max(0, PortalWizardLimit - GetCount(PortalWizardKey));

        /// <summary>
        /// Checks and increments in one call: with count 2 and limit 3 it writes 3 and returns
        /// true; the next call sees 3 and returns false without writing.
        /// </summary>
        public bool TryConsumeSingleCompress()
        {
            if (IsPro) return true;
            ResetIfNewMonth();
            int count = GetCount(SingleCompressKey);
            if (count >= SingleCompressLimit) return false;

            _storage.SetValue(SingleCompressKey, count + 1);
            StatusChanged?.Invoke();
            return true;
        }

        public bool TryConsumeMultiplePrep()
        {
            if (IsPro) return true;
            ResetIfNewMonth();
            int count = GetCount(MultiplePrepKey);
            if (count >= MultiplePrepLimit) return false;

            _storage.SetValue(MultiplePrepKey, count + 1);
            StatusChanged?.Invoke();
            return true;
        }

        public bool TryConsumePortalWizard()
        {
            if (IsPro) return true;
            ResetIfNewMonth();
            int count = GetCount(PortalWizardKey);
            if (count >= PortalWizardLimit) return false;

            _storage.SetValue(PortalWizardKey, count + 1);
            StatusChanged?.Invoke();
            return true;
        }

        public string GetStatusSummary()
        {
            // Returning early means the int.MaxValue remainders used for Pro never appear in the
            // text.
            if (IsPro) return "PRO Unlimited Active";

            int single = SingleCompressRemaining();
            int multiple = MultiplePrepRemaining();
            int portal = PortalWizardRemaining();

            // With one single compress used and nothing else, this reads "Single PDF (2/3) |
            // Multiple Docs (1/1) | Portal Wizard (1/1)" after the "Free:" prefix.
            return $"Free: Single PDF ({single}/{SingleCompressLimit}) | Multiple Docs ({multiple}/{MultiplePrepLimit}) | Portal Wizard ({portal}/{PortalWizardLimit})";
        }

        /// <summary>
        /// When no month is stored yet, the comparison with null fails and the store is seeded with
        /// the current month and three zero counters.
        /// </summary>
        private void ResetIfNewMonth()
        {
            string currentMonth = DateTime.UtcNow.ToString("yyyy-MM");
            string? storedMonth = _storage.TryGetValue(MonthKey, out string? val) ? val : null;

            if (storedMonth != currentMonth)
            {
                _storage.SetValue(MonthKey, currentMonth);
                _storage.SetValue(SingleCompressKey, 0);
                _storage.SetValue(MultiplePrepKey, 0);
                _storage.SetValue(PortalWizardKey, 0);
            }
        }

        public bool IsTargetSizeAllowed(long targetSizeBytes)
        {
            if (IsPro) return true;
            // Free users can only use the 1 MB or 2 MB target sizes
            long targetKb = targetSizeBytes / 1024;
            // Integer division truncates, so 2 MB (2097152 bytes) becomes 2048 KB and 1 MB becomes
            // 1024 KB, both inside a window; 1.5 MB is 1536 KB and is refused.
            return (targetKb >= 1950 && targetKb <= 2100) || (targetKb >= 950 && targetKb <= 1050);
        }

        public bool IsPageRotationOrDeletionAllowed() => IsPro;
        public bool IsPasswordProtectionAllowed() => IsPro;
        /// <summary>
        /// Any count of one or fewer passes, including zero.
        /// </summary>
        public bool IsBatchProcessingAllowed(int documentCount) => IsPro || documentCount <= 1;

        /// <summary>
        /// Typed key-value store behind the tracker; TryGetValue reports false rather than throwing
        /// when a key is absent or cannot be read as T.
        /// </summary>
        private interface ISettingsStorage
        {
            bool TryGetValue<T>(string key, out T value);
            void SetValue<T>(string key, T value);
            void RemoveValue(string key);
        }

        private class PackagedSettingsStorage : ISettingsStorage
        {
            private readonly ApplicationDataContainer _settings = ApplicationData.Current.LocalSettings;

            public bool TryGetValue<T>(string key, out T value)
            {
                // The stored object must already be of type T; an int stored under a key read as
                // string, for example, reports not found.
                if (_settings.Values.TryGetValue(key, out object? raw) && raw is T typed)
                {
                    value = typed;
                    return true;
                }
                value = default!;
                return false;
            }

            public void SetValue<T>(string key, T value)
            {
                _settings.Values[key] = value;
            }

            public void RemoveValue(string key)
            {
                _settings.Values.Remove(key);
            }
        }

        /// <summary>
        /// File-backed store that keeps every setting in an in-memory map of JSON elements and
        /// rewrites the whole file on each change.
        /// </summary>
        private class JsonSettingsStorage : ISettingsStorage
        {
            private readonly string _filePath;
            private readonly Dictionary<string, JsonElement> _cache = new Dictionary<string, JsonElement>();
            private readonly object _lock = new object();

            public JsonSettingsStorage()
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SubmitReadyPDF");
                Directory.CreateDirectory(folder);
                _filePath = Path.Combine(folder, "settings.json");
                // Loading at construction means values written by another process later are not
                // picked up by this instance.
                Load();
            }

            private void Load()
            {
                lock (_lock)
                {
                    if (!File.Exists(_filePath)) return;

                    try
                    {
                        // Read or parse failures are swallowed, leaving the map empty, so a
                        // damaged file behaves like a first run.
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(_filePath));
                        if (loaded != null)
                        {
                            _cache.Clear();
                            foreach (var pair in loaded)
                            {
                                _cache[pair.Key] = pair.Value;
                            }
                        }
                    }
                    catch { }
                }
            }

            private void Save()
            {
                lock (_lock)
                {
                    try
                    {
                        // The entire map is written each time; write errors are swallowed, so the
                        // value stays in memory even if it never reaches disk.
                        string json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
                        File.WriteAllText(_filePath, json);
                    }
                    catch { }
                }
            }

            public bool TryGetValue<T>(string key, out T value)
            {
                lock (_lock)
                {
                    if (_cache.TryGetValue(key, out JsonElement element))
                    {
                        try
                        {
                            // Each read re-deserializes the raw JSON text to the requested type; a
                            // type that cannot be parsed from it falls through to not found.
                            value = JsonSerializer.Deserialize<T>(element.GetRawText())!;
                            return true;
                        }
                        catch { }
                    }
                    value = default!;
                    return false;
                }
            }

            public void SetValue<T>(string key, T value)
            {
                lock (_lock)
                {
                    // The value is round-tripped through JSON so the map always holds
                    // JsonElements; Clone is needed because the parsed document is disposed at the
                    // end of this scope.
                    using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
                    _cache[key] = doc.RootElement.Clone();
                    Save();
                }
            }

            public void RemoveValue(string key)
            {
                lock (_lock)
                {
                    _cache.Remove(key);
                    Save();
                }
            }
        }
    }
}
