/*
 * Numeric entry box with up and down buttons, exposing Value, Step, Minimum, Maximum and
 * DecimalPlaces as dependency properties. Text is written from Value on Loaded and whenever Value
 * or DecimalPlaces changes; typed text is parsed back only on Enter or lost focus, clamped into
 * range and rewritten formatted. While WriteText runs, _suspendParse is set so CommitText and
 * OnValueChanged do nothing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MineLix.Views
{
    public partial class NumericStepper : UserControl
    {
        /// <summary>
        /// Two-way by default, so a binding to Value receives committed edits without setting Mode.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(NumericStepper),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly DependencyProperty StepProperty =
            DependencyProperty.Register(nameof(Step), typeof(double), typeof(NumericStepper), new PropertyMetadata(1.0));

        /// <summary>
        /// Bounds default to the full double range, so clamping has no effect unless they are set;
        /// Math.Clamp throws if Minimum is greater than Maximum.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericStepper), new PropertyMetadata(double.MinValue));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericStepper), new PropertyMetadata(double.MaxValue));

        /// <summary>
        /// Changing decimals only reformats the text; Value itself is not rounded.
        /// </summary>
        public static readonly DependencyProperty DecimalPlacesProperty =
            DependencyProperty.Register(nameof(DecimalPlaces), typeof(int), typeof(NumericStepper), new PropertyMetadata(0, OnFormatChanged));

        private bool _suspendParse;

        public NumericStepper()
        {
            InitializeComponent();
            Loaded += (_, _) => WriteText();
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Step
        {
            get => (double)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public int DecimalPlaces
        {
            get => (int)GetValue(DecimalPlacesProperty);
            set => SetValue(DecimalPlacesProperty, value);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericStepper stepper && !stepper._suspendParse)
            {
                stepper.WriteText();
            }
        }

        private static void OnFormatChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is NumericStepper stepper)
            {
                stepper.WriteText();
            }
        }

        private void WriteText()
        {
            _suspendParse = true;
            // Example: Value 3.14159 with DecimalPlaces 2 shows "3.14", or "3,14" in a culture
            // using a comma separator.
            ValueBox.Text = Value.ToString($"F{DecimalPlaces}", CultureInfo.CurrentCulture);
            _suspendParse = false;
        }

        private void CommitText()
        {
            if (_suspendParse)
            {
                return;
            }

            // Parsing uses the current culture, matching WriteText. Example: Minimum 0, Maximum
            // 10, typing 12.5 sets Value to 10; text that does not parse is replaced by the
            // current Value.
            if (double.TryParse(ValueBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed))
            {
                parsed = Math.Clamp(parsed, Minimum, Maximum);
                Value = parsed;
                // Needed because setting an unchanged Value raises no change callback, so text
                // such as "12.5" clamped to an existing 10 would otherwise stay.
                WriteText();
            }
            else
            {
                WriteText();
            }
        }

        private void ValueBox_OnLostFocus(object sender, RoutedEventArgs e) => CommitText();

        private void ValueBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitText();
            }
        }

        private void Increment_OnClick(object sender, RoutedEventArgs e)
        {
            // The buttons clamp but do not snap to Step; Value 9.5, Step 1, Maximum 10 gives 10.
            Value = Math.Clamp(Value + Step, Minimum, Maximum);
        }

        private void Decrement_OnClick(object sender, RoutedEventArgs e)
        {
            Value = Math.Clamp(Value - Step, Minimum, Maximum);
        }
    }
}
