using System.Windows.Controls;

namespace MiriTo.Sync.App.Views
{
    /// <summary>The change history: every push and pull.</summary>
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// This only loads the XAML; there is no logic here.
        /// </summary>
        public HistoryView() =>
            InitializeComponent();
    }
}
