/*
 * Code-behind for the VXT2 capture view; the constructor only loads the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.Composition;
using SignalStudio.Controls;

namespace SignalStudio.Hardware.Capture
{
    public partial class VXT2CaptureView : UserControl
    {
        public VXT2CaptureView()
        {
            InitializeComponent();
        }
    }
}
