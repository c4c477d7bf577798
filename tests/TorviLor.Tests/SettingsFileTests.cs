/*
 * Checks settings persistence. It covers FileUtils.LoadConfigs parsing a JSON profile and filling
 * defaults, AudioToHapticConfig and ConfigHelper values read back by new instances, and
 * FileUtils.Write replacing a file's whole content.
 */
using System.Collections.Generic;
using System.IO;
using AudioTest.Utils;
using TorviLor.Bluetooth;
using Constants = TorviLor.Bluetooth.Constants;
using Xunit;

namespace TorviLor.Tests
{
    public class SettingsFileTests
    {
        [Fact]
        public void LoadConfigsReadsNameRangeAndSettings()
        {
            var config = FileUtils.LoadConfigs(@"{""name"": ""Test"", ""range"": [100, 2000], ""settings"": [
                {""frequencyRange"": [40, 120], ""threshold"": 0.7, ""isEnable"": false,
                 ""targets"": [{""position"": [""VestFront"", ""ForearmL""], ""points"": [1, 2]}]}]}");

            Assert.Equal("Test", config.Name);
            Assert.Equal(new[] { 100, 2000 }, config.Range);
            var setting = Assert.Single(config.Settings);
            Assert.Equal(new[] { 40, 120 }, setting.FrequencyRange);
            Assert.Equal(0.7f, setting.Threshold);
            Assert.False(setting.IsEnable);
            // Volume is absent from the JSON, so 1 is the default that LoadConfigs applies.
            Assert.Equal(1f, setting.Volume);
            Assert.Equal(new[] { Bhaptics.Tact.PositionType.VestFront, Bhaptics.Tact.PositionType.ForearmL }, setting.Targets[0].Position);
            Assert.Equal(new[] { 1, 2 }, setting.Targets[0].Points);
        }

        [Fact]
        public void LoadConfigsKeepsTheDefaultRangeWhenRangeIsMalformed()
        {
            // A range that is not an array of numbers is ignored rather than failing the load,
            // leaving [0, 20000].
            var config = FileUtils.LoadConfigs(@"{""name"": ""Test"", ""range"": ""wide"", ""settings"": []}");

            Assert.Equal(new[] { 0, 20000 }, config.Range);
        }

        [Fact]
        public void AudioSettingsAreReadBackAfterAShorterRewrite()
        {
            var config = new AudioToHapticConfig();
            config.SetString("LONG_KEY_FOR_THE_TEST", new string('x', 200));
            config.SetFloat("VOLUME_FOR_THE_TEST", 0.5f);
            config.SetBoolean("FLAG_FOR_THE_TEST", true);

            // A new instance reads the values back, so each Set writes through to storage.
            var reread = new AudioToHapticConfig();
            Assert.Equal(0.5f, reread.GetFloat("VOLUME_FOR_THE_TEST"));
            Assert.True(reread.GetBoolean("FLAG_FOR_THE_TEST"));

            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The second, shorter write must leave nothing of the 500-character first one, so
            // Write replaces the file's content rather than overwriting it in place.
            FileUtils.Write(new Dictionary<string, string> { ["a"] = new string('x', 500), ["b"] = "2" }, file);
            FileUtils.Write(new Dictionary<string, string> { ["c"] = "3" }, file);
            Assert.Equal(new Dictionary<string, string> { ["c"] = "3" }, FileUtils.Read(file));
        }

        [Fact]
        public void ConfigHelperKeepsValuesAcrossInstancesAndRemoveAllDropsATag()
        {
            var helper = new ConfigHelper();
            helper.SetInt(Constants.CONFIG_TAG, "TestNumber", 7);
            helper.SetString(Constants.DEVICE_TAG, "42", "Vest");

            var reread = new ConfigHelper();
            Assert.Equal(7, reread.GetInt(Constants.CONFIG_TAG, "TestNumber", 0));
            Assert.Equal("Vest", reread.GetString(Constants.DEVICE_TAG, "42"));

            // RemoveAll clears only the DEVICE_TAG entries. The CONFIG_TAG number survives into a
            // new instance.
            reread.RemoveAll(Constants.DEVICE_TAG);
            Assert.Null(new ConfigHelper().GetString(Constants.DEVICE_TAG, "42"));
            Assert.Equal(7, new ConfigHelper().GetInt(Constants.CONFIG_TAG, "TestNumber", 0));
        }
    }
}
