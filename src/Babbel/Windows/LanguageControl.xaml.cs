/*
 * Edit page for one Language, opened by LanguageListControl: its fields bind to that Language, and
 * Save stores it in the device's language slot given by its Position, refreshes the parent list,
 * then pops this page.
 */
using Babbel.Models;
using System.Windows;
using System.Windows.Controls;

namespace Babbel.Windows
{
    /// <summary>
    /// Logica di interazione per LanguageControl.xaml
    /// </summary>
    public partial class LanguageControl : UserControl
    {
        public LanguageListControl Parent;

        public Language Language { get; }

        public LanguageControl()
        {
            InitializeComponent();
        }

        public LanguageControl(LanguageListControl parent, Language language)
        {
            InitializeComponent();
            this.Parent = parent;
            this.Language = language;
            this.DataContext = this.Language;
        }

        /// <summary>
        /// Leaves without storing the Language in the device.
        /// </summary>
        private void Return_Click(object sender, RoutedEventArgs e)
        {
            this.Parent.App.Pop();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Position is 1-based, so Position 3 replaces Languages[2].
            Parent.App.Model.Device.Languages[Language.Position - 1] = Language;
            Parent.Refresh();
            this.Parent.App.Pop();
        }
    }
}
