/*
 * Code-behind for the dialog view; it only loads its markup.
 */
using System.Windows.Controls;

namespace UsbDemo.Views
{
    public partial class Dialog : UserControl
    {
        public Dialog()
        {
            InitializeComponent();
        }
    }
}
