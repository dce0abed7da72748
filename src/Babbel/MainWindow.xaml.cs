using Babbel.Services;
using Babbel.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Babbel
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public ViewModel Model { get; }        

        public MainWindow()
        {
            InitializeComponent();
            // Read from user settings before any Log.Write call below.
            Log.Detailed = Properties.Settings.Default.DetailedLOG;
            // Created before MainPage is added, because MainPage takes this Model from the window
            // instead of building its own.
            Model = new ViewModel();                                    
            Title = "Bratevia Babbel " + Assembly.GetEntryAssembly().GetName().Version.ToString().Substring(0, 5);            
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            if (!System.IO.Directory.Exists(directory + "log"))
            {
                System.IO.Directory.CreateDirectory(directory + "log");
            }
            // One log file per day, named by the yyyyMMdd pattern, kept in a log folder next to
            // the executable.
            Log.FileName = directory + "log\\" + DateTime.Now.ToString("yyyyMMdd") + ".txt";            
            Log.Write("");
            Log.Write("--------------------------------------------------------------------");
            Log.Write("Date: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
            Log.Write("App Version: " + Assembly.GetEntryAssembly().GetName().Version);

            var searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            // Only the first Caption is used; when the query returns nothing, the log shows
            // "Unknown".
            object os = searcher.Get().Cast<ManagementObject>().Select(x => x.GetPropertyValue("Caption")).FirstOrDefault();
            os = os != null ? os.ToString() : "Unknown";
            Log.Write("OS: " + os);
            Log.Write("");           

            this.content.Children.Add(new MainPage(this));
        }

        /// <summary> Push a new page onto the stack. </summary>
        /// <param name="control"> The page to push. </param>
        public void Push(Control control)
        {
            this.content.Children.Add(control);
        }
        /// <summary> Pop the page on the top of the stack back off. </summary>
        public void Pop()
        {
            UIElementCollection controls = this.content.Children;
            // The last child is the top of the stack. MainPage is added first, so it sits at the
            // bottom.
            controls.Remove(controls[controls.Count - 1]);
        }

        /// <summary> Click on Close Item Menu. </summary>
        /// <param name="sender"> Unused. </param>
        /// <param name="e"> Unused. </param>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Closing is ignored while the model is busy, so a running device task is not cut off
            // by the menu.
            if (!this.Model.IsBusy) { this.Close(); }
        }       
    }
}
