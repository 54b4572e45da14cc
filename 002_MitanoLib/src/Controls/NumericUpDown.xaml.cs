/*
 * Code-behind for a numeric spin box whose Value, MinValue, MaxValue and Step are dependency
 * properties. The buttons move Value by Step within the range, and changing a limit pulls Value
 * back inside it. Each Value change is raised as the bubbling ValueChanged routed event. Typed
 * text is accepted only when the resulting text converts to the type named by ValueType.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace Telmevio.Mitano.Configuration.View
{
    public partial class NumericUpDown : UserControl
    {
        public NumericUpDown()
        {
            InitializeComponent();

            Step = decimal.One;

            // The input handler resolves this name, "System.Decimal", with Type.GetType, and a
            // name it can't resolve blocks all typing.
            ValueType = typeof(decimal).ToString();
        }

        #region PublicProperties

        public decimal Value
        {
            get { return (decimal)GetValue(ValueProperty); }
            // Clamping happens only in this CLR setter, and bindings write the dependency property
            // without it. If MinValue exceeds MaxValue, MinValue wins: Min 10, Max 5 and value 7
            // give Math.Min(5, 7) = 5, then Math.Max(10, 5) = 10.
            set { SetValue(ValueProperty, Math.Max(MinValue, Math.Min(MaxValue, value))); }
        }

        public decimal MinValue
        {
            get { return (decimal)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public decimal MaxValue
        {
            get { return (decimal)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public decimal Step
        {
            get { return (decimal)GetValue(StepProperty); }
            set { SetValue(StepProperty, value); }
        }

        public string ValueType
        {
            get { return (string)GetValue(ValueTypeProperty); }
            set { SetValue(ValueTypeProperty, value); }
        }

        #endregion

        #region DependencyProperties

        /// <summary>
        /// Two-way by default, so a bound source gets button and typed changes without setting
        /// Mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(decimal), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(decimal.Zero, OnValueChanged) { BindsTwoWayByDefault = true }
        );

        /// <summary>
        /// No default is given, so MinValue starts at 0.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            "MinValue", typeof(decimal), typeof(NumericUpDown),
            new PropertyMetadata(MinValueChangedCallback)
        );

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            "MaxValue", typeof(decimal), typeof(NumericUpDown),
            new PropertyMetadata(decimal.MaxValue, MaxValueChangedCallback)
        );

        /// <summary>
        /// Registered without metadata, so Step defaults to 0 until the constructor sets it to 1.
        /// </summary>
        public static readonly DependencyProperty StepProperty = DependencyProperty.Register(
            "Step", typeof(decimal), typeof(NumericUpDown)
        );

        public static readonly DependencyProperty ValueTypeProperty = DependencyProperty.Register(
            "ValueType", typeof(string), typeof(NumericUpDown)
        );

        /// <summary>
        /// Lowering MaxValue below the current Value moves Value down to it, while raising it
        /// leaves Value alone.
        /// </summary>
        private static void MaxValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericUpDown numericUpDown && e.NewValue is decimal decimalValue)
            {
                if (numericUpDown.Value > decimalValue)
                {
                    numericUpDown.Value = decimalValue;
                }
            }
        }

        /// <summary>
        /// Raising MinValue above the current Value moves Value up to it.
        /// </summary>
        private static void MinValueChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericUpDown numericUpDown && e.NewValue is decimal decimalValue)
            {
                if (numericUpDown.Value < decimalValue)
                {
                    numericUpDown.Value = decimalValue;
                }
            }
        }

        private static object CoerceValue(DependencyObject element, object value)
        {
            decimal newValue = (decimal)value;
            NumericUpDown control = (NumericUpDown)element;
            newValue = Math.Max(control.MinValue, Math.Min(control.MaxValue, newValue));
            return newValue;
        }

        private static void OnValueChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            NumericUpDown control = (NumericUpDown)obj;
            // Old and new values are wrapped with ValueChangedEvent so that RaiseEvent routes them
            // to ValueChanged handlers up the tree.
            RoutedPropertyChangedEventArgs<decimal> e = new RoutedPropertyChangedEventArgs<decimal>((decimal)args.OldValue, (decimal)args.NewValue, ValueChangedEvent);
            control.OnValueChanged(e);
        }

        #endregion DependencyProperties

        #region Events

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            "ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<decimal>), typeof(NumericUpDown)
        );

        public event RoutedPropertyChangedEventHandler<decimal> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        /// <summary>
        /// Virtual, so a derived control can act before the event is raised or skip raising it.
        /// </summary>
        protected virtual void OnValueChanged(RoutedPropertyChangedEventArgs<decimal> args)
        {
            RaiseEvent(args);
        }

        #endregion Events

        #region EventHandlers

        private void UpButtonClick(object sender, EventArgs e)
        {
            // Value + Step throws OverflowException when Value is near decimal.MaxValue, which is
            // also the default MaxValue.
            Value = Math.Min(MaxValue, Value + Step);
        }

        private void DownButtonClick(object sender, EventArgs e)
        {
            Value = Math.Max(MinValue, Value - Step);
        }

        private void TextBoxPreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            try
            {
                Type t = Type.GetType(ValueType);
                if (t == null)
                {
                    e.Handled = true;
                    return;
                }

                // Builds the text as it would read after the keystroke, replacing any selection:
                // "12" with the caret at the end plus a typed "a" gives "12a".
                int start = text.SelectionStart;
                string newText = text.Text.Remove(start, text.SelectionLength).Insert(start, e.Text);

                // Conversion uses the current culture. If it throws, the keystroke is marked
                // handled and never reaches the box, so a lone "-" in an empty box is also
                // refused.
                System.Convert.ChangeType(newText, t);
            }
            catch
            {
                e.Handled = true;
            }
        }

        #endregion EventHandlers
    }
}
