using System;
using TorviLor.Bluetooth;
using TorviLor.Utils;

namespace TorviLor.ViewModel
{
    /// <summary>
    /// The position switches (saved by PositionEnableSettingViewModel, on by default) that choose
    /// which positions the main window shows; Notify tells the main view they changed.
    /// </summary>
    public class MainViewSettingService
    {
        private readonly ConfigHelper _configHelper = AppCtx.Get<ConfigHelper>();

        /// <summary>
        /// Raised by Notify; MainViewModel refreshes on it.
        /// </summary>
        public event Action Changed;

        public bool IsHeadOn => _configHelper.GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsHeadOn, true);
        public bool IsVestOn => _configHelper.GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsVestOn, true);
        public bool IsTactosyOn => _configHelper.GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsTactosyOn, true);
        public bool IsHandOn => _configHelper.GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsHandOn, true);
        public bool IsFootOn => _configHelper.GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsFootOn, true);

        public void Notify()
        {
            Changed?.Invoke();
        }
    }
}
