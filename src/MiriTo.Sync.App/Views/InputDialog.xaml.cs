using System.Windows;
using System.Windows.Controls;

using MiriTo.Sync.App.Services;


namespace MiriTo.Sync.App.Views;

/// <summary>
/// One line of text and OK/Cancel, optionally a choice next to it. Used where the whole config
/// dialog would be too heavy: asking for a password or naming a custom field.
/// </summary>
public partial class InputDialog : Window
{
    private InputDialog() =>
        InitializeComponent();

    /// <summary>
    /// Shows the dialog and returns what was written and the picked choice, or null on cancel.
    /// multiLine makes the text box several lines high (long values are read like prose in the wizard).
    /// </summary>
    public static (string Text, object? Choice)? Ask(string heading, string help, string textLabel, string ok, bool multiLine = false,
        string? choiceLabel = null, IEnumerable<object>? choices = null, object? selected = null)
    {
        // MainWindow can be null. The dialog then has no owner and lays out left to right.
        var owner = Application.Current?.MainWindow;
        var dialog = new InputDialog
        {
            Owner = owner,
            Title = heading,
            FlowDirection = owner?.FlowDirection ?? FlowDirection.LeftToRight,
        };
        dialog.Heading.Text = heading;
        dialog.Help.Text = help;
        dialog.TextLabel.Text = textLabel;
        dialog.OkButton.Content = ok;

        if (multiLine)
        {
            dialog.Text.AcceptsReturn = true;
            dialog.Text.Height = 110;
        }

        if (choices is not null)
        {
            dialog.ChoiceLabel.Text = choiceLabel ?? "";
            dialog.ChoiceLabel.Visibility = dialog.Choice.Visibility = Visibility.Visible;
            dialog.Choice.ItemsSource = choices.ToList();
            // Without a given selection the first choice is preselected, so a shown choice starts
            // with a selection.
            dialog.Choice.SelectedItem = selected ?? dialog.Choice.Items[0];
        }

        // Focus is set on Loaded because the text box cannot take focus before the window is
        // shown.
        dialog.Loaded += (_, _) => dialog.Text.Focus();
        // The text is trimmed here as in Ok_Click. Without choices, the second value is the
        // unfilled combo's selection.
        return dialog.ShowDialog() == true ? (dialog.Text.Text.Trim(), dialog.Choice.SelectedItem) : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input counts as empty. The dialog stays open until text is given or it
        // is cancelled.
        if (Text.Text.Trim().Length == 0)
        {
            ErrorText.Text = Loc.I["Input.Empty"]; // neutral on purpose: this dialog asks for more than a password
            return;
        }
        // Setting DialogResult closes the window, so ShowDialog returns true.
        DialogResult = true;
    }
}
