/*
 * Shows image attachments in a window as thumbnails and previews the selected one with its
 * caption, kind label, pixel size, local creation time and file name. The user can save its bytes
 * or open it in a larger modal window. Attachments with null or empty data are dropped before any
 * decoding. Each remaining one is decoded once inside GalleryItem into a frozen full image and a
 * frozen thumbnail. The selection, save and enlarge handlers all read the same selected
 * GalleryItem.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MineLix.Views.MeasurementPackage
{
    public partial class MeasurementAttachmentGallery : Window
    {
        private readonly List<GalleryItem> _items = new();

        public MeasurementAttachmentGallery(IReadOnlyList<Models.MeasurementPackage.GalbevelAttachmentDto> attachments)
        {
            InitializeComponent();
            // Filtering here means the bitmap decoder never receives an empty buffer.
            foreach (Models.MeasurementPackage.GalbevelAttachmentDto a in attachments.Where(a => a.Data != null && a.Data.Length > 0))
                _items.Add(new GalleryItem(a));
            ThumbList.ItemsSource = _items;
            // With no usable attachments, the empty hint is shown and nothing is selected.
            // Otherwise the first thumbnail starts selected.
            if (_items.Count == 0)
                EmptyHint.Visibility = Visibility.Visible;
            else
                ThumbList.SelectedIndex = 0;
        }

        private void ThumbList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early when nothing is selected, for example when the list is empty or the
            // selection is cleared.
            if (ThumbList.SelectedItem is not GalleryItem item) return;
            PreviewImage.Source = item.FullImage;
            // CreatedUtc is converted to local time only for display, and the stored value is
            // unchanged.
            MetaText.Text =
                $"{item.Caption}\n{item.KindLabel} · {item.Attachment.Width}×{item.Attachment.Height} · {item.Attachment.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}\n{item.Attachment.FileName}";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (ThumbList.SelectedItem is not GalleryItem item) return;
            // Only the file-name part of the stored name is offered, so any folder path in the
            // attachment name is dropped. AddExtension appends the chosen filter's extension when
            // the user types none.
            var sfd = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|All|*.*",
                FileName = Path.GetFileName(item.Attachment.FileName),
                AddExtension = true,
            };
            if (sfd.ShowDialog(this) != true) return;
            // Writes the original bytes unchanged, so picking the JPEG filter does not convert a
            // PNG. A file that already exists is overwritten.
            File.WriteAllBytes(sfd.FileName, item.Attachment.Data);
        }

        private void OpenLarge_Click(object sender, RoutedEventArgs e)
        {
            if (ThumbList.SelectedItem is not GalleryItem item) return;
            var w = new Window
            {
                Title = item.Caption,
                Owner = this,
                Width = 1100,
                Height = 800,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Background,
            };
            // Reuses the already decoded, frozen FullImage instead of decoding the bytes again.
            w.Content = new Image { Source = item.FullImage, Stretch = Stretch.Uniform, Margin = new Thickness(8) };
            w.ShowDialog();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private sealed class GalleryItem
        {
            public GalleryItem(Models.MeasurementPackage.GalbevelAttachmentDto attachment)
            {
                Attachment = attachment;
                Caption = string.IsNullOrWhiteSpace(attachment.Caption)
                    ? Path.GetFileName(attachment.FileName)
                    : attachment.Caption;
                // Maps four known attachment kinds to fixed labels, and any other kind gets a
                // general fallback label.
                KindLabel = attachment.Kind switch
                {
                    Models.MeasurementPackage.GalbevelAttachmentKind.MeasurementScreen => "Màn hình đo",
                    Models.MeasurementPackage.GalbevelAttachmentKind.ChartsOnly => "Biểu đồ",
                    Models.MeasurementPackage.GalbevelAttachmentKind.SnapshotChart => "Snapshot",
                    Models.MeasurementPackage.GalbevelAttachmentKind.UserPhoto => "Ảnh người dùng",
                    _ => "Đính kèm",
                };

                using (var ms = new MemoryStream(attachment.Data))
                {
                    var img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad makes EndInit decode the whole stream at once, so the bitmap stays
                    // usable after the using block disposes the MemoryStream. Freezing makes it
                    // read-only and shareable across threads.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = ms;
                    img.EndInit();
                    img.Freeze();
                    FullImage = img;

                    // Each axis is scaled on its own and capped at 1, so small images are never
                    // enlarged. Math.Max(1, ...) avoids division by zero. For example, 1920×1080
                    // gives 0.083 on both axes and a 160×90 thumbnail, while 1000×1000 gives 0.16
                    // and 0.09, also 160×90.
                    var thumb = new TransformedBitmap(img,
                        new ScaleTransform(
                            Math.Min(1d, 160d / Math.Max(1, img.PixelWidth)),
                            Math.Min(1d, 90d / Math.Max(1, img.PixelHeight))));
                    thumb.Freeze();
                    Thumbnail = thumb;
                }
            }

            public Models.MeasurementPackage.GalbevelAttachmentDto Attachment { get; }
            public string Caption { get; }
            public string KindLabel { get; }
            public BitmapSource FullImage { get; }
            public BitmapSource Thumbnail { get; }
        }
    }
}
