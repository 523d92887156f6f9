/*
 * Modal dialog that asks how to export a transfer-function measurement and reports the answer
 * through Choice. It fills its info texts from an optional snapshot, and each button sets Choice
 * and DialogResult before closing.
 */
using System.Windows;
using MineLix.Models;

namespace MineLix.Views
{
    public partial class MeasurementExportTypeDialog : Window
    {
        public enum ExportChoice
        {
            Cancel,
            GalbevelInternal,
            Smaart
        }

        /// <summary>
        /// Stays Cancel when the window is closed without a button, since no handler runs then.
        /// </summary>
        public ExportChoice Choice { get; private set; } = ExportChoice.Cancel;

        public MeasurementExportTypeDialog()
            : this(null)
        {
        }

        public MeasurementExportTypeDialog(TransferFunctionExportSnapshot? source)
        {
            InitializeComponent();
            ApplySource(source);
        }

        /// <summary>
        /// With no snapshot only the source line is set and the Smaart description keeps the text
        /// it already had. Otherwise the source kind picks between two labels, and HasTrueCoherence
        /// picks which Smaart description is shown.
        /// </summary>
        public void ApplySource(TransferFunctionExportSnapshot? source)
        {
            if (source is null)
            {
                SourceInfoText.Text = "Nguồn đo: Transfer Function";
                return;
            }

            SourceInfoText.Text =
                "Nguồn dữ liệu:\n" + source.DataSourceDescription +
                "\n\nNguồn đo: " + (source.SourceKind == TransferFunctionSourceKind.NoiseTf ? "Pink Noise TF" : "Sweep TF");

            SmaartDescriptionText.Text = source.HasTrueCoherence
                ? "Xuất đáp tuyến magnitude, phase và coherence (γ²) để nhập vào Smaart và so sánh trace."
                : "Xuất đáp tuyến magnitude và phase để nhập vào Smaart và so sánh trace (không có cột coherence giả).";
        }

        private void ExportInternal_OnClick(object sender, RoutedEventArgs e)
        {
            Choice = ExportChoice.GalbevelInternal;
            DialogResult = true;
            Close();
        }

        private void ExportSmaart_OnClick(object sender, RoutedEventArgs e)
        {
            Choice = ExportChoice.Smaart;
            DialogResult = true;
            Close();
        }

        private void Cancel_OnClick(object sender, RoutedEventArgs e)
        {
            Choice = ExportChoice.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
