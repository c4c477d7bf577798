/*
 * Persistent string settings grouped as tag, then key, then value, loaded once from config.json
 * when constructed and rewritten in full after every change. One lock guards the in-memory map and
 * each save, so calls from several threads apply and persist one at a time. The typed getters and
 * setters store their values as text and fall back to the caller's default when the text is absent
 * or does not parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using Newtonsoft.Json;

namespace TorviLor.Bluetooth
{
    /// <summary>
    /// Settings as text by tag and key, kept in config.json in the program's application-data
    /// folder and rewritten on every change.
    /// </summary>
    public class ConfigHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ConfigHelper));
        private readonly object _syncLock = new object();
        private readonly string _filePath = Path.Combine(AudioTest.Utils.Constants.AppDataFolder, "TorviLor", "config.json");
        private readonly Dictionary<string, Dictionary<string, string>> _tags;

        public ConfigHelper()
        {
            try
            {
                // A missing file, or JSON that deserializes to null (such as the text null),
                // leaves _tags null here; the line after the catch replaces it with an empty map,
                // so later calls never see null.
                _tags = File.Exists(_filePath)
                    ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(_filePath))
                    : null;
            }
            catch (Exception e)
            {
                // Only the message is logged and startup continues with empty settings; the next
                // change then rewrites the file from that empty map.
                Logger.Error("Failed to read " + _filePath + ": " + e.Message);
            }
            _tags = _tags ?? new Dictionary<string, Dictionary<string, string>>();
        }

        public string GetString(string tag, string key, string defaultValue = null)
        {
            lock (_syncLock)
            {
                // A missing tag or key gives defaultValue, which may itself be null.
                return _tags.TryGetValue(tag, out var keys) && keys.TryGetValue(key, out var value) ? value : defaultValue;
            }
        }

        public void SetString(string tag, string key, string value)
        {
            lock (_syncLock)
            {
                if (!_tags.TryGetValue(tag, out var keys))
                {
                    _tags[tag] = keys = new Dictionary<string, string>();
                }
                keys[key] = value;
                // Saving inside the lock keeps the file writes in the same order as the changes.
                Save();
            }
        }

        public bool GetBoolean(string tag, string key, bool defaultValue)
        {
            // An absent key or text that bool.TryParse rejects, e.g. "yes", gives defaultValue;
            // SetBoolean stores "True" or "False", which parse back.
            return bool.TryParse(GetString(tag, key), out var value) ? value : defaultValue;
        }

        public void SetBoolean(string tag, string key, bool value)
        {
            SetString(tag, key, value.ToString());
        }

        public int GetInt(string tag, string key, int defaultValue)
        {
            // An absent key or non-integer text, e.g. "3.5", gives defaultValue.
            return int.TryParse(GetString(tag, key), out var value) ? value : defaultValue;
        }

        public void SetInt(string tag, string key, int value)
        {
            SetString(tag, key, value.ToString());
        }

        public void Remove(string tag, string key)
        {
            lock (_syncLock)
            {
                // The file is saved only when a key was actually removed, so removing an absent
                // key writes nothing.
                if (_tags.TryGetValue(tag, out var keys) && keys.Remove(key))
                {
                    Save();
                }
            }
        }

        public void RemoveAll(string tag)
        {
            lock (_syncLock)
            {
                if (_tags.Remove(tag))
                {
                    Save();
                }
            }
        }

        private void Save()
        {
            try
            {
                // The whole map is written each time, indented. A failed write is only logged, and
                // the in-memory value stays changed.
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(_tags, Formatting.Indented));
            }
            catch (Exception e)
            {
                Logger.Error("Failed to write " + _filePath + ": " + e.Message);
            }
        }
    }
}
