using System.Windows.Controls;

namespace TorviLor.Controls
{
    /// <summary>
    /// Interaction logic for AudioToHapticToggle.xaml
    /// </summary>
    public partial class AudioToHapticToggle : UserControl
    {
        public AudioToHapticToggle()
        {
            // InitializeComponent loads the XAML layout; named elements are null before it runs.
            InitializeComponent();
        }
    }
}
