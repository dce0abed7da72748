using Babbel.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Babbel.Windows
{
    /// <summary>
    /// Logica di interazione per LanguageListControl.xaml
    /// </summary>
    public partial class LanguageListControl : UserControl, INotifyPropertyChanged
    {
        #region Event Handlers

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Properties

        /// <summary> Access to all the app information globally. </summary>
        public MainWindow App { get; }

        /// <summary> The current device (short hand for ViewModel's device). </summary>
        public Device Device { get { return App.Model.Device; } }

        /// <summary> The current device's Languages. </summary>
        public ObservableCollection<Language> Languages { get; }
        #endregion

        /// <summary> Default Constructor. </summary>
        public LanguageListControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor with a set app
        /// </summary>
        /// <param name="app">app</param>
        public LanguageListControl(MainWindow app)
        {
            InitializeComponent();
            this.App = app;

            this.Languages = new ObservableCollection<Language>();
            Refresh();
            
            this.DataContext = this;
            LanguagesList.ItemsSource = Languages;
        }

        /// <summary> Adds all the languages back to the ObservableCollection. </summary>
        public void Refresh()
        {
            // Adds the languages back.
            Languages.Clear();
            // A language with an empty Buffer counts as a free slot and is kept out of the list.
            foreach (Language language in Device.Languages)
            {
                if (language.Buffer.Count > 0)
                {
                    Languages.Add(language);
                }
            }
        }

        /// <summary> Returns the page to the previous one in the stack. </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Return_Click(object sender, RoutedEventArgs e)
        {
            this.App.Pop();
            // The model is refreshed after leaving so the main page reflects language changes.
            this.App.Model.Refresh();
        }

        /// <summary> Copies an existing Language. </summary>
        /// <param name="sender"> The copy button. </param>
        /// <param name="e"></param>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            Language language = (Language)((Button)sender).Tag;
            // Languages holds only non-empty slots, so reaching LANGUAGES_NUMBER means no free
            // slot is left.
            if (Languages.Count == Device.LANGUAGES_NUMBER)
            {
                MessageBox.Show("Reached Max Languages Number", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The copy takes the Position of the first empty slot; Save later writes it to index
            // Position - 1.
            Language copyLanguage = new Language(Device.Languages.First(x => x.Buffer.Count == 0).Position, language);
            LanguageControl copyLanguageGrid = new LanguageControl(this, copyLanguage);
            this.App.Push(copyLanguageGrid);
        }

        /// <summary> Edits an Existing Language. </summary>
        /// <param name="sender"> The edit button </param>
        /// <param name="e"></param>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            Language language = (Language)((Button)sender).Tag;
            // Edits a new Language built from the selected one. Return discards it; only Save puts
            // it into Device.Languages.
            LanguageControl languageGrid = new LanguageControl(this, new Language(Device, language));
            this.App.Push(languageGrid);
        }

        /// <summary> Deletes an Existing language. </summary>
        /// <param name="sender"> The delete button. </param>
        /// <param name="e"></param>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            Language language = (Language)((Button)sender).Tag;
            if (MessageBox.Show($"Remove {language.Name} permanently ?",
                                "Delete",
                                MessageBoxButton.OKCancel,
                                MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                // Refresh rebuilds the list from Device.Languages after the delete.
                language.Delete();
                Refresh();
            }
        }

        /// <summary> Used in Data Binding. </summary>
        /// <param name="propName"></param>
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary> Ensures at most 5 languages. </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // At most 5 selected languages. A check that pushes the count past 5 is reverted at
            // once.
            if (Languages.Count(x => x.IsSelected == true) > 5)
            {
                MessageBox.Show("Max 5 active languages. Uncheck another language first.", "Active Languages",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                ((CheckBox)sender).IsChecked = false;
            }
        }
    }
}
