/*
 * Runs the checkout and export actions of the main window. The card-pay handler passes the key and
 * secret typed in the modal to `_intaSendService`, then asks it for a web checkout URL and opens
 * that URL in the browser. It keeps an identifier in `_pendingCheckoutTrackingId` and shows the
 * verify button for the later check. The export handler copies the file at `_lastExportPath` to a
 * place picked in a save dialog. `ShowDialogAsync` shows a plain OK dialog.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PDFCompressor
{
    public partial class MainWindow : Window
    {
        private async void BtnModalPayCardClick(object sender, RoutedEventArgs e)
        {
            string key = _modalIntaSendKeyBox.Text.Trim();
            string secret = _modalIntaSendSecretKeyBox.Text.Trim();
            // The keys are set before the checkout request so that the request uses whatever is
            // typed now, with surrounding whitespace trimmed.
            _intaSendService.SetKeys(key, secret);

            // The button stays disabled while the request runs, which blocks repeat clicks, and it
            // is enabled again at the end on both success and error.
            _btnModalPayCard.IsEnabled = false;
            _modalPaymentStatusText.Visibility = Visibility.Visible;
            _modalPaymentStatusText.Text = "Opening IntaSend secure payment checkout in your browser...";

            var (success, url, trackingId, errorMessage) = await _intaSendService.CreateWebCheckoutUrlAsync(500, "KES", null);

            if (success && !string.IsNullOrEmpty(url))
            {
                // When the service returns no tracking id, the checkout URL itself is kept as the
                // identifier.
                _pendingCheckoutTrackingId = trackingId ?? url;
                await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
                _modalPaymentStatusText.Text = "💳 IntaSend payment page opened in browser. Complete checkout, then click 'Verify Completed Online Payment' below.";
                _btnModalVerifyCard.Visibility = Visibility.Visible;
            }
            else
            {
                _modalPaymentStatusText.Text = "❌ Payment Error: " + (errorMessage ?? "Could not connect to IntaSend gateway.");
            }

            _btnModalPayCard.IsEnabled = true;
        }

        private async void BtnExportClick(object sender, RoutedEventArgs e)
        {
            // Returns silently unless an earlier output file still exists on disk.
            if (string.IsNullOrEmpty(_lastExportPath) || !File.Exists(_lastExportPath)) return;

            var savePicker = new FileSavePicker();
            InitializePickerWindow(savePicker);
            savePicker.SuggestedStartLocation = PickerLocationId.DocumentsLibrary;
            savePicker.FileTypeChoices.Add("PDF Document", new System.Collections.Generic.List<string> { ".pdf" });
            savePicker.SuggestedFileName = Path.GetFileName(_lastExportPath);

            StorageFile file = await savePicker.PickSaveFileAsync();
            if (file != null)
            {
                // Overwrite is true so that a file the user agreed to replace in the picker is
                // overwritten.
                File.Copy(_lastExportPath, file.Path, true);
                _outputFilePathText.Text = $"Export Location: {file.Path}";
            }
        }

        private async Task ShowDialogAsync(string title, string message)
        {
            var root = Content?.XamlRoot ?? _rootGrid?.XamlRoot;
            // Without a XamlRoot the method returns without showing anything, and any exception
            // from showing the dialog is ignored.
            if (root == null) return;
            try
            {
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = message,
                    CloseButtonText = "OK",
                    XamlRoot = root
                };
                await dialog.ShowAsync();
            }
            catch
            {
            }
        }
    }
}
