// Stand-in for Xceed.Wpf.Toolkit.IntegerUpDown (package Extended.Wpf.Toolkit, not served here):
// a text box with up/down buttons that edits an integer Value within Minimum..Maximum by Increment.
// Only the members that MainPage.xaml uses.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary> Edits an integer within Minimum..Maximum. </summary>
    public class IntegerUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, CoerceValue));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MinValue, Recoerce));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(int), typeof(IntegerUpDown), new PropertyMetadata(int.MaxValue, Recoerce));
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            "Increment", typeof(int?), typeof(IntegerUpDown), new PropertyMetadata(1));

        public int? Value { get { return (int?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public int Minimum { get { return (int)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public int Maximum { get { return (int)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public int? Increment { get { return (int?)GetValue(IncrementProperty); } set { SetValue(IncrementProperty, value); } }

        public IntegerUpDown()
        {
            var text = new TextBox();
            // Typed text reaches Value only when the box loses focus, while the toolkit control
            // also commits it when Enter is pressed.
            text.SetBinding(TextBox.TextProperty, new Binding("Value") { Source = this, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            var up = new RepeatButton { Content = "▲" };
            // Only these two buttons change the value by a step here, whereas the toolkit control
            // also steps on the up and down arrow keys and the mouse wheel.
            up.Click += (sender, e) => Step(1);
            var down = new RepeatButton { Content = "▼" };
            down.Click += (sender, e) => Step(-1);
            var buttons = new StackPanel();
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(text);
            Content = panel;
        }

        private void Step(int direction)
        {
            long value = (long)(Value ?? 0) + direction * (long)(Increment ?? 1);
            Value = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, value));
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var control = (IntegerUpDown)d;
            if (value == null)
            {
                return null;
            }
            return Math.Max(control.Minimum, Math.Min(control.Maximum, (int)value));
        }

        private static void Recoerce(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }
    }
}
