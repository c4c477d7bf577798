/*
 * Keeps five on/off flags, one per body position, and lets the view flip them through
 * ToggleCommand. The constructor reads each flag from the ConfigHelper registered in AppCtx under
 * CONFIG_TAG, defaulting to true when nothing is stored. Toggle flips the flag named by the
 * command parameter, writes it back to the same key and raises its change. It then tells
 * MainViewSettingService to notify, so other views pick up the new setting.
 */
using System;
using TorviLor.Bluetooth;
using TorviLor.Helpers;
using TorviLor.Utils;
using log4net;

namespace TorviLor.ViewModel {
    class PositionEnableSettingViewModel : ViewModelBase, IDisposable {
        private static readonly ILog Logger = LogManager.GetLogger (typeof (PositionEnableSettingViewModel));

        public bool IsHeadOn { get; set; }
        public bool IsVestOn { get; set; }
        public bool IsTactosyOn { get; set; }
        public bool IsHandOn { get; set; }
        public bool IsFootOn { get; set; }

        private ConfigHelper _configHelper;

        public RelayCommand ToggleCommand { get; set; }

        /// <summary>
        /// The auto-properties raise nothing when set, so the constructor raises a change for each
        /// flag after loading all five.
        /// </summary>
        public PositionEnableSettingViewModel() {

            ToggleCommand = new RelayCommand (Toggle);

            _configHelper = AppCtx.Get<ConfigHelper> ();
            IsHeadOn = _configHelper.GetBoolean (Constants.CONFIG_TAG, Constants.KeyIsHeadOn, true);
            IsVestOn = _configHelper.GetBoolean (Constants.CONFIG_TAG, Constants.KeyIsVestOn, true);
            IsTactosyOn = _configHelper.GetBoolean (Constants.CONFIG_TAG, Constants.KeyIsTactosyOn, true);
            IsHandOn = _configHelper.GetBoolean (Constants.CONFIG_TAG, Constants.KeyIsHandOn, true);
            IsFootOn = _configHelper.GetBoolean (Constants.CONFIG_TAG, Constants.KeyIsFootOn, true);

            RaisePropertyChanged ("IsHeadOn");
            RaisePropertyChanged ("IsVestOn");
            RaisePropertyChanged ("IsTactosyOn");
            RaisePropertyChanged ("IsHandOn");
            RaisePropertyChanged ("IsFootOn");
        }

        /// <summary>
        /// The parameter is matched as a string against five exact, case-sensitive names. A null,
        /// non-string or unknown value matches no case and leaves every flag and the config
        /// unchanged.
        /// </summary>
        private void Toggle (object positionName) {
            switch (positionName as string) {
                case "Head":
                    IsHeadOn = !IsHeadOn;
                    _configHelper.SetBoolean (Constants.CONFIG_TAG, Constants.KeyIsHeadOn, IsHeadOn);
                    RaisePropertyChanged ("IsHeadOn");
                    break;
                case "Vest":
                    IsVestOn = !IsVestOn;
                    _configHelper.SetBoolean (Constants.CONFIG_TAG, Constants.KeyIsVestOn, IsVestOn);
                    RaisePropertyChanged ("IsVestOn");
                    break;
                case "Tactosy":
                    IsTactosyOn = !IsTactosyOn;
                    _configHelper.SetBoolean (Constants.CONFIG_TAG, Constants.KeyIsTactosyOn, IsTactosyOn);
                    RaisePropertyChanged ("IsTactosyOn");
                    break;
                case "Hand":
                    IsHandOn = !IsHandOn;
                    _configHelper.SetBoolean (Constants.CONFIG_TAG, Constants.KeyIsHandOn, IsHandOn);
                    RaisePropertyChanged ("IsHandOn");
                    break;
                case "Foot":
                    IsFootOn = !IsFootOn;
                    _configHelper.SetBoolean (Constants.CONFIG_TAG, Constants.KeyIsFootOn, IsFootOn);
                    RaisePropertyChanged ("IsFootOn");
                    break;
            }

            // This runs after every call, including one whose name matched no case.
            AppCtx.Get<MainViewSettingService>().Notify();
        }
        public void Dispose() {

        }
    }
}
