/*
 * Drives the document wizard behind the home screen. It builds the window's layout, collects PDFs
 * and images as sources, and lets the user rotate, delete and reorder the pages taken from them.
 * It then runs compression toward a target size on a background thread. Source files live in an
 * observable collection; any change re-extracts the page list through the compression service and
 * redraws both lists. Step 1 choices feed TargetCompressionOptions and the final validation
 * report. A free-tier tracker gates premium sizes, profiles, multi-file input and monthly runs,
 * and opens the upgrade overlay when a check fails; a run is counted only after it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using PDFCompressor.Models;
using PDFCompressor.Services;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace PDFCompressor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One portal choice: a display name, a short description, and the indexes into the target
        /// size and page limit combos that are applied when it is picked.
        /// </summary>
        private sealed record PortalPreset(string Name, string Description, int TargetSizeIndex, int MaxPagesIndex);

        // Each entry's indexes point into _targetSizeCombo and _maxPagesCombo. Index 0 matches the
        // controls' defaults, and StartWizardMode picks index 1 for the portal wizard.
        private readonly List<PortalPreset> _portalPresets = new()
        {
            new PortalPreset("General Submission", "2 MB, no page limit", 2, 0),
            new PortalPreset("University Application Portal", "2 MB, up to 20 pages", 2, 4),
            new PortalPreset("Visa Application Portal", "1 MB, up to 10 pages", 1, 3),
            new PortalPreset("Job Application Portal", "1 MB, up to 5 pages", 1, 2),
            new PortalPreset("Tax Filing Portal", "2 MB, up to 10 pages", 2, 3)
        };

        // Sizes for the first four _targetSizeCombo entries; the fifth is the custom box.
        private static readonly long[] TargetSizeOptions = { 500 * 1024, 1024 * 1024, 2 * 1024 * 1024, 5 * 1024 * 1024 };
        /// <summary>
        /// Page limits matching _maxPagesCombo's entries. 0 means no limit, which
        /// ShowValidationChecklist reports as passing whatever the page count.
        /// </summary>
        private static readonly int[] MaxPagesOptions = { 0, 3, 5, 10, 20 };
        /// <summary>
        /// Lowercase extensions used for the picker filter and for the check in AddSourceFiles.
        /// That check lowercases each path's extension first, so ".PDF" is accepted too.
        /// </summary>
        private static readonly string[] SupportedExtensions = { ".pdf", ".jpg", ".jpeg", ".png", ".webp", ".bmp" };
        private const string SingleDocumentUpgradeMessage = "🔒 Compress One PDF takes a single document. Batch processing of several files requires Premium, or use Prepare Multiple Documents.";

        private readonly PdfCompressionService _compressionService = new();
        /// <summary>
        /// Holds the free-tier limits and usage counts; its StatusChanged event refreshes the
        /// header badge.
        /// </summary>
        private readonly FreeTierTracker _freeTier = new();
        private readonly IntaSendService _intaSendService = new();

        /// <summary>
        /// Ordered list of added documents. Every change to it, including Move, runs
        /// OnSourceFilesChanged.
        /// </summary>
        private readonly ObservableCollection<DocumentSourceItem> _sourceFiles = new();
        /// <summary>
        /// Pages built from _sourceFiles. Deleting only sets IsDeleted, so removed pages stay in
        /// this list and are filtered out when shown.
        /// </summary>
        private List<PageItem> _pageItems = new();
        /// <summary>
        /// Cancellation source for the current optimization, replaced with a new one at each run.
        /// </summary>
        private CancellationTokenSource? _cts;
        private CancellationTokenSource? _paymentPollCts;
        private int _currentWizardStep = 1;
        private WorkflowMode _activeWorkflowMode;
        /// <summary>
        /// When set, AddSourceFiles and RunOptimization_Click apply the one-document rule.
        /// </summary>
        private bool _singleFileOnly;
        private OptimizationPreset _selectedPreset = OptimizationPreset.Balanced;
        /// <summary>
        /// Empty until an optimization succeeds; OpenOutputFolder opens the folder of this path.
        /// </summary>
        private string _lastExportPath = string.Empty;
        private string? _pendingCheckoutTrackingId;
        private string _pendingInvoiceId = string.Empty;

        // Layout
        private Grid _rootGrid = null!;
        private ScrollViewer _homeScrollViewer = null!;
        private ScrollViewer _wizardScrollViewer = null!;
        private StackPanel _stepIndicatorPanel = null!;
        private Button _btnStep1Nav = null!, _btnStep2Nav = null!, _btnStep3Nav = null!, _btnStep4Nav = null!;
        private TextBlock _statusBadgeText = null!;
        private Button _proToggleButton = null!;
        private Button _btnWizardBack = null!, _btnWizardNext = null!;
        private StackPanel _step1Panel = null!, _step2Panel = null!, _step3Panel = null!, _step4Panel = null!;

        // Step 1
        private ComboBox _presetCombo = null!;
        private ComboBox _targetSizeCombo = null!;
        private TextBox _customSizeBox = null!;
        private ComboBox _maxPagesCombo = null!;
        private TextBox _filenameBox = null!;
        private CheckBox _passwordCheck = null!;
        private TextBox _userPasswordBox = null!;

        // Step 2
        private Border _dropBorder = null!;
        private StackPanel _sourceItemsStack = null!;
        private Button _btnTogglePageManager = null!;
        private StackPanel _pageManagerContainer = null!;
        private StackPanel _pagesItemsStack = null!;

        // Step 3
        private Button _btnPresetSmallest = null!, _btnPresetBalanced = null!, _btnPresetBest = null!, _btnPresetScanned = null!, _btnPresetCustom = null!;
        private TextBlock _inputSizeText = null!, _targetLimitText = null!, _estimatedSizeText = null!, _gaugeMeterStatusText = null!;
        private ProgressBar _gaugeProgressBar = null!;
        private TextBlock _optimizeProgressText = null!;
        private ProgressBar _optimizeProgressBar = null!;
        private Button _btnCancelOptimization = null!, _btnRunOptimization = null!;

        // Step 4
        private Border _validationResultBorder = null!;
        private TextBlock _validationStatusText = null!;
        private StackPanel _checklistItemsStack = null!;
        private TextBlock _outputFilePathText = null!;
        private Button _btnSaveAs = null!, _btnOpenOutputFolder = null!;

        // Upgrade modal
        private Border _upgradeModalOverlay = null!;
        private TextBlock _modalReasonText = null!, _modalPaymentStatusText = null!;
        private Button _btnModalPayCard = null!, _btnModalVerifyCard = null!, _btnModalPayMpesa = null!, _btnModalPromoKey = null!;
        private TextBox _modalPhoneBox = null!, _modalLicenseKeyBox = null!, _modalIntaSendKeyBox = null!, _modalIntaSendSecretKeyBox = null!;

        /// <summary>
        /// Sets up the window at 1120 by 860 with an optional Mica backdrop and a three-row root
        /// grid. The grid holds the header, the home and wizard views sharing the middle row, the
        /// wizard footer, and the upgrade overlay across all rows.
        /// </summary>
        public MainWindow()
        {
            Title = "SubmitReady PDF";
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1120, 860));
            try
            {
                // Any exception from setting the backdrop is swallowed, so the window still opens
                // over the root grid's plain page background.
                SystemBackdrop = new MicaBackdrop();
            }
            catch { }

            _rootGrid = new Grid { Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"] };
            _rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
            _rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Home or wizard
            _rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Wizard footer

            // Children order matters: SwitchToHomeView and StartWizardMode reach the footer as
            // Children[3].
            _rootGrid.Children.Add(CreateHeaderBar());

            _homeScrollViewer = CreateHomeView();
            Grid.SetRow(_homeScrollViewer, 1);
            _rootGrid.Children.Add(_homeScrollViewer);

            // The home and wizard views both occupy row 1 and overlap; which one the user sees
            // depends on their Visibility.
            _wizardScrollViewer = CreateWizardView();
            Grid.SetRow(_wizardScrollViewer, 1);
            _rootGrid.Children.Add(_wizardScrollViewer);

            var footer = CreateWizardFooterBar();
            Grid.SetRow(footer, 2);
            _rootGrid.Children.Add(footer);

            // Added last and spanning all three rows, the overlay draws above every other element
            // once it is made visible.
            _upgradeModalOverlay = CreateUpgradeModalOverlay();
            _upgradeModalOverlay.Visibility = Visibility.Collapsed;
            Grid.SetRowSpan(_upgradeModalOverlay, 3);
            _rootGrid.Children.Add(_upgradeModalOverlay);

            Content = _rootGrid;

            // The handler is attached only after every view exists, because OnSourceFilesChanged
            // redraws lists that live in the wizard's step panels.
            _sourceFiles.CollectionChanged += (s, e) => OnSourceFilesChanged();
            RefreshSourceFilesUI();
            SwitchToHomeView();
            UpdateStatusBadge();
            // StatusChanged is routed through DispatcherQueue so UpdateStatusBadge runs on the
            // window's UI thread, whichever thread raises the event.
            _freeTier.StatusChanged += () => DispatcherQueue.TryEnqueue(UpdateStatusBadge);
        }

        /// <summary>
        /// Header with three columns: the title on the left, the four step buttons centered, and
        /// the status badge plus upgrade button on the right. Each step button calls
        /// NavigateWizardStep with its own number. The badge text and the upgrade button's content
        /// are not set here.
        /// </summary>
        private Border CreateHeaderBar()
        {
            var headerBorder = new Border
            {
                Padding = new Thickness(24, 14, 24, 14),
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = (Brush)Application.Current.Resources["LayerFillColorDefaultBrush"]
            };

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock { Text = "SubmitReady PDF", FontSize = 18, FontWeight = FontWeights.Bold });
            titleStack.Children.Add(new TextBlock { Text = "Portal-ready documents in four steps", FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
            headerGrid.Children.Add(titleStack);

            _stepIndicatorPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _btnStep1Nav = new Button { Content = "1. Requirements" };
            _btnStep2Nav = new Button { Content = "2. Documents" };
            _btnStep3Nav = new Button { Content = "3. Optimize" };
            _btnStep4Nav = new Button { Content = "4. Validate & Export" };
            _btnStep1Nav.Click += (s, e) => NavigateWizardStep(1);
            _btnStep2Nav.Click += (s, e) => NavigateWizardStep(2);
            _btnStep3Nav.Click += (s, e) => NavigateWizardStep(3);
            _btnStep4Nav.Click += (s, e) => NavigateWizardStep(4);
            _stepIndicatorPanel.Children.Add(_btnStep1Nav);
            _stepIndicatorPanel.Children.Add(_btnStep2Nav);
            _stepIndicatorPanel.Children.Add(_btnStep3Nav);
            _stepIndicatorPanel.Children.Add(_btnStep4Nav);
            Grid.SetColumn(_stepIndicatorPanel, 1);
            headerGrid.Children.Add(_stepIndicatorPanel);

            var rightControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            _statusBadgeText = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), VerticalAlignment = VerticalAlignment.Center };
            rightControls.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 4, 12, 4),
                Background = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
                Child = _statusBadgeText
            });

            _proToggleButton = new Button { Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            // Opens the overlay with no reason argument, unlike the gated actions below, which
            // pass a message.
            _proToggleButton.Click += (s, e) => ShowUpgradeModal();
            rightControls.Children.Add(_proToggleButton);
            Grid.SetColumn(rightControls, 2);
            headerGrid.Children.Add(rightControls);

            headerBorder.Child = headerGrid;
            return headerBorder;
        }

        /// <summary>
        /// Applies a portal preset by copying its indexes into the size and page combos. Setting
        /// _targetSizeCombo.SelectedIndex raises that combo's SelectionChanged, so the free-tier
        /// size check and the estimate refresh run too. Example: Visa Application Portal sets size
        /// index 1 (1 MB) and page index 3, which MaxPagesOptions maps to 10 pages. A negative
        /// index, as when the selection is cleared, is ignored.
        /// </summary>
        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_presetCombo.SelectedIndex < 0) return;
            var preset = _portalPresets[_presetCombo.SelectedIndex];
            _targetSizeCombo.SelectedIndex = preset.TargetSizeIndex;
            _maxPagesCombo.SelectedIndex = preset.MaxPagesIndex;
        }

        private void TargetSizeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = _targetSizeCombo.SelectedIndex;
            if (index < 0) return;
            // Indexes 0 to 3 map into TargetSizeOptions; index 4 and above is the custom entry.
            bool isCustom = index >= TargetSizeOptions.Length;

            // Custom Size is Premium whatever is typed, so it is checked as a size that no free
            // target allows.
            if (!_freeTier.IsTargetSizeAllowed(isCustom ? 0 : TargetSizeOptions[index]))
            {
                // Falls back to index 2, the 2 MB entry. This assignment raises SelectionChanged
                // again, and that nested call checks 2 MB and updates the custom box and the
                // estimate.
                _targetSizeCombo.SelectedIndex = 2;
                ShowUpgradeModal("🔒 500 KB, 5 MB and custom target sizes are Premium. Free users can target 1 MB or 2 MB.");
                return;
            }

            // The custom box is shown only while the custom entry is selected.
            _customSizeBox.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
            UpdateEstimateDisplay();
        }

        /// <summary>
        /// Returns the target in bytes. Indexes 0 to 3 give the fixed options; anything else,
        /// including no selection, reads the custom box as megabytes. Example: "1.5" gives 1.5 ×
        /// 1,048,576 = 1,572,864 bytes. Parsing uses the invariant culture, so only a dot works as
        /// the decimal separator. Input such as "1,5", "0", a negative number or a blank box all
        /// give 2,097,152.
        /// </summary>
        private long GetSelectedTargetSizeBytes()
        {
            int index = _targetSizeCombo.SelectedIndex;
            if (index >= 0 && index < TargetSizeOptions.Length) return TargetSizeOptions[index];

            // An empty or unreadable custom size falls back to the 2 MB default.
            return double.TryParse(_customSizeBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double mb) && mb > 0
                ? (long)(mb * 1024 * 1024)
                : TargetSizeOptions[2];
        }

        /// <summary>
        /// Pickers in a desktop WinUI app have no owner window of their own, so each one must be
        /// bound to this window's handle before it is shown.
        /// </summary>
        private void InitializePickerWindow(object picker)
        {
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        }

        /// <summary>
        /// Opens a multi-select picker filtered to the supported extensions. A cancelled picker
        /// returns no files, and nothing is added.
        /// </summary>
        private async void BrowseFiles_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker();
            foreach (var ext in SupportedExtensions) picker.FileTypeFilter.Add(ext);
            InitializePickerWindow(picker);
            var files = await picker.PickMultipleFilesAsync();
            if (files != null && files.Count > 0)
            {
                AddSourceFiles(files.Select(f => f.Path));
            }
        }

        /// <summary>
        /// Accepts any drag as a copy and highlights the drop zone border; the dropped content is
        /// only checked in DropZone_Drop.
        /// </summary>
        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Add PDFs and images";
            e.DragUIOverride.IsCaptionVisible = true;
            _dropBorder.BorderBrush = (Brush)Application.Current.Resources["SystemControlHighlightAccentBrush"];
        }

        /// <summary>
        /// Restores the accent border once the drag leaves without dropping.
        /// </summary>
        private void DropZone_DragLeave(object sender, DragEventArgs e)
        {
            _dropBorder.BorderBrush = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
        }

        /// <summary>
        /// Restores the border, then reads storage items from the drop and passes their paths to
        /// AddSourceFiles, which filters out folders and unsupported types by extension. Drops that
        /// carry no storage items, such as plain text, are ignored.
        /// </summary>
        private async void DropZone_Drop(object sender, DragEventArgs e)
        {
            _dropBorder.BorderBrush = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                AddSourceFiles(items.OfType<IStorageItem>().Select(i => i.Path));
            }
        }

        /// <summary>
        /// Adds each path in turn, skipping unsupported extensions and paths already present,
        /// compared without regard to case. Each Add raises CollectionChanged, so pages are
        /// re-extracted after every file, not once per batch. In single-file mode the check uses
        /// the count the list would have after adding. When that check fails, the overlay opens and
        /// the remaining paths are dropped, but files added earlier in the same call stay.
        /// </summary>
        private void AddSourceFiles(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (!SupportedExtensions.Contains(ext) ||
                    _sourceFiles.Any(f => f.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // The single-file workflow takes one document; more is batch processing.
                if (_singleFileOnly && !_freeTier.IsBatchProcessingAllowed(_sourceFiles.Count + 1))
                {
                    ShowUpgradeModal(SingleDocumentUpgradeMessage);
                    return;
                }

                // OrderIndex is the count before adding, which is the new item's zero-based
                // position at the end of the list.
                _sourceFiles.Add(new DocumentSourceItem
                {
                    FilePath = path,
                    SourceType = ext == ".pdf" ? DocumentSourceType.Pdf : DocumentSourceType.Image,
                    OrderIndex = _sourceFiles.Count
                });
            }
        }

        /// <summary>
        /// Renumbers OrderIndex to match each item's current position after adds and moves. Only
        /// then does it replace _pageItems with the service's fresh page list and redraw both
        /// lists.
        /// </summary>
        private void OnSourceFilesChanged()
        {
            for (int i = 0; i < _sourceFiles.Count; i++)
            {
                _sourceFiles[i].OrderIndex = i;
            }
            _pageItems = _compressionService.ExtractPagesFromSources(_sourceFiles);
            RefreshSourceFilesUI();
            RefreshPagesUI();
        }

        /// <summary>
        /// Builds one row for a source. The row shows the position, a type icon and the filename,
        /// the size on disk (0 once the file no longer exists), and move buttons. Up is disabled on
        /// the first row and down on the last, so Move only gets a neighbour index inside the list.
        /// The index is captured when the row is built; each Move raises CollectionChanged, which
        /// renumbers the items and refreshes the lists.
        /// </summary>
        private Border CreateSourceItemRow(DocumentSourceItem src, int index, int count)
        {
            long size = File.Exists(src.FilePath) ? new FileInfo(src.FilePath).Length : 0;
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock { Text = $"{index + 1}. {(src.SourceType == DocumentSourceType.Pdf ? "📄" : "🖼")} {Path.GetFileName(src.FilePath)}", FontWeight = FontWeights.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            textStack.Children.Add(new TextBlock { Text = CompressedFileItem.FormatBytes(size), FontSize = 11, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
            grid.Children.Add(textStack);

            var moveButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            var btnUp = new Button { Content = "▲", IsEnabled = index > 0 };
            btnUp.Click += (s, e) => _sourceFiles.Move(index, index - 1);
            var btnDown = new Button { Content = "▼", IsEnabled = index < count - 1 };
            btnDown.Click += (s, e) => _sourceFiles.Move(index, index + 1);
            moveButtons.Children.Add(btnUp);
            moveButtons.Children.Add(btnDown);
            Grid.SetColumn(moveButtons, 1);
            grid.Children.Add(moveButtons);

            return new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 6, 10, 6),
                Child = grid
            };
        }

        /// <summary>
        /// Rebuilds the page list from scratch. It shows only pages not marked deleted, sorted by
        /// DisplayOrder and numbered from 1 in that order. Every action button calls this method
        /// again after its change, so the numbers and the enabled arrows match the new order.
        /// </summary>
        private void RefreshPagesUI()
        {
            _pagesItemsStack.Children.Clear();
            var activePages = _pageItems.Where(p => !p.IsDeleted).OrderBy(p => p.DisplayOrder).ToList();

            for (int i = 0; i < activePages.Count; i++)
            {
                var page = activePages[i];
                var previous = i > 0 ? activePages[i - 1] : null;
                var next = i < activePages.Count - 1 ? activePages[i + 1] : null;

                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                string source = page.IsImageSource ? "image" : $"page {page.SourcePageIndex}";
                string rotation = page.RotationDegrees != 0 ? $" • rotated {page.RotationDegrees}°" : string.Empty;
                row.Children.Add(new TextBlock { Text = $"Page {i + 1}: {Path.GetFileName(page.SourceFilePath)} ({source}){rotation}", VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });

                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                // Each button applies its change and then rebuilds the whole list, which replaces
                // this row and its handlers.
                void addAction(string glyph, bool enabled, Action apply)
                {
                    var btn = new Button { Content = glyph, IsEnabled = enabled };
                    btn.Click += (s, e) =>
                    {
                        apply();
                        RefreshPagesUI();
                    };
                    actions.Children.Add(btn);
                }

                // Starting from 0, rotation stays among 0, 90, 180 and 270. Adding 270 mod 360
                // turns left, so 0 becomes 270 and 90 becomes 0. Adding 90 turns right, so 270
                // becomes 0.
                addAction("↺", true, () => page.RotationDegrees = (page.RotationDegrees + 270) % 360);
                addAction("↻", true, () => page.RotationDegrees = (page.RotationDegrees + 90) % 360);
                // Deleting only flags the page: it stays in _pageItems, is hidden here, and no
                // longer counts toward the non-empty check in RunOptimization_Click.
                addAction("🗑", true, () => page.IsDeleted = true);
                // Moving swaps DisplayOrder with the neighbouring visible page, so deleted pages
                // between them keep their own values. Example: with orders 2 and 5 and a deleted
                // page at 3, the two swap to 5 and 2. The arrow is disabled at either end, so
                // previous or next is non-null whenever its action runs.
                addAction("◄", previous != null, () => (page.DisplayOrder, previous!.DisplayOrder) = (previous.DisplayOrder, page.DisplayOrder));
                addAction("►", next != null, () => (page.DisplayOrder, next!.DisplayOrder) = (next.DisplayOrder, page.DisplayOrder));
                Grid.SetColumn(actions, 1);
                row.Children.Add(actions);

                _pagesItemsStack.Children.Add(row);
            }
        }

        /// <summary>
        /// Selects a compression profile and restyles the five profile buttons so only the chosen
        /// one uses the accent style. Scanned document and custom need Pro. For a free user the
        /// overlay opens, and both the selection and the button styles stay as they were.
        /// </summary>
        private void SelectPreset(OptimizationPreset preset, Button selectedBtn)
        {
            if ((preset == OptimizationPreset.ScannedDoc || preset == OptimizationPreset.Custom) && !_freeTier.IsPro)
            {
                ShowUpgradeModal("🔒 Scanned document and custom optimization profiles are Premium. Complete IntaSend payment to unlock.");
                return;
            }

            _selectedPreset = preset;
            foreach (var btn in new[] { _btnPresetSmallest, _btnPresetBalanced, _btnPresetBest, _btnPresetScanned, _btnPresetCustom })
            {
                btn.Style = (Style)Application.Current.Resources["DefaultButtonStyle"];
            }
            selectedBtn.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            UpdateEstimateDisplay();
        }

        /// <summary>
        /// Recomputes the size readouts from the files on disk, the chosen target and the selected
        /// profile. Missing files count as 0 bytes. The gauge shows the estimate as a percentage of
        /// the target, capped at 100; for example, 1.5 MB against a 2 MB target gives 75.
        /// </summary>
        private void UpdateEstimateDisplay()
        {
            long inputBytes = _sourceFiles.Where(f => File.Exists(f.FilePath)).Sum(f => new FileInfo(f.FilePath).Length);
            long targetBytes = GetSelectedTargetSizeBytes();
            long estimate = _compressionService.EstimateOutputSize(inputBytes, _selectedPreset, targetBytes);

            _inputSizeText.Text = $"Total Input Size: {CompressedFileItem.FormatBytes(inputBytes)}";
            _targetLimitText.Text = $"Target Portal Limit: {CompressedFileItem.FormatBytes(targetBytes)}";
            _estimatedSizeText.Text = $"Estimated Output Size: ~{CompressedFileItem.FormatBytes(estimate)}";
            _gaugeProgressBar.Value = Math.Min(100.0, 100.0 * estimate / targetBytes);

            // EstimateOutputSize caps an estimate that is over the target at the target itself.
            bool fits = estimate < targetBytes;
            // The comparison is strict, so an estimate exactly at the target, which is the capped
            // value, shows the warning.
            _gaugeMeterStatusText.Text = fits
                ? "✓ Estimated output fits safely under portal limit"
                : "⚠ Estimated output reaches the portal limit: stronger compression levels will be tried";
            _gaugeMeterStatusText.Foreground = new SolidColorBrush(fits ? Microsoft.UI.Colors.ForestGreen : Microsoft.UI.Colors.DarkOrange);
        }

        /// <summary>
        /// Runs one optimization. Three checks come first, in this order: at least one page not
        /// deleted, the one-document rule, and the monthly quota for the active workflow. Each
        /// failed check returns before anything changes. The work then runs on a pool thread, and
        /// validation and the checklist follow. A free run is consumed only after all of that
        /// succeeds, so cancelled or failed runs are not counted.
        /// </summary>
        private async void RunOptimization_Click(object sender, RoutedEventArgs e)
        {
            if (!_pageItems.Any(p => !p.IsDeleted))
            {
                _optimizeProgressText.Text = "⚠ Add at least one PDF or image in Step 2 first.";
                return;
            }

            // Documents added in another workflow stay in Step 2, so the one-document rule is checked again here.
            if (_singleFileOnly && !_freeTier.IsBatchProcessingAllowed(_sourceFiles.Count))
            {
                ShowUpgradeModal(SingleDocumentUpgradeMessage);
                return;
            }

            bool canRun = _activeWorkflowMode switch
            {
                WorkflowMode.SingleCompress => _freeTier.CanRunSingleCompress(),
                WorkflowMode.MultiplePrep => _freeTier.CanRunMultiplePrep(),
                _ => _freeTier.CanRunPortalWizard()
            };
            if (!canRun)
            {
                ShowUpgradeModal("🔒 You have used this month's free runs of this workflow. Upgrade to Premium for unlimited document preparation.");
                return;
            }

            var options = new TargetCompressionOptions
            {
                TargetMaxSizeBytes = GetSelectedTargetSizeBytes(),
                Preset = _selectedPreset,
                UserPassword = _passwordCheck.IsChecked == true ? _userPasswordBox.Text : string.Empty
            };
            string requestedFilename = _filenameBox.Text.Trim();
            // With no page limit selected, index -1 is clamped to 0, which means no limit.
            int maxPages = MaxPagesOptions[Math.Max(0, _maxPagesCombo.SelectedIndex)];
            // Output goes to a fixed folder under the user's Documents, named by the service's
            // cleaned form of the requested filename.
            string outputPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "SubmitReady PDF",
                _compressionService.CleanFilename(requestedFilename));
            // The background task gets a copy of the list, so a later replacement of _pageItems on
            // the UI thread does not change the list it iterates.
            var pages = _pageItems.ToList();

            // A fresh source per run means a token cancelled in an earlier run cannot stop this
            // one.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Run and Next stay disabled while the task works, so a second run cannot start and
            // the user cannot move on from step 3. The finally block re-enables them on every
            // outcome.
            _btnRunOptimization.IsEnabled = _btnWizardNext.IsEnabled = false;
            _btnCancelOptimization.Visibility = Visibility.Visible;
            _optimizeProgressBar.Value = 0;
            _optimizeProgressBar.Visibility = Visibility.Visible;
            _optimizeProgressText.Text = "Merging pages and compressing toward the target size...";
            // Progress<double> is created on the UI thread, so each report is posted back to that
            // thread and the bar can be set directly.
            var progress = new Progress<double>(value => _optimizeProgressBar.Value = value);

            try
            {
                var result = await Task.Run(() => _compressionService.PrepareAndCompressDocument(pages, outputPath, options, token, progress));
                _lastExportPath = result.OutputPath;
                // The report is checked against the same target size, page limit, requested
                // filename and password that the run used.
                var report = _compressionService.ValidateFinalPdf(result.OutputPath, options.TargetMaxSizeBytes, maxPages, requestedFilename, options.UserPassword);
                ShowValidationChecklist(report, !string.IsNullOrEmpty(options.UserPassword));

                // The consume call's result is discarded; the earlier check already decided that
                // this run was allowed.
                _ = _activeWorkflowMode switch
                {
                    WorkflowMode.SingleCompress => _freeTier.TryConsumeSingleCompress(),
                    WorkflowMode.MultiplePrep => _freeTier.TryConsumeMultiplePrep(),
                    _ => _freeTier.TryConsumePortalWizard()
                };

                _outputFilePathText.Text = $"Output File: {result.OutputPath}";
                _optimizeProgressText.Text = $"✓ {CompressedFileItem.FormatBytes(result.OriginalBytes)} → {CompressedFileItem.FormatBytes(result.CompressedBytes)}, {result.TotalPages} page(s), {result.IterationsPerformed} compression pass(es).";
                // Step 4 opens only after success. Cancel and failure leave the user on step 3
                // with the outcome in the progress text.
                NavigateWizardStep(4);
            }
            catch (OperationCanceledException)
            {
                _optimizeProgressText.Text = "Optimization cancelled.";
            }
            catch (Exception ex)
            {
                _optimizeProgressText.Text = $"❌ Optimization failed: {ex.Message}";
                // A failure also raises a dialog with the exception message, after the progress
                // text is set.
                await ShowDialogAsync("Optimization Failed", ex.Message);
            }
            finally
            {
                _btnRunOptimization.IsEnabled = _btnWizardNext.IsEnabled = true;
                _btnCancelOptimization.Visibility = Visibility.Collapsed;
                _optimizeProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Fills step 4 with five pass-or-fail lines and an overall verdict. A target of 0 or less,
        /// or a page limit of 0, counts as passing. Example: 18 pages against a limit of 20 shows
        /// "✓ 18 page(s) (limit 20)", while 22 pages shows a red cross. Any single failure switches
        /// the heading to the orange warning.
        /// </summary>
        private void ShowValidationChecklist(ValidationReport report, bool passwordProtected)
        {
            var checks = new List<(bool Passed, string Text)>
            {
                (report.TargetMaxSizeBytes <= 0 || report.ActualFileSizeBytes <= report.TargetMaxSizeBytes,
                    $"File size {CompressedFileItem.FormatBytes(report.ActualFileSizeBytes)} (limit {CompressedFileItem.FormatBytes(report.TargetMaxSizeBytes)})"),
                (report.MaxAllowedPages == 0 || report.ActualPageCount <= report.MaxAllowedPages,
                    report.MaxAllowedPages == 0 ? $"{report.ActualPageCount} page(s), no page limit" : $"{report.ActualPageCount} page(s) (limit {report.MaxAllowedPages})"),
                (report.IsPdfFormatValid, "PDF format (.pdf)"),
                // A password-protected file is opened with its password.
                (report.CanFileOpen, passwordProtected ? "Password protected: opens with your password" : "File opens without errors"),
                (report.IsFilenameValid, report.IsFilenameValid ? $"Filename {report.CleanedFilename}" : $"Filename \"{report.RequestedFilename}\" saved as {report.CleanedFilename}")
            };

            // Cleared first so a second run does not add its lines below those of the previous
            // run.
            _checklistItemsStack.Children.Clear();
            foreach (var (passed, text) in checks)
            {
                _checklistItemsStack.Children.Add(new TextBlock
                {
                    Text = $"{(passed ? "✓" : "✗")} {text}",
                    FontSize = 13,
                    Foreground = new SolidColorBrush(passed ? Microsoft.UI.Colors.ForestGreen : Microsoft.UI.Colors.Crimson)
                });
            }

            bool allPassed = checks.All(c => c.Passed);
            _validationStatusText.Text = allPassed
                ? "✓ Document prepared successfully and verified against portal requirements!"
                : "⚠ Document prepared, but it does not meet every portal requirement below.";
            _validationStatusText.Foreground = new SolidColorBrush(allPassed ? Microsoft.UI.Colors.ForestGreen : Microsoft.UI.Colors.DarkOrange);
        }

        /// <summary>
        /// Opens the folder of the last exported file in the system file browser. Before any run
        /// succeeds the path is empty and nothing opens; the same happens if the folder has since
        /// been removed.
        /// </summary>
        private async void OpenOutputFolder()
        {
            string? folderPath = Path.GetDirectoryName(_lastExportPath);
            if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
            {
                var folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
                await Windows.System.Launcher.LaunchFolderAsync(folder);
            }
        }
    }
}
