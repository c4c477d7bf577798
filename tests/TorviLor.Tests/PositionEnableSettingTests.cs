/*
 * Checks that toggling the vest switch on the settings view model stores the flipped value through
 * ConfigHelper and raises MainViewSettingService.Changed exactly once.
 */
using System;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using TorviLor.ViewModel;
using Constants = TorviLor.Bluetooth.Constants;
using Xunit;

namespace TorviLor.Tests
{
    public class PositionEnableSettingTests
    {
        [Fact]
        public void ToggleSavesTheFlippedSwitchAndTellsTheMainView()
        {
            var viewModel = new PositionEnableSettingViewModel();
            var wasOn = viewModel.IsVestOn;
            var told = 0;
            // Counts raises. It is removed right after the toggle, so the shared service keeps no
            // test listener.
            Action listener = () => told++;
            AppCtx.Get<MainViewSettingService>().Changed += listener;

            viewModel.ToggleCommand.Execute("Vest");
            AppCtx.Get<MainViewSettingService>().Changed -= listener;

            Assert.Equal(!wasOn, new ConfigHelper().GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsVestOn, true));
            Assert.Equal(1, told);
        }
    }
}
