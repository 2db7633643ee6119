/*
 * Enforces a per-day cap on free compressions, which a stored pro flag bypasses entirely. The
 * constructor picks one of two nested key-value stores depending on whether the process runs with
 * package identity, and every later read and write goes through that store. The credit methods
 * first zero the counter when the saved UTC date differs from today, then read the count, compare
 * it with the limit and write the new count, raising StatusChanged after each change. The count,
 * the date and the pro flag persist across runs under three fixed keys.
 */
using System;
using System.Text.Json;
using System.IO;
using Windows.Storage;

namespace PDFCompressor.Services;

/// <summary>
/// Manages the local daily compression limit for free users.
/// Automatically uses either:
/// 1. Windows.Storage.ApplicationData (for packaged MSIX apps)
/// 2. Clean local JSON properties file in LocalApplicationData (for unpackaged console/dev runs)
/// </summary>
public class FreeTierTracker
{


    /// <summary>
    /// Credits allowed per UTC day for non-pro users; RemainingToday and the summary text are
    /// derived from it.
    /// </summary>
    public const int DailyFreeLimit = 3;

    private const string CountKey = "DailyCompressionCount";
    private const string DateKey = "DailyCompressionDate";
    private const string ProKey = "IsProUnlocked";

    private readonly ISettingsStorage _storage;

    /// <summary>
    /// Raised after the pro flag is written and after each count change made by consume or refund;
    /// not raised when ResetIfNewDay zeroes the count.
    /// </summary>
    public event Action? StatusChanged;

    public FreeTierTracker()
    {
        if (HasPackageIdentity())
        {
            _storage = new PackagedSettingsStorage();
        }
        else
        {
            _storage = new JsonSettingsStorage();
        }
    }

    private static bool HasPackageIdentity()
    {
        try
        {
            // Package.Current throws when the process has no package identity, so the catch turns
            // that into false instead of failing construction.
            return Windows.ApplicationModel.Package.Current != null;
        }
        catch
        {
            return false;
        }
    }

    public bool IsPro
    {
        // A missing key or a value that cannot be read as bool counts as false, so a fresh install
        // starts on the free tier.
        get => _storage.TryGetValue<bool>(ProKey, out var val) && val;
        set
        {
            _storage.SetValue(ProKey, value);
            StatusChanged?.Invoke();
        }
    }

    public bool TryConsumeCredit()
    {
        // Pro users pass without any count or date being written.
        if (IsPro) return true;

        // The reset has to run before the count is read; otherwise yesterday's count would block
        // today's first credit.
        ResetIfNewDay();
        int count = GetCount();
        // With the limit of 3, a count of 3 fails and stays 3, while a count of 2 becomes 3 and
        // succeeds.
        if (count >= DailyFreeLimit)
        {
            return false;
        }

        _storage.SetValue(CountKey, count + 1);
        StatusChanged?.Invoke();
        return true;
    }

    // Check if we have credits for N items (batch)
    public bool CanConsumeCredits(int itemCount)
    {
        if (IsPro) return true;

        ResetIfNewDay();
        int count = GetCount();
        // A check only; it writes nothing except through ResetIfNewDay. Count 1 with itemCount 2
        // gives 3 <= 3, which is true; itemCount 3 gives 4, which is false.
        return (count + itemCount) <= DailyFreeLimit;
    }

    // Consume N credits for a batch
    public bool TryConsumeCredits(int itemCount)
    {
        if (IsPro) return true;

        ResetIfNewDay();
        int count = GetCount();
        // All or nothing: a batch larger than the remaining credits consumes none of them.
        if ((count + itemCount) > DailyFreeLimit)
        {
            return false;
        }

        _storage.SetValue(CountKey, count + itemCount);
        StatusChanged?.Invoke();
        return true;
    }

    public void RefundCredit()
    {
        RefundCredits(1);
    }

    // Refund N credits if processing failed
    public void RefundCredits(int itemCount)
    {
        if (IsPro) return;

        int count = GetCount();
        // Clamped at zero, so refunding more than was consumed cannot make the count negative;
        // count 1 with a refund of 3 stores 0. No day reset happens here.
        _storage.SetValue(CountKey, Math.Max(0, count - itemCount));
        StatusChanged?.Invoke();
    }

    public int RemainingToday()
    {
        // int.MaxValue stands for unlimited.
        if (IsPro) return int.MaxValue;

        ResetIfNewDay();
        return Math.Max(0, DailyFreeLimit - GetCount());
    }

    public string GetStatusSummary()
    {
        if (IsPro) return "PRO Unlimited";
        int remaining = RemainingToday();
        return $"{remaining} / {DailyFreeLimit} Free Today";
    }

    private int GetCount()
    {
        // A missing or unreadable count counts as zero credits used.
        if (!_storage.TryGetValue<int>(CountKey, out var val))
        {
            return 0;
        }
        return val;
    }

    private void ResetIfNewDay()
    {
        // The day turns at UTC midnight, not local midnight, and the date is kept as an ISO-style
        // string, so the comparison is plain string equality.
        string todayKey = DateTime.UtcNow.ToString("yyyy-MM-dd");
        string? savedDay = _storage.TryGetValue<string>(DateKey, out var val) ? val : null;

        // A missing date on first run also differs from today, which initialises both keys.
        if (savedDay != todayKey)
        {
            _storage.SetValue(DateKey, todayKey);
            _storage.SetValue(CountKey, 0);
        }
    }

    /// <summary>
    /// TryGetValue returns false and a default value when the key is absent or its value cannot be
    /// read as T.
    /// </summary>
    private interface ISettingsStorage
    {
        bool TryGetValue<T>(string key, out T value);
        void SetValue<T>(string key, T value);
    }

    private class PackagedSettingsStorage : ISettingsStorage
    {
        private readonly ApplicationDataContainer _settings = ApplicationData.Current.LocalSettings;

        public bool TryGetValue<T>(string key, out T value)
        {
            // The stored object must already be a T; no conversion is attempted, so an int stored
            // where bool is asked for reads as absent.
            if (_settings.Values.TryGetValue(key, out var val) && val is T t)
            {
                value = t;
                return true;
            }
            value = default!;
            return false;
        }

        public void SetValue<T>(string key, T value)
        {
            _settings.Values[key] = value;
        }
    }

    private class JsonSettingsStorage : ISettingsStorage
    {
        private readonly string _filePath;
        /// <summary>
        /// In-memory copy of the whole file; reads are served from it, and each write rewrites the
        /// entire file.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, JsonElement> _cache = new();
        /// <summary>
        /// Guards the cache and the file across threads; C# locks are reentrant, so Save can take
        /// the lock again inside SetValue.
        /// </summary>
        private readonly object _lock = new();

        public JsonSettingsStorage()
        {
            string appDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFCompressor");
            Directory.CreateDirectory(appDataFolder);
            _filePath = Path.Combine(appDataFolder, "settings.json");
            Load();
        }

        private void Load()
        {
            lock (_lock)
            {
                // A missing, unreadable or malformed file leaves the cache empty, so every value
                // falls back to its default.
                if (File.Exists(_filePath))
                {
                    try
                    {
                        string json = File.ReadAllText(_filePath);
                        var loaded = JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, JsonElement>>(json);
                        if (loaded != null)
                        {
                            _cache.Clear();
                            foreach (var kvp in loaded)
                            {
                                _cache[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void Save()
        {
            lock (_lock)
            {
                try
                {
                    string json = JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_filePath, json);
                }
                catch
                {
                }
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (_lock)
            {
                if (_cache.TryGetValue(key, out var element))
                {
                    try
                    {
                        // Each read deserializes the stored JSON text into T again; a type
                        // mismatch throws here and is reported as absent.
                        value = JsonSerializer.Deserialize<T>(element.GetRawText())!;
                        return true;
                    }
                    catch
                    {
                    }
                }
                value = default!;
                return false;
            }
        }

        public void SetValue<T>(string key, T value)
        {
            lock (_lock)
            {
                // The value is serialized and then parsed into an element; Clone is needed because
                // elements of the document become invalid once it is disposed.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value));
                _cache[key] = doc.RootElement.Clone();
                // Save swallows errors, so after a failed write the cache can hold values that the
                // file lacks.
                Save();
            }
        }
    }
}
