/*
 * Code-behind for a WPF user control whose constructor only loads its XAML via
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    public partial class WorkingIndicator : UserControl
    {
        public WorkingIndicator()
        {
            InitializeComponent();
        }
    }
}
