/*
 * Window that downloads an update, shows its progress and status through bindings to itself, and
 * then launches the downloaded package. The constructor places the window near the lower right of
 * the work area and sets itself as DataContext. It then starts the download at once through the
 * UpdateService taken from AppCtx. Progress callbacks set Percent and raise its change on the UI
 * thread. The completion callback steps through status messages with delays and starts the update
 * unless the user has closed the window, which also turns auto-update off in the config.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using log4net;

namespace TorviLor.Windows
{
    public partial class WindowUpdateConfirm : INotifyPropertyChanged
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(WindowUpdateConfirm));
        private readonly UpdateService _updateService;
        public int Percent { get; private set; }
        public string Message { get; private set; }
        private bool closed;
        
        public WindowUpdateConfirm(UpdateInfo newVersion)
        {
            InitializeComponent();
            closed = false;

            var desktopWorkingArea = SystemParameters.WorkArea;
            // Places the right edge 50 px inside the work area's right edge; for example, a work
            // area right of 1920 and a Width of 400 give a Left of 1470.
            Left = desktopWorkingArea.Right - Width - 50;
            Top = desktopWorkingArea.Bottom - Height - 250;

            DataContext = this;

            Percent = 0;
            Message = "Downloading data for update.";
            RaisePropertyChanged("Message");
            
            _updateService = AppCtx.Get<UpdateService>();
            Update(newVersion);
        }

        private void Update(UpdateInfo newVersion)
        {
            _logger.Warn($"Update {newVersion}");

            _updateService.DownloadUpdate(newVersion, (total, received) =>
            {
                // Multiplying before dividing keeps the fraction; for example, 250 received of
                // 1000 total gives 25.
                Percent = (int)(100 * received / total);
                
                Utilities.RunOnUiThread(() =>
                {
                    RaisePropertyChanged("Percent");
                });
            }, async (status, path) =>
            {
                if (!status)
                {
                    Message = "Download Faild. Please try later.";
                    RaisePropertyChanged("Message");
                    return;
                }

                Message = "Update is now ready!";
                RaisePropertyChanged("Message");
                
                await System.Threading.Tasks.Task.Delay(1000);
                Message = "The Feelwave Player will now restart!";
                RaisePropertyChanged("Message");
                
                await System.Threading.Tasks.Task.Delay(2000);
                // CloseClicked sets closed, so checking it after the delays keeps a closed window
                // from starting the update.
                if (closed)
                {
                    return;
                }
                
                _updateService.Start(path);
            });
        }
        
        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            closed = true;
            var config = AppCtx.Get<ConfigHelper>();
            config.SetBoolean(Constants.CONFIG_TAG, Constants.KeyIsAutoUpdate, false);
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string prop)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }
        
        private void HeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws when the left mouse button is not pressed, so the error is
                // logged instead of being propagated.
                DragMove();
            }
            catch (Exception ex)
            {
                _logger.Error("HeaderMouseDown() " + ex.Message, ex);
            }
        }
    }
}
