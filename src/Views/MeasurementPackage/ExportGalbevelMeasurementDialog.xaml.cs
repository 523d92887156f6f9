/*
 * Collects export choices for a measurement package in a modal window and hands them back through
 * ResultOptions. The checkboxes start from a freshly built options object. Photos picked by the
 * user build up in _userPhotos. Export_Click copies every checkbox, the picked photos and the
 * trimmed project text into a new options object, then closes with DialogResult true. Cancel
 * closes with false and leaves ResultOptions null, so callers should read it only after a true
 * result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using MineLix.Models.MeasurementPackage;
using MineLix.Services.Imaging;

namespace MineLix.Views.MeasurementPackage;

public partial class ExportGalbevelMeasurementDialog : Window
{
    public GalbevelMeasurementExportOptions? ResultOptions { get; private set; }

    /// <summary>
    /// Photos build up across repeated browse clicks and nothing removes entries, so picking the
    /// same file twice adds it twice.
    /// </summary>
    private readonly List<GalbevelAttachmentDto> _userPhotos = new();

    public ExportGalbevelMeasurementDialog()
    {
        InitializeComponent();
        // The boxes start from the defaults of the options model.
        var d = new GalbevelMeasurementExportOptions();
        ChkFull.IsChecked = d.IncludeFullSnapshots;
        ChkSub.IsChecked = d.IncludeSubSnapshots;
        ChkFullSub.IsChecked = d.IncludeFullSubSnapshots;
        ChkNoiseTf.IsChecked = d.IncludeLiveNoiseTf;
        ChkSweep.IsChecked = d.IncludeLiveSweep;
        ChkDevice.IsChecked = d.IncludeDevice;
        ChkMicCal.IsChecked = d.IncludeMicCal;
        ChkNotes.IsChecked = d.IncludeNotes;
        ChkScreen.IsChecked = d.CaptureMeasurementScreen;
        ChkCharts.IsChecked = d.CaptureChartsOnly;
        ChkSnapImages.IsChecked = d.CaptureSelectedSnapshots;
        ChkEmbedPng.IsChecked = d.EmbedPngInPackage;
        ChkSaveBeside.IsChecked = d.SavePngBesidePackage;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BrowsePhotos_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Thêm ảnh từ máy",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.gif|All|*.*",
            Multiselect = true,
        };
        // If the picker is cancelled, the photos already held, the checkbox and the count label
        // all stay as they were.
        if (dlg.ShowDialog(this) != true)
            return;
        foreach (var file in dlg.FileNames)
        {
            try
            {
                // Any read or factory error for one file is swallowed by the catch below, so that
                // file is skipped and the remaining files are still processed.
                var raw = System.IO.File.ReadAllBytes(file);
                // Only the file name follows the "user/" prefix, so same-named files from
                // different folders get the same name.
                var meta = "user/" + System.IO.Path.GetFileName(file);
                _userPhotos.Add(AttachmentImageMetadataFactory.Create(
                    meta,
                    GalbevelAttachmentKind.UserPhoto,
                    raw,
                    0,
                    0,
                    96,
                    96,
                    System.IO.Path.GetFileName(file),
                    "user_file",
                    null,
                    null,
                    AttachmentImageMetadataFactory.GuessContentType(file)));
            }
            catch
            {
                // bỏ file lỗi
            }
        }

        // The checkbox is ticked whenever at least one photo is held, and the count label is
        // blanked when there are none.
        ChkUserPhotos.IsChecked = _userPhotos.Count > 0;
        TxtPhotoCount.Text = _userPhotos.Count == 0 ? "" : $"{_userPhotos.Count} ảnh";
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Unticking user photos sends an empty list even though _userPhotos still holds them;
        // ToList gives the options a separate list, so later browsing does not change it.
        var opts = new GalbevelMeasurementExportOptions
        {
            IncludeFullSnapshots = ChkFull.IsChecked == true,
            IncludeSubSnapshots = ChkSub.IsChecked == true,
            IncludeFullSubSnapshots = ChkFullSub.IsChecked == true,
            IncludeLiveNoiseTf = ChkNoiseTf.IsChecked == true,
            IncludeLiveSweep = ChkSweep.IsChecked == true,
            IncludeDevice = ChkDevice.IsChecked == true,
            IncludeMicCal = ChkMicCal.IsChecked == true,
            IncludeNotes = ChkNotes.IsChecked == true,
            CaptureMeasurementScreen = ChkScreen.IsChecked == true,
            CaptureChartsOnly = ChkCharts.IsChecked == true,
            CaptureSelectedSnapshots = ChkSnapImages.IsChecked == true,
            IncludeUserPhotos = ChkUserPhotos.IsChecked == true,
            EmbedPngInPackage = ChkEmbedPng.IsChecked == true,
            SavePngBesidePackage = ChkSaveBeside.IsChecked == true,
            Attachments = ChkUserPhotos.IsChecked == true ? _userPhotos.ToList() : new List<GalbevelAttachmentDto>(),
            Project = new GalbevelProjectMetadataDto
            {
                CustomerName = NullIfEmpty(TxtCustomer.Text),
                ProjectName = NullIfEmpty(TxtProject.Text),
                OperatorName = NullIfEmpty(TxtOperator.Text),
                SpeakerModel = NullIfEmpty(TxtSpeaker.Text),
                Dsp = NullIfEmpty(TxtDsp.Text),
                Preset = NullIfEmpty(TxtPreset.Text),
                MicrophonePosition = NullIfEmpty(TxtMicPos.Text),
                Notes = NullIfEmpty(TxtNotes.Text),
            },
        };

        ResultOptions = opts;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Whitespace-only text becomes null and anything else is trimmed, for example "  Hall A "
    /// becomes "Hall A".
    /// </summary>
    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
