/*
 * Code-behind for a user control that forwards each slider change to the view model's volume
 * command, passing the slider's value only when the command reports it can run.
 */
using System.Windows.Controls;
using TorviLor.ViewModel;

namespace TorviLor.Views
{
    /// <summary>
    /// AudioToHapticMainView.xaml의 상호 작용 논리
    /// </summary>
    public partial class AudioToHapticMainView : UserControl
    {
        public AudioToHapticMainView()
        {
            InitializeComponent();
        }
        
        private void SliderValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            var slider = sender as Slider;
            
            if (slider != null)
            {
                // DataContext must already hold an AudioToHapticViewModel when the slider moves,
                // since it is cast directly.
                var viewModel = (AudioToHapticViewModel) DataContext;
                if (viewModel.VolumeChangeCommand.CanExecute(null))
                {
                    // The slider's double value is narrowed to float before it is handed to the
                    // command.
                    viewModel.VolumeChangeCommand.Execute((float) slider.Value);
                }
            }
        }
    }
}
