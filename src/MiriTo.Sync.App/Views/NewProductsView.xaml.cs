/*
 * Code-behind for a WPF user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace MiriTo.Sync.App.Views;

public partial class NewProductsView : UserControl
{
    public NewProductsView()
    {
        InitializeComponent();
    }
}
