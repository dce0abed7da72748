using Babbel.Models;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Babbel.Windows
{
    /// <summary>
    /// Logica di interazione per CurrenciesListControl.xaml
    /// </summary>
    public partial class CurrenciesListControl : UserControl, INotifyPropertyChanged
    {
        #region Event Handlers

        public event PropertyChangedEventHandler PropertyChanged;        

        #endregion

        #region Properties

        private MainWindow _app;
        public MainWindow App { get { return _app; } }

        /// <summary> collection of currencies. </summary>
        public ObservableCollection<Currency> Currencies { get; }

        #endregion

        /// <summary> Constructs a default class. </summary>
        public CurrenciesListControl()
        {
            InitializeComponent();
        }

        /// <summary> Construcst a default currencies page. </summary>
        /// <param name="app"> Access to the main window for changing UI elements. </param>
        public CurrenciesListControl(MainWindow app)
        {
            InitializeComponent();
            this._app = app;
            // Snapshot of the device list taken once; later changes to Device.Currencies do not
            // show up in this page.
            this.Currencies = new ObservableCollection<Currency>();
            foreach (Currency currency in app.Model.Device.Currencies)
            {
                this.Currencies.Add(currency);
            }
            this.DataContext = this;
            CurrenciesList.ItemsSource = this.Currencies;
        }

        /// <summary> Resturns the page back to the MainPage. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused </param>
        private void Return_Click(object sender, RoutedEventArgs e)
        {
            this._app.Pop();
        }

        /// <summary> Moves directly to Edit if a user wishes to edit the currency. </summary>
        /// <param name="sender"> The currency button. </param>
        /// <param name="e"> unused. </param>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            // false marks an edit of an existing currency rather than a new one.
            this._app.Push(new CurrencyControl(this, (Currency)button.Tag, false));
        }

        /// <summary> Used in data binding</summary>
        /// <param name="propName"></param>
        public void NotifyPropertyChanged(string propName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Makes the clicked currency the device's current one, enables all its active bills and
        /// coins, applies it, and returns to the previous page.
        /// </summary>
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            Currency currency = (Currency)(sender as Button).Tag;
            this._app.Model.Device.Currency = currency;
            // Runs before SetCurrency, so any earlier disabling of these units is undone by the
            // time the currency is applied.
            foreach (Unit bill in currency.ActiveBills)
            {
                bill.IsEnabled = true;
            }
            foreach (Unit coin in currency.ActiveCoins)
            {
                coin.IsEnabled = true;
            }
            this._app.Model.Device.SetCurrency();
            // Credit restarts at CreditMin on every currency selection.
            this._app.Model.Device.Credit = this._app.Model.Device.CreditMin;
            // The model is refreshed before leaving this page.
            this._app.Model.Refresh();
            this._app.Pop();
        }
    }
}
