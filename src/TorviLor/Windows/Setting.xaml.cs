/*
 * Code-behind for the settings window, placed at the bottom-right of the work area just above the
 * main window. When loaded it shows the installed version and asks the update service whether an
 * update is needed; if so it opens the update tab, otherwise it restores the last tab saved in
 * config. Tab changes are saved only after that first selection, and the update button opens the
 * download confirmation window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using log4net;

namespace TorviLor.Windows
{
    /// <summary>
    ///     Interaction logic for Setting.xaml
    /// </summary>
    public partial class Setting
    {
        private readonly ILog Logger = LogManager.GetLogger(typeof(Setting));
        /// <summary>
        /// False until the Loaded handler has chosen the starting tab, so the SelectionChanged that
        /// this choice raises is not written to config.
        /// </summary>
        private bool loaded;

        public Setting()
        {
            InitializeComponent();
            
            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Right - Width - 10;
            // Sits 30 px above the main window's current height, so WindowMain.Main must already
            // be set or this line throws.
            Top = workArea.Bottom - Height - WindowMain.Main.Height - 30;

            Loaded += async (sender, args) =>
            {
                var updateService = AppCtx.Get<UpdateService>();
                VersionText.Text = updateService.CurrentVersion.Version;
                if (await updateService.IsUpdateNeeded())
                {
                    // While automatic update is on, WindowMain has opened the one download window
                    // already; closing it turns automatic update off and brings the button here.
                    var config = AppCtx.Get<ConfigHelper>();
                    if (!config.GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsAutoUpdate, true))
                    {
                        UpdateButton.Visibility = Visibility.Visible;
                    }
                    // Index 3 overrides the saved tab, and it is not saved because loaded is still
                    // false at this point.
                    SelectionTab.SelectedIndex = 3;
                }
                else
                {
                    var tabIndex = AppCtx.Get<ConfigHelper>().GetInt(Constants.CONFIG_TAG, Constants.KEY_SELECTED_TAB_INDEX, 0);
                    SelectionTab.SelectedIndex = tabIndex;
                }

                loaded = true;
            };
        }

        private void HeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left mouse button is not pressed, so other clicks on
                // the header are logged instead of crashing the window.
                DragMove();
            }
            catch (Exception exception)
            {
                Logger.Error("HeaderMouseDown() " + exception.Message , exception);
            }
        }

        private void MinimizeClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private async void UpdateClicked(object sender, RoutedEventArgs e)
        {
            // Once only: a second click would start a second download.
            UpdateButton.IsEnabled = false;
            var info = await AppCtx.Get<UpdateService>().GetUpdateInfo(false);
            // With no update info nothing opens, and the button stays disabled for the life of
            // this window.
            if (info != null)
            {
                new WindowUpdateConfirm(info).Show();
            }
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (loaded)
            {
                var selection = sender as TabControl;
                if (selection != null)
                {
                    // The saved index is read back by the Loaded handler the next time a settings
                    // window opens.
                    AppCtx.Get<ConfigHelper>().SetInt(Constants.CONFIG_TAG, Constants.KEY_SELECTED_TAB_INDEX, selection.SelectedIndex);
                }
            }
        }
    }
}
