using MiriTo.Sync.App.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MiriTo.Sync.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    /// <summary>
    /// Sidebar expands on hover while unpinned; the pin toggle is the explicit
    /// lever. It stays expanded while the profile dropdown is open.
    /// </summary>
    private void Sidebar_MouseEnter(object sender, MouseEventArgs e)
    {
        // A pinned sidebar never sets the hover flag.
        if (DataContext is MainViewModel vm && !vm.SidebarPinned)
        {
            vm.SidebarHover = true;
        }
    }

    private void Sidebar_MouseLeave(object sender, MouseEventArgs e)
    {
        // Moving into the open dropdown list can fire MouseLeave; DropDownClosed does the collapse
        // instead, so the sidebar stays expanded while choosing.
        if (DataContext is MainViewModel vm && !ProfileBox.IsDropDownOpen)
        {
            vm.SidebarHover = false;
        }
    }

    /// <summary>Profile switching lives in the expanded sidebar.</summary>
    private void ProfileBox_DropDownClosed(object? sender, EventArgs e)
    {
        // The user may have hovered away while choosing - do not strand an
        // unpinned sidebar expanded after the dropdown closes.
        if (DataContext is MainViewModel vm && !Sidebar.IsMouseOver)
        {
            vm.SidebarHover = false;
        }
    }

    private void ProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a different profile triggers a switch, so reselecting the current one, or a
        // selection set back to it, does not run the switch again.
        if (DataContext is MainViewModel vm && ProfileBox.SelectedItem is MiriTo.Sync.Core.Model.Profile p
            && p.Id != vm.State.Profile?.Id)
        {
            vm.SwitchProfileCommand.Execute(p);
        }
    }
}
