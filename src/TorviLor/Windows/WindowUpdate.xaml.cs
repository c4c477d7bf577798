#region ReSharper Settings

// ReSharper disable InconsistentNaming
// ReSharper disable RedundantIfElseBlock
// ReSharper disable RedundantAssignment
// ReSharper disable PossibleNullReferenceException
// ReSharper disable EmptyNamespace
// ReSharper disable UnusedParameter.Local
// ReSharper disable RedundantUsingDirective
// ReSharper disable EmptyStatement
// ReSharper disable RedundantOverridenMember

#endregion

#region Using Directives

using System;
using System.Windows;
using System.Windows.Input;
using TorviLor.Bluetooth;
using TorviLor.Dfu;
using TorviLor.Utils;
using log4net;

using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Markup;

#endregion

namespace TorviLor.Windows 
{
    public class WindowUpdate : Window, INotifyPropertyChanged, IComponentConnector 
    {
        private readonly ILog _logger = LogManager.GetLogger(typeof(WindowUpdate));
        private readonly UpdateService _updateService;
        private bool _contentLoaded;

        public WindowUpdate(TactosyDevice device) 
        {
            UpdateFirmware(device);
        }

        public int Percent { get; private set; }       

        public string Message { get; private set; }

        public Uri ImageUri { get; private set; }

        private async void UpdateFirmware(TactosyDevice device) 
        {
            InitializeComponent();
            var rect = SystemParameters.WorkArea;
            Left = rect.Right - Width - 180;
            Top = rect.Bottom - Height - 400;
            DataContext = this;
            Percent = 0;
            Message = $"Start to update firmware {device.Name}";
            RaisePropertyChanged("Message");

            ImageUri = UriHelper.GetUri(device.DeviceType, false);
            RaisePropertyChanged("ImageUri");
            

            var service = AppCtx.Get<FirmwareUpdateService>();
            await service.GetFirmware(device,
                    (total, received, message) =>
                    {
                        Percent = (int) ((100 * received) / total);
                        Message = message;
                        Utilities.RunOnUiThread(() =>
                        {
                            RaisePropertyChanged("Percent");
                            RaisePropertyChanged("Message");
                        });
                    },
                async (status, message) =>
                    {
                        if (status)
                        {
                            Message = "Firmware update finished.";
                            ImageUri = UriHelper.GetUri(device.DeviceType, true);
                            RaisePropertyChanged("ImageUri");
                            RaisePropertyChanged("Message");

                            await Task.Delay(2000);
                            try
                            {
                                Close();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error($"Close() {ex.Message}", ex);
                            }
                        }
                        else
                        {
                            Message = message;
                            RaisePropertyChanged("Message");
                            await Task.Delay(2000);
                            try
                            {
                                Close();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error($"Close() {ex.Message}", ex);
                            }
                        }
                    });
        }

        public WindowUpdate(UpdateInfo newVersion) 
        {
            InitializeComponent();
            var rect = SystemParameters.WorkArea;
            Left = rect.Right - Width - 180;
            Top = rect.Bottom - Height - 400;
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
            _updateService.DownloadUpdate(newVersion,
                (total, received) =>
                    {
                        Percent = (int) ((100 * received) / total);
                        Utilities.RunOnUiThread(() => 
                        {
                            RaisePropertyChanged("Percent");
                        });
                    },
                async (status, path) =>
                    {
                        if (!status) 
                        {
                            Message = "Download Faild. Please try later.";
                            RaisePropertyChanged("Message");
                            return;
                        }

                        Message = "Update is now ready!";
                        RaisePropertyChanged("Message");
                        await Task.Delay(1000);

                        Message = "The Contoso Hub will now restart!";
                        RaisePropertyChanged("Message");
                        await Task.Delay(2000);

                        _updateService.Start(path);
                    });
        }

        private void RaisePropertyChanged(string prop) 
        {
            if (PropertyChanged != null) 
            {
                PropertyChanged(this, new PropertyChangedEventArgs(prop));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void HeaderMouseDown(object sender, MouseButtonEventArgs e) 
        {
            try
            {
                DragMove();
            }
            catch (Exception ex)
            {
                _logger.Error($"HeaderMouseDown() {ex.Message}", ex);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() 
        {
            if (_contentLoaded) 
            {
                return;
            }

            _contentLoaded = true;
            var resourceLocater = new Uri("/TorviLor;component/windows/windowupdate.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target) 
        {
            if (connectionId == 1) 
            {
                ((System.Windows.Controls.Grid) target).MouseLeftButtonDown += HeaderMouseDown;
            } 
            else 
            {
                _contentLoaded = true;
            }
        }
    }
}
