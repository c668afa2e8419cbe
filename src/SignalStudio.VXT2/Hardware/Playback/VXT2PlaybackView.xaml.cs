/*
 * WPF user control whose constructor only loads its XAML layout.
 */
namespace SignalStudio.Hardware.Playback
{
    using System.Windows.Controls;

    /// <summary>Interaction logic for VXT2PlaybackView.xaml</summary>
    public partial class VXT2PlaybackView : UserControl
    {
        public VXT2PlaybackView()
        {
            // Skipping this call leaves the control without its XAML content.
            InitializeComponent();
        }
    }
}
