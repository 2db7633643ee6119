/*
 * Builds, in code rather than markup, the controls for the third and fourth wizard steps and the
 * footer navigation bar of the main window. Each builder returns a new control tree and stores its
 * interactive controls in window fields, so other members of the partial class can later change
 * their texts, progress values and visibility. Step 3 links the preset buttons to SelectPreset,
 * the run button to RunOptimization_Click and Cancel to the shared _cts token source. Step 4 links
 * export, folder-opening and restart buttons. Because the fields are reassigned on every call,
 * building a panel again replaces the references to the controls built before.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PDFCompressor.Models;

namespace PDFCompressor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a new tree on every call. Each brush and style comes from
        /// Application.Current.Resources by key, and the explicit casts throw InvalidCastException
        /// if a key holds a value of another type.
        /// </summary>
        private StackPanel CreateStep3Panel()
        {
            var mainPanel = new StackPanel { Spacing = 20 };

            var settingsCard = new Border
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(24)
            };

            // Everything in step 3 goes into this vertical stack, which becomes the only child of
            // the settings card.
            var leftStack = new StackPanel { Spacing = 18 };

            leftStack.Children.Add(new TextBlock
            {
                Text = "Step 3: Optimize & Target Size Gauge",
                FontSize = 18,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold
            });

            leftStack.Children.Add(new TextBlock
            {
                Text = "Optimization Preset Profile:",
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });

            // Preset selection buttons
            var presetRow1 = new Grid();
            // Three equal star columns give each preset button a third of the row. Margins of 4 on
            // the right, 2 on both sides and 4 on the left make both gaps 4 + 2 = 6 pixels wide.
            presetRow1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetRow1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetRow1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _btnPresetSmallest = new Button { Content = "Smallest File", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 4, 0) };
            // Balanced is the only button that starts with AccentButtonStyle, so it is the one
            // shown as highlighted before any click.
            _btnPresetBalanced = new Button { Content = "Balanced", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 0, 2, 0), Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["AccentButtonStyle"] };
            _btnPresetBest = new Button { Content = "Best Readability", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(4, 0, 0, 0) };

            // Each handler passes both the preset value and its own button, so SelectPreset gets
            // the chosen preset together with the button that was clicked.
            _btnPresetSmallest.Click += (s, e) => SelectPreset(OptimizationPreset.SmallestFile, _btnPresetSmallest);
            _btnPresetBalanced.Click += (s, e) => SelectPreset(OptimizationPreset.Balanced, _btnPresetBalanced);
            _btnPresetBest.Click += (s, e) => SelectPreset(OptimizationPreset.BestReadability, _btnPresetBest);

            // Grid.SetColumn is an attached property. Without it, all three buttons would stack in
            // column 0 on top of one another.
            Grid.SetColumn(_btnPresetSmallest, 0);
            Grid.SetColumn(_btnPresetBalanced, 1);
            Grid.SetColumn(_btnPresetBest, 2);

            presetRow1.Children.Add(_btnPresetSmallest);
            presetRow1.Children.Add(_btnPresetBalanced);
            presetRow1.Children.Add(_btnPresetBest);
            leftStack.Children.Add(presetRow1);

            var presetRow2 = new Grid();
            // The second row has two star columns, so each of these buttons takes half the width.
            // Their top margin of 4 separates them from the first row.
            presetRow2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetRow2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _btnPresetScanned = new Button { Content = "Scanned Document (Premium)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 4, 4, 0) };
            _btnPresetCustom = new Button { Content = "Custom Settings (Premium)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(4, 4, 0, 0) };

            // These handlers match the first row. The "(Premium)" labels are plain text, and
            // nothing in this method gates the click.
            _btnPresetScanned.Click += (s, e) => SelectPreset(OptimizationPreset.ScannedDoc, _btnPresetScanned);
            _btnPresetCustom.Click += (s, e) => SelectPreset(OptimizationPreset.Custom, _btnPresetCustom);

            Grid.SetColumn(_btnPresetScanned, 0);
            Grid.SetColumn(_btnPresetCustom, 1);

            presetRow2.Children.Add(_btnPresetScanned);
            presetRow2.Children.Add(_btnPresetCustom);
            leftStack.Children.Add(presetRow2);

            // Target gauge meter panel
            var gaugeBorder = new Border
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"],
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 10, 0, 10)
            };

            var gaugeStack = new StackPanel { Spacing = 10 };

            // A horizontal stack centred in the gauge pairs the icon with the heading text.
            var gaugeHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
            gaugeHeader.Children.Add(new FontIcon { Glyph = "\uE9E9", FontSize = 22, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"] });
            gaugeHeader.Children.Add(new TextBlock { Text = "TARGET SIZE GAUGE METER", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Bold });
            gaugeStack.Children.Add(gaugeHeader);

            // These texts hold their starting values until other code in the window rewrites them.
            // They are fields so that this can happen after the panel is built.
            _inputSizeText = new TextBlock { Text = "Total Input Size: 0 MB", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center };
            _targetLimitText = new TextBlock { Text = "Target Portal Limit: 2.0 MB", FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            _estimatedSizeText = new TextBlock { Text = "Estimated Output Size: ~1.1 MB", FontSize = 14, Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.SeaGreen), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };

            // With Minimum 0 and Maximum 100, the bar's Value reads directly as a percentage.
            _gaugeProgressBar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 55, // Default estimate proportion (1.1MB of raw 2.0MB = 55%)
                Height = 12,
                CornerRadius = new CornerRadius(6)
            };

            // The status line starts green with a "fits" message, matching the initial estimate,
            // which is below the limit.
            _gaugeMeterStatusText = new TextBlock
            {
                Text = "✓ Estimated output fits safely under portal limit",
                FontSize = 12,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.ForestGreen),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            gaugeStack.Children.Add(_inputSizeText);
            gaugeStack.Children.Add(_targetLimitText);
            gaugeStack.Children.Add(_estimatedSizeText);
            gaugeStack.Children.Add(_gaugeProgressBar);
            gaugeStack.Children.Add(_gaugeMeterStatusText);

            gaugeBorder.Child = gaugeStack;
            leftStack.Children.Add(gaugeBorder);

            // Status texts and progress bar
            _optimizeProgressText = new TextBlock { Text = "Ready to optimize document", FontSize = 12, Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
            // The bar starts collapsed, so it takes no layout space until other code shows it for
            // a run.
            _optimizeProgressBar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Visibility = Visibility.Collapsed };
            leftStack.Children.Add(_optimizeProgressText);
            leftStack.Children.Add(_optimizeProgressBar);

            // Optimize/Cancel controls
            var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };

            // Cancel also starts collapsed. The null-conditional call means a click while _cts is
            // null does nothing, instead of throwing NullReferenceException.
            _btnCancelOptimization = new Button { Content = "Cancel", Visibility = Visibility.Collapsed };
            _btnCancelOptimization.Click += (s, e) => _cts?.Cancel();
            buttonRow.Children.Add(_btnCancelOptimization);

            _btnRunOptimization = new Button { Content = "Optimize & Compress Document", Height = 40, Padding = new Thickness(24, 0, 24, 0), Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["AccentButtonStyle"] };
            // A named handler is used rather than a lambda, so the footer's Next button can call
            // the same method on step 3.
            _btnRunOptimization.Click += RunOptimization_Click;
            buttonRow.Children.Add(_btnRunOptimization);

            leftStack.Children.Add(buttonRow);

            settingsCard.Child = leftStack;
            mainPanel.Children.Add(settingsCard);
            return mainPanel;
        }

        /// <summary>
        /// Builds the final results card. Its status line, checklist and output path are fields
        /// that code outside this method fills in once a run ends.
        /// </summary>
        private StackPanel CreateStep4Panel()
        {
            var mainPanel = new StackPanel { Spacing = 20 };

            // Unlike the step 3 card, this border is kept in a field, so other members can reach
            // it after the panel is built.
            _validationResultBorder = new Border
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(24)
            };

            var stack = new StackPanel { Spacing = 18 };

            stack.Children.Add(new TextBlock
            {
                Text = "Step 4: Final Document Validation",
                FontSize = 18,
                FontWeight = Microsoft.UI.Text.FontWeights.Bold
            });

            // The success text is only the initial content. The field lets other code replace the
            // message and its colour.
            _validationStatusText = new TextBlock
            {
                Text = "✓ Document prepared successfully and verified against portal requirements!",
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.ForestGreen)
            };
            stack.Children.Add(_validationStatusText);

            // Checklist container
            _checklistItemsStack = new StackPanel { Spacing = 10 };
            // The checklist stack starts with no children. Rows are meant to be added later
            // through the _checklistItemsStack field.
            stack.Children.Add(_checklistItemsStack);

            var actionBorder = new Border
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"],
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16)
            };

            var actionStack = new StackPanel { Spacing = 8 };
            // Wrapping lets a long output path break across lines instead of being clipped at the
            // card edge.
            _outputFilePathText = new TextBlock { Text = "Output File: Not exported yet", FontSize = 12, TextWrapping = TextWrapping.Wrap };
            actionStack.Children.Add(_outputFilePathText);

            var exportButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            _btnSaveAs = new Button { Content = "Save Prepared File As...", Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["AccentButtonStyle"] };
            // Saving goes through BtnExportClick, and opening the folder goes through
            // OpenOutputFolder, both defined elsewhere in the window.
            _btnSaveAs.Click += BtnExportClick;
            exportButtons.Children.Add(_btnSaveAs);

            _btnOpenOutputFolder = new Button { Content = "Open Output Folder" };
            _btnOpenOutputFolder.Click += (s, e) => OpenOutputFolder();
            exportButtons.Children.Add(_btnOpenOutputFolder);

            // This button is a local variable rather than a field, because only its click handler
            // is needed.
            var btnStartAnother = new Button { Content = "Start Another Document" };
            btnStartAnother.Click += (s, e) => SwitchToHomeView();
            exportButtons.Children.Add(btnStartAnother);

            actionStack.Children.Add(exportButtons);
            actionBorder.Child = actionStack;
            stack.Children.Add(actionBorder);

            _validationResultBorder.Child = stack;
            mainPanel.Children.Add(_validationResultBorder);
            return mainPanel;
        }

        /// <summary>
        /// Builds the bar shown under the wizard. Its Back and Next buttons are fields, so other
        /// code can enable, hide or relabel them as the step changes.
        /// </summary>
        private Border CreateWizardFooterBar()
        {
            var footer = new Border
            {
                Padding = new Thickness(24, 14, 24, 14),
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(0, 1, 0, 0),
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["LayerFillColorDefaultBrush"]
            };

            var grid = new Grid();
            // The star column takes all the leftover width and the auto column is only as wide as
            // its content, which pushes the navigation buttons to the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // No column is set here, so the button sits in column 0 at the left.
            var btnMain = new Button { Content = "🏠 Back to Main Page" };
            btnMain.Click += (s, e) => SwitchToHomeView();
            grid.Children.Add(btnMain);

            var navButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            _btnWizardBack = new Button { Content = "◄ Previous Step" };
            // The target step is computed when clicked, as one less than the current step. Any
            // bounds check on the result is left to NavigateWizardStep.
            _btnWizardBack.Click += (s, e) => NavigateWizardStep(_currentWizardStep - 1);

            _btnWizardNext = new Button { Content = "Next Step ►", Style = (Microsoft.UI.Xaml.Style)Application.Current.Resources["AccentButtonStyle"] };
            // Steps 1 and 2 move on; on step 3 ("Run & Validate") it runs the optimization, which opens
            // step 4 when it ends; on step 4 ("Done") it returns to the main page.
            _btnWizardNext.Click += (s, e) =>
            {
                // _currentWizardStep is read when the button is clicked, not when the footer is
                // built, so this one handler follows every later step change.
                if (_currentWizardStep == 3) RunOptimization_Click(s, e);
                else if (_currentWizardStep == 4) SwitchToHomeView();
                else NavigateWizardStep(_currentWizardStep + 1);
            };

            navButtons.Children.Add(_btnWizardBack);
            navButtons.Children.Add(_btnWizardNext);

            // Without this call, the navigation stack would default to column 0 and overlap the
            // main-page button.
            Grid.SetColumn(navButtons, 1);
            grid.Children.Add(navButtons);
            footer.Child = grid;

            // The footer is returned without being attached anywhere. The caller places it in the
            // window layout.
            return footer;
        }
    }
}
