/*
 * Keeps a string-keyed settings store that is persisted as a binary file under the application
 * data folder. The constructor loads the whole file into memory once. Typed getters read through
 * GetString and fall back to their default when a key is missing or its text fails to parse. Typed
 * setters format the value and go through SetString, which updates memory and then rewrites the
 * whole file. Dictionary access and the file write share one lock, so a write never interleaves
 * with a read.
 */
using TorviLor.Utils;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;

namespace AudioTest.Utils
{
    class AudioToHapticConfig
    {
        Dictionary<string, string> config;

        string fileName = "audio-to-haptic-conf.bin";
        readonly object _syncLock = new object();

        ILog Logger = LogManager.GetLogger(typeof(AudioToHapticConfig));
        public AudioToHapticConfig()
        {
            // If reading throws, the store starts empty, and the file stays as it is until the
            // next set overwrites it.
            try { config = FileUtils.Read(GetFilePath()); }
            catch (Exception)
            {
                config = new Dictionary<string, string>();
                Logger.Error("Failed to get config");
            }
        }

        string GetFilePath()
        {
            return Path.Combine(Constants.AppDataFolder, "TorviLor/" + fileName);
        }

        public bool GetBoolean(string key, bool defaultValue = false)
        {
            var val = GetString(key);
            if (val == null)
            {
                return defaultValue;
            }

            bool result;
            if (bool.TryParse(val, out result))
            {
                return result;
            } else
            {
                // Any text other than true or false, in any letter case, falls back to the
                // default.
                return defaultValue;
            }
        }

        public void SetBoolean(string key, bool value)
        {
            // bool.ToString gives "True" or "False", and GetBoolean parses both of these back.
            SetString(key, value.ToString());
        }

        public int GetInt(string key, int defaultValue = -1)
        {
            var val = GetString(key);
            if (val == null)
            {
                return defaultValue;
            }

            int result;
            if (int.TryParse(val, out result))
            {
                return result;
            }
            else
            {
                return defaultValue;
            }
        }

        public void SetInt(string key, int value)
        {
            SetString(key, value.ToString());
        }

        public float GetFloat(string key, float defaultValue = 0)
        {
            var val = GetString(key);
            if (val == null)
            {
                return defaultValue;
            }

            float result;
            // The default TryParse here and ToString in SetFloat both use the current culture, so
            // stored values round-trip only under the same culture.
            if (float.TryParse(val, out result))
            {
                return result;
            }
            else
            {
                return defaultValue;
            }
        }

        public void SetFloat(string key, float value)
        {
            SetString(key, value.ToString());
        }

        public void SetString(string key, string value)
        {
            lock (_syncLock)
            {
                // The in-memory value changes first. If the write fails, FileUtils.Write logs the
                // error and the new value lives in memory only.
                config[key] = value;
                // Every set rewrites the full dictionary, so the cost of each call grows with the
                // number of keys.
                FileUtils.Write(config, GetFilePath());
            }
        }
        public string GetString(string key)
        {
            lock (_syncLock)
            {
                string result;
                if (config.TryGetValue(key, out result))
                {
                    return result;
                }
                else
                {
                    // A null result marks a missing key, and each typed getter turns it into its
                    // default.
                    return null;
                }
            }
        }
    }
}
