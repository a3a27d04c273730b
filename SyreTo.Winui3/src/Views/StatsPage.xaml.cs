/*
 * Displays a page whose view model comes from the app's service container before its
 * markup-defined controls are built.
 */
using SyreTo.Winui3.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace SyreTo.Winui3.Views
{
    /// <summary>
    /// StatsPage.
    /// </summary>
    public sealed partial class StatsPage : Page
    {
        public StatsViewModel ViewModel { get; }

        public StatsPage()
        {
            // Assigned before InitializeComponent, so anything the markup reads from ViewModel
            // during setup finds it set.
            ViewModel = App.GetService<StatsViewModel>();
            InitializeComponent();
        }
    }
}
