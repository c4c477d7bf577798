/*
 * Handles JSON parsing of configs and socket envelopes, writing a config to a relative file, and a
 * binary key/value format for settings. LoadConfigs reads a JObject one field at a time. Its
 * settings entries are converted one by one. Name and range are optional: a missing name leaves an
 * empty string, and a missing range leaves Range as Config initializes it. The binary format is an
 * int count followed by length-prefixed key and value strings, written and read in the same order.
 * JsonSupport holds the shared camelCase, string-enum serializer settings used for configs and
 * envelopes.
 */
using AudioTest;
using AudioTest.Model;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace AudioTest.Utils
{
    public class FileUtils
    {
        static readonly ILog Logger = LogManager.GetLogger(typeof(FileUtils));
        public static string ConfigFileName = "Audio/config.bhc";
        public static void WriteToFile(Config allConfig)
        {
            string json = JsonConvert.SerializeObject(allConfig, Formatting.Indented, JsonSupport.SerializerSettings);
            // ConfigFileName is a relative path, so the file is written under the process's
            // current working directory.
            File.WriteAllText(ConfigFileName, json);
        }

        public static Config LoadConfigs(string str)
        {
            List<Setting> settings = new List<Setting>();
            JObject jObject = JsonConvert.DeserializeObject<JObject>(str);
            var settingsJson = jObject.GetValue("settings");

            var rangeJson = jObject.GetValue("range");

            String NameStr = "";            
            try
            {
                // A missing name makes GetValue return null, so ToString throws. The error is
                // logged and the name stays empty.
                NameStr = jObject.GetValue("name").ToString();
            } catch (Exception e)
            {
                Logger.Error("Load failed. " + e.Message, e);
            }

            // A missing settings field makes settingsJson null, so this loop throws out of
            // LoadConfigs to the caller.
            foreach (JToken jToken in settingsJson)
            {
                Setting set = jToken.ToObject<Setting>();
                settings.Add(set);
            }

            var result = new Config
            {
                Settings = settings,
                Name = NameStr,   
            };

            try 
            { 
                // A missing or non-integer range is silently ignored.
                result.Range = rangeJson.ToObject<int[]>(); 
            } catch (Exception)
            {
                // ignored
            }

            return result;
        }

        public static MessageFormat LoadMessage(string str)
        {
            return JsonConvert.DeserializeObject<MessageFormat>(str);
        }

        public static void Write(Dictionary<string, string> dictionary, string filePath)
        {
            try
            {

                using (var fs = File.OpenWrite(filePath))
                using (var writer = new BinaryWriter(fs))
                {
                    // The count goes first so Read knows how many pairs follow. BinaryWriter
                    // prefixes each string with its length.
                    writer.Write(dictionary.Count);
                    foreach (var keyValuePair in dictionary)
                    {
                        writer.Write(keyValuePair.Key);
                        writer.Write(keyValuePair.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message ?? "", e);
            }
        }

        public static Dictionary<string, string> Read(string file)
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(file))
                {
                    // A missing file is not treated as an error, and the store simply starts
                    // empty.
                    return new Dictionary<string, string>();
                }

                using (var fs = File.OpenRead(file))
                using (var reader = new BinaryReader(fs))
                {
                    var count = reader.ReadInt32();
                    for (var i = 0; i < count; i++)
                    {
                        var key = reader.ReadString();
                        var value = reader.ReadString();
                        dictionary[key] = value;
                    }
                }

                return dictionary;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message ?? "");
            }

            // On a truncated or malformed file, the pairs read before the failure are kept and
            // returned.
            return dictionary;
        }
    }

    public class JsonSupport
    {
        /// <summary>
        /// AllowIntegerValues = false makes enum parsing reject numeric values, so message types
        /// must arrive as names.
        /// </summary>
        public static JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            Converters = new List<JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter{ AllowIntegerValues = false} }
        };
    }
}
