using Babbel.Models;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Babbel.Windows
{
    /// <summary>
    /// Logica di interazione per CurrencyControl.xaml
    /// </summary>
    public partial class CurrencyControl : UserControl
    {
        // parent of this object
        private CurrenciesListControl _parent;
        // app access
        private MainWindow _app;
        // original currency (for hotswap ability)
        private Currency _original;
        // new currency determine
        private bool _isNew;


        /// <summary> The editable currency. </summary>
        public Currency Currency { get; }

        /// <summary> Creates an empty Currency Page. </summary>
        public CurrencyControl()
        {
            InitializeComponent();
        }

        /// <summary> Paginates the currency table. </summary>
        /// <param name="parent"> Parent of this page. </param>
        /// <param name="currency"> the current currency being edited/ added. </param>
        /// <param name="isNew"> whether it is a new currency or an edit. </param>
        public CurrencyControl(CurrenciesListControl parent, Currency currency, bool isNew)
        {
            InitializeComponent();
            this._parent = parent;
            this._app = parent.App;
            this._isNew = isNew; // is a new currency.
            Device device = _app.Model.Device;
            // Kept as passed; when isNew is true it is stored but the page does not build from it.
            _original = currency;

            if (isNew)
            {
                // Needs at least one existing currency, since Last() throws on an empty sequence.
                // The new Position follows the highest one, e.g. positions 1, 2, 5 give 6.
                Currency lastCurrency = device.Currencies.OrderBy(x => x.Position).Last();
                Currency = new Currency(device, lastCurrency.Position + 1);
            }
            else
            {
                // The page binds to a new object built from the selected currency, not to the
                // device's own instance.
                Currency = new Currency(currency);
            }

            // Bindings target the working currency, not _original.
            this.DataContext = Currency;
        }

        /// <summary> Returns the page back to the CUrrenciesListControl Page. </summary>
        /// <param name="sender"> unused. </param>
        /// <param name="e"> unused. </param>
        private void Return_Click(object sender, RoutedEventArgs e)
        {
            this._app.Pop();
        }
    }
}
