namespace TorviLor.Bluetooth
{
    /// <summary>
    /// Tags and keys of the settings that ConfigHelper keeps.
    /// </summary>
    public static class Constants
    {
        public const string CONFIG_TAG = "config";
        /// <summary>
        /// Paired devices: the device ID as key, its position as value.
        /// </summary>
        public const string DEVICE_TAG = "device";
        /// <summary>
        /// Paired devices: the device ID as key, its name as value.
        /// </summary>
        public const string DEVICE_NAME_TAG = "device-name";

        public const string KeyNumberOfMaxClients = "NumberOfMaxClients";
        public const int DefaultNumberOfMaxClients = 3;
        public const string KeyIsEnableWebUi = "IsEnableWebUi";
        public const string KeyIsUseStableConnection = "IsUseStableConnection";
        public const string KeyIsHeadOn = "IsHeadOn";
        public const string KeyIsVestOn = "IsVestOn";
        public const string KeyIsTactosyOn = "IsTactosyOn";
        public const string KeyIsHandOn = "IsHandOn";
        public const string KeyIsFootOn = "IsFootOn";
        public const string KEY_SELECTED_TAB_INDEX = "SelectedTabIndex";
        public const string KeyIsMinimizeToTray = "IsMinimizeToTray";
        public const string KeyIsAutoUpdate = "IsAutoUpdate";
        public const string KeyUpdateServerUrl = "UpdateServerUrl";
        public const string DefaultUpdateServerUrl = "http://127.0.0.1:15890/";
    }
}
