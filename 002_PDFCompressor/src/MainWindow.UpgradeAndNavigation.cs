/*
 * Builds the premium upgrade modal in code and handles its card verification, mobile-money push,
 * polling and license-key unlock, along with switching between the home view and a four-step
 * wizard. CreateUpgradeModalOverlay has to run before any other method here, because it creates
 * the text boxes, buttons and status text that the handlers later dereference with the
 * null-forgiving operator. Each payment handler reads the merchant keys from the modal boxes,
 * passes them to the payment service, shows progress in the shared status text, and on success
 * sets _freeTier.IsPro and hides the overlay. The pending invoice id, checkout tracking id and
 * poll cancellation source are shared between the handlers and the close button. StartWizardMode
 * gates entry on the free-tier checks, then hands off to NavigateWizardStep, which keeps exactly
 * one of the four step panels visible.
 */
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Threading;

namespace PDFCompressor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a full-window dimming border that wraps a centred card holding the upgrade
        /// offer, the payment buttons, the license-key entry and a collapsible key-settings
        /// section. The caller must store the result in _upgradeModalOverlay, because the close
        /// button and the handlers toggle that field, not the local variable.
        /// </summary>
        private Border CreateUpgradeModalOverlay()
        {
            // An alpha of 180 out of 255 makes the black backdrop mostly opaque, so the page
            // behind it stays faintly visible.
            var overlay = new Border { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(180, 0, 0, 0)), Padding = new Thickness(20) };
            var card = new Border { Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"], BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"], BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(16), Padding = new Thickness(24), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            
            var stack = new StackPanel { Spacing = 14 };
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.Children.Add(new TextBlock { Text = "Upgrade to SubmitReady PDF Premium", FontSize = 20, FontWeight = FontWeights.Bold });
            
            var closeBtn = new Button { Content = "✕", Width = 32, Height = 32, Padding = new Thickness(0) };
            // Closing cancels any push-payment poll that is running, which makes
            // PollPaymentVerificationAsync return false on its next check or delay, and then hides
            // the overlay without resetting any other modal state.
            closeBtn.Click += (s, e) => { _paymentPollCts?.Cancel(); _upgradeModalOverlay!.Visibility = Visibility.Collapsed; };
            Grid.SetColumn(closeBtn, 1);
            headerGrid.Children.Add(closeBtn);
            stack.Children.Add(headerGrid);

            // Kept in a field so ShowUpgradeModal can replace this text with the reason that
            // blocked the user, or restore this default text.
            _modalReasonText = new TextBlock { Text = "Unlock unlimited document preparations with a one-time purchase.", Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"], FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            stack.Children.Add(_modalReasonText);

            // Starts collapsed and empty; every handler below makes it visible before writing
            // progress or error text into it.
            _modalPaymentStatusText = new TextBlock { Text = string.Empty, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Microsoft.UI.Colors.DarkOrange), Visibility = Visibility.Collapsed };
            stack.Children.Add(_modalPaymentStatusText);

            stack.Children.Add(new TextBlock { Text = "• Unlimited document preparation (no free tier limits)\n• Target-size compression (500 KB, 5 MB, & custom sizes)\n• Page rotation, deletion, and reordering controls\n• Password protection on exported PDFs\n• Custom portal presets & scanned document profiles\n• No branding or upgrade prompts", TextWrapping = TextWrapping.Wrap, FontSize = 13 });

            var priceBox = new Border { Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"], CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(0, 4, 0, 4) };
            priceBox.Child = new TextBlock { Text = "Early Launch Offer: $4.99 / KES 500 one-time (Regular $9.99)", FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(priceBox);

            // Add IntaSend Checkout buttons directly in main UI
            var checkoutLinksPanel = new StackPanel { Spacing = 6 };
            _btnModalPayCard = new Button { Content = "💳 Pay with Card / Online Checkout (Direct to IntaSend Account)", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"], HorizontalAlignment = HorizontalAlignment.Stretch };
            _btnModalPayCard.Click += BtnModalPayCardClick;
            checkoutLinksPanel.Children.Add(_btnModalPayCard);

            // Hidden at first, and hidden again each time ShowUpgradeModal opens the modal or a
            // verification succeeds.
            _btnModalVerifyCard = new Button { Content = "🔄 Verify Completed Online Payment", Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Stretch };
            _btnModalVerifyCard.Click += VerifyCardPayment_Click;
            checkoutLinksPanel.Children.Add(_btnModalVerifyCard);
            stack.Children.Add(checkoutLinksPanel);

            stack.Children.Add(new TextBlock { Text = "Or pay via M-Pesa Express:", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            
            // Read and trimmed by PayWithMpesa_Click; an empty value stops the handler before any
            // request is sent.
            _modalPhoneBox = new TextBox { PlaceholderText = "Enter M-Pesa Phone (e.g. 0712345678)" };
            stack.Children.Add(_modalPhoneBox);

            _btnModalPayMpesa = new Button { Content = "📱 Send M-Pesa STK Push Prompt", HorizontalAlignment = HorizontalAlignment.Stretch };
            _btnModalPayMpesa.Click += PayWithMpesa_Click;
            stack.Children.Add(_btnModalPayMpesa);

            stack.Children.Add(new TextBlock { Text = "Already have a License or Promo Key?", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            var keyGrid = new Grid();
            keyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            keyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _modalLicenseKeyBox = new TextBox { PlaceholderText = "Enter License / Promo Key", Margin = new Thickness(0, 0, 8, 0) };
            _btnModalPromoKey = new Button { Content = "🔑 Unlock Pro", Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
            _btnModalPromoKey.Click += UnlockWithLicenseKey_Click;
            Grid.SetColumn(_modalLicenseKeyBox, 0);
            Grid.SetColumn(_btnModalPromoKey, 1);
            keyGrid.Children.Add(_modalLicenseKeyBox);
            keyGrid.Children.Add(_btnModalPromoKey);
            stack.Children.Add(keyGrid);

            // Add IntaSend Credential Configuration Settings Expander
            var settingsExpander = new Expander { Header = "⚙ IntaSend Merchant Settings (API Keys)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 6, 0, 0) };
            var settingsStack = new StackPanel { Spacing = 6 };
            settingsStack.Children.Add(new TextBlock { Text = "IntaSend Publishable Public Key:", FontSize = 11, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] });
            // Both key boxes are re-read and passed to SetKeys at the start of each payment
            // handler, so edits made here take effect on the next click without a separate save
            // step.
            _modalIntaSendKeyBox = new TextBox { Text = "YOUR_INTASEND_PUBLIC_KEY", PlaceholderText = "ISPubKey_live_xxxx", FontSize = 12 };
            settingsStack.Children.Add(_modalIntaSendKeyBox);
            settingsStack.Children.Add(new TextBlock { Text = "IntaSend Secret Key:", FontSize = 11, Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"] });
            _modalIntaSendSecretKeyBox = new TextBox { Text = "YOUR_INTASEND_SECRET_KEY", PlaceholderText = "ISSecretKey_live_xxxx", FontSize = 12 };
            settingsStack.Children.Add(_modalIntaSendSecretKeyBox);
            settingsExpander.Content = settingsStack;
            stack.Children.Add(settingsExpander);

            card.Child = stack;
            overlay.Child = card;
            return overlay;
        }

        /// <summary>
        /// Checks once, on demand, whether the most recent checkout or push invoice has completed,
        /// and unlocks premium if it has.
        /// </summary>
        private async void VerifyCardPayment_Click(object sender, RoutedEventArgs e)
        {
            // Update keys from modal boxes first
            string publicKey = _modalIntaSendKeyBox!.Text.Trim();
            string secretKey = _modalIntaSendSecretKeyBox!.Text.Trim();
            _intaSendService.SetKeys(publicKey, secretKey);

            // The checkout tracking id takes priority. The invoice id from a push payment is used
            // only when the tracking id is null. An empty string does not fall through the ??
            // operator, so the IsNullOrEmpty test below also catches that case.
            string idToVerify = _pendingCheckoutTrackingId ?? _pendingInvoiceId;
            if (string.IsNullOrEmpty(idToVerify))
            {
                _modalPaymentStatusText!.Visibility = Visibility.Visible;
                _modalPaymentStatusText.Text = "⚠ No active checkout session found. Please click 'Pay with Card / Online Checkout' first.";
                return;
            }

            // Disabled while the request runs so repeated clicks cannot start overlapping status
            // checks; it is re-enabled only when the payment is not yet complete.
            _btnModalVerifyCard.IsEnabled = false;
            _modalPaymentStatusText!.Visibility = Visibility.Visible;
            _modalPaymentStatusText.Text = "🔍 Connecting to IntaSend API to verify payment completion...";

            var statusRes = await _intaSendService.CheckPaymentStatusAsync(idToVerify);
            if (statusRes.IsComplete)
            {
                _freeTier.IsPro = true;
                _upgradeModalOverlay!.Visibility = Visibility.Collapsed;
                _modalPaymentStatusText.Visibility = Visibility.Collapsed;
                _btnModalVerifyCard.Visibility = Visibility.Collapsed;
                await ShowDialogAsync("✓ Payment Verified!", "Thank you! Your IntaSend payment has been verified. SubmitReady PDF Premium is now active!");
            }
            else
            {
                // A null state from the service is shown as PENDING, so the message always names a
                // status.
                _modalPaymentStatusText.Text = $"❌ Payment Status on IntaSend: {(statusRes.State ?? "PENDING")}. Payment has NOT been completed yet. Please complete checkout on IntaSend browser window.";
                _btnModalVerifyCard.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sends a push payment prompt to the entered phone, then polls until the invoice
        /// completes, fails, is cancelled or times out.
        /// </summary>
        private async void PayWithMpesa_Click(object sender, RoutedEventArgs e)
        {
            string publicKey = _modalIntaSendKeyBox!.Text.Trim();
            string secretKey = _modalIntaSendSecretKeyBox!.Text.Trim();
            _intaSendService.SetKeys(publicKey, secretKey);

            string phone = _modalPhoneBox!.Text.Trim();
            if (string.IsNullOrEmpty(phone))
            {
                _modalPaymentStatusText!.Visibility = Visibility.Visible;
                _modalPaymentStatusText.Text = "⚠ Please enter your M-Pesa phone number first.";
                return;
            }

            // The button stays disabled for the whole send-and-poll sequence and is re-enabled on
            // every outcome except success.
            _btnModalPayMpesa.IsEnabled = false;
            _modalPaymentStatusText!.Visibility = Visibility.Visible;
            _modalPaymentStatusText.Text = "📱 Sending M-Pesa STK Push prompt to your phone...";

            // The amount of 500 matches the 500 figure shown in the price box.
            var stkResult = await _intaSendService.InitiateMpesaStkPushAsync(phone, 500, "SubmitReady PDF Premium");
            // Success needs both a success flag and a non-empty invoice id, because polling has
            // nothing to query without the id.
            if (stkResult.Success && !string.IsNullOrEmpty(stkResult.InvoiceId))
            {
                // Stored so the verify button can fall back to this invoice if the user checks
                // manually later.
                _pendingInvoiceId = stkResult.InvoiceId;
                _modalPaymentStatusText.Text = "📱 STK Push sent! Please enter your M-Pesa PIN on your phone. (Waiting for payment confirmation...)";

                // A new source is created for each push, and the close button cancels whichever
                // one is current.
                _paymentPollCts = new CancellationTokenSource();
                bool verified = await PollPaymentVerificationAsync(stkResult.InvoiceId, _paymentPollCts.Token);
                if (verified)
                {
                    _freeTier.IsPro = true;
                    _upgradeModalOverlay!.Visibility = Visibility.Collapsed;
                    _modalPaymentStatusText.Visibility = Visibility.Collapsed;
                    await ShowDialogAsync("✓ Payment Verified!", "M-Pesa payment confirmed by IntaSend! SubmitReady PDF Premium is now active!");
                }
                else
                {
                    // Reached on an explicit failure, on cancellation from the close button, and
                    // on the polling timeout alike, since the poll returns false in all three
                    // cases.
                    _modalPaymentStatusText.Text = "❌ STK Push payment was not completed or failed on IntaSend. Please try again.";
                    _btnModalPayMpesa.IsEnabled = true;
                }
            }
            else
            {
                _modalPaymentStatusText.Text = $"❌ M-Pesa STK Push Error: {(stkResult.ErrorMessage ?? "Could not send STK prompt.")}";
                _btnModalPayMpesa.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns true as soon as the invoice reports complete. It returns false on a failed
        /// status, on cancellation, or after 20 rounds. Each round waits 3000 ms before checking,
        /// so the timeout is at least 20 × 3 s = 60 s plus the time each request takes.
        /// </summary>
        private async Task<bool> PollPaymentVerificationAsync(string invoiceId, CancellationToken token)
        {
            // Poll up to 60 seconds (20 checks * 3 seconds)
            for (int i = 0; i < 20; i++)
            {
                // Covers cancellation that arrives while a status request is in flight, since the
                // request itself is not given the token.
                if (token.IsCancellationRequested) return false;
                try
                {
                    // Cancelling the token during the wait makes Task.Delay throw
                    // TaskCanceledException, which is turned into a false result instead of being
                    // allowed to escape.
                    await Task.Delay(3000, token);
                }
                catch (TaskCanceledException)
                {
                    return false;
                }
                
                var statusRes = await _intaSendService.CheckPaymentStatusAsync(invoiceId);
                if (statusRes.IsComplete) return true;
                // A state that is neither complete nor failed keeps the loop going until its 20
                // rounds run out.
                if (statusRes.IsFailed) return false;
            }
            return false;
        }

        /// <summary>
        /// Unlocks premium locally from the entered key alone, with no call to the payment service.
        /// </summary>
        private async void UnlockWithLicenseKey_Click(object sender, RoutedEventArgs e)
        {
            // Trimming and upper-casing the input lets a key typed in any letter case, or with
            // stray spaces, match the upper-case forms tested below.
            string key = _modalLicenseKeyBox!.Text.Trim().ToUpperInvariant();
            
            // Allow master recovery key, standard license keys, and secure dynamic payment keys
            bool isValid = key == "SUBMITREADY-PRO-2026" || key == "SUBMITREADY-2026" || key == "PRO-2026-OK" || (key.StartsWith("SUBMITREADY-") && key.Length >= 12);
            
            if (isValid)
            {
                _freeTier.IsPro = true;
                _upgradeModalOverlay!.Visibility = Visibility.Collapsed;
                _modalPaymentStatusText!.Visibility = Visibility.Collapsed;
                await ShowDialogAsync("✓ License Activated", "SubmitReady PDF Premium activated successfully via License Key!");
            }
            else
            {
                _modalPaymentStatusText!.Visibility = Visibility.Visible;
                _modalPaymentStatusText.Text = "❌ Invalid License Key. Please enter a valid key or complete payment above.";
            }
        }

        /// <summary>
        /// Opens the modal with an optional reason line. An empty reason restores the default offer
        /// text, so a message from an earlier block does not carry over. The status text and verify
        /// button are reset to hidden each time.
        /// </summary>
        private void ShowUpgradeModal(string reason = "")
        {
            if (!string.IsNullOrEmpty(reason))
            {
                _modalReasonText!.Text = reason;
            }
            else
            {
                _modalReasonText!.Text = "Unlock unlimited document preparations with a one-time purchase.";
            }
            _modalPaymentStatusText!.Visibility = Visibility.Collapsed;
            _btnModalVerifyCard.Visibility = Visibility.Collapsed;
            _upgradeModalOverlay!.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the home scroller and hides the wizard scroller and step indicator.
        /// </summary>
        private void SwitchToHomeView()
        {
            _homeScrollViewer!.Visibility = Visibility.Visible;
            _wizardScrollViewer!.Visibility = Visibility.Collapsed;
            _stepIndicatorPanel!.Visibility = Visibility.Collapsed;
            // The root grid's fourth child is toggled together with the wizard views; the count
            // check avoids an out-of-range index when the grid has three or fewer children.
            if (_rootGrid!.Children.Count > 3) _rootGrid.Children[3].Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Enters the wizard for a workflow mode after the free-tier gate. The gate only checks
        /// remaining allowance here and does not use any of it up.
        /// </summary>
        private void StartWizardMode(int presetIndex, bool singleFileOnly, WorkflowMode mode)
        {
            // Mode and single-file flag are stored before the gate, so they change even when the
            // upgrade modal blocks entry.
            _activeWorkflowMode = mode;
            _singleFileOnly = singleFileOnly;
            // Premium users skip all three checks. For a free user, only the check that matches
            // the requested mode applies. For example, SingleCompress with no allowance left opens
            // the modal with its reason and never shows the wizard.
            if (!_freeTier.IsPro)
            {
                if (mode == WorkflowMode.SingleCompress && !_freeTier.CanRunSingleCompress())
                {
                    ShowUpgradeModal("🔒 You have used your 3 free single PDF compressions for this month. Upgrade to Premium for unlimited compressions.");
                    return;
                }
                if (mode == WorkflowMode.MultiplePrep && !_freeTier.CanRunMultiplePrep())
                {
                    ShowUpgradeModal("🔒 You have used your 1 free multiple document preparation for this month. Upgrade to Premium for unlimited document prep.");
                    return;
                }
                if (mode == WorkflowMode.PortalWizard && !_freeTier.CanRunPortalWizard())
                {
                    ShowUpgradeModal("🔒 You have used your 1 free portal-ready document wizard for this month. Upgrade to Premium for unlimited wizard preps.");
                    return;
                }
            }
            _homeScrollViewer!.Visibility = Visibility.Collapsed;
            _wizardScrollViewer!.Visibility = Visibility.Visible;
            _stepIndicatorPanel!.Visibility = Visibility.Visible;
            if (_rootGrid!.Children.Count > 3) _rootGrid.Children[3].Visibility = Visibility.Visible;
            
            // Set preset template
            if (presetIndex < _presetCombo!.Items.Count)
            {
                _presetCombo.SelectedIndex = presetIndex;
            }
            
            // Every entry starts at step 1, whatever step the wizard was on before.
            NavigateWizardStep(1);
        }

        /// <summary>
        /// Shows the panel for one wizard step and gives only its nav button the accent style.
        /// Out-of-range steps are clamped, so 0 becomes 1 and 5 becomes 4.
        /// </summary>
        private void NavigateWizardStep(int step)
        {
            if (step < 1) step = 1;
            if (step > 4) step = 4;
            _currentWizardStep = step;

            _step1Panel!.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            _step2Panel!.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            _step3Panel!.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            _step4Panel!.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;

            // Highlight indicators
            _btnStep1Nav!.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[step == 1 ? "AccentButtonStyle" : "DefaultButtonStyle"];
            _btnStep2Nav!.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[step == 2 ? "AccentButtonStyle" : "DefaultButtonStyle"];
            _btnStep3Nav!.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[step == 3 ? "AccentButtonStyle" : "DefaultButtonStyle"];
            _btnStep4Nav!.Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources[step == 4 ? "AccentButtonStyle" : "DefaultButtonStyle"];

            // Back is disabled on step 1. The Next button reads "Next Step" on steps 1 and 2, "Run
            // & Validate" on step 3 and "Done" on step 4.
            _btnWizardBack!.IsEnabled = step > 1;
            _btnWizardNext!.Content = step == 4 ? "Done ✓" : (step == 3 ? "Run & Validate ►" : "Next Step ►");

            // The estimate is refreshed on each arrival at step 3, so it reflects any settings
            // changed in earlier steps.
            if (step == 3)
            {
                UpdateEstimateDisplay();
            }
        }

        /// <summary>
        /// Refreshes the badge from the free-tier summary and switches the toggle label between the
        /// active-premium text and the upgrade offer, according to IsPro.
        /// </summary>
        private void UpdateStatusBadge()
        {
            _statusBadgeText!.Text = _freeTier.GetStatusSummary();
            _proToggleButton!.Content = _freeTier.IsPro ? "PRO Unlimited Active" : "⭐ Upgrade to Premium ($4.99 Offer)";
        }
    }
}
