/*
 * Builds and runs the app's single window in code: a header with a free-quota badge and upgrade
 * button, a settings card, a drop zone, a results summary card and a file queue bound to an
 * observable collection. Files reach the queue from drag and drop or the pickers through one
 * filter-and-dedupe method. The compress action then walks the pending items in order and runs
 * each through the compression service on a background task, while the UI thread updates progress
 * and per-item results. Free-tier credits are reserved for the whole batch before work starts and
 * returned for files that fail, are cancelled or never start. _isProcessing and the cancellation
 * source are the state shared between the run, the cancel button and the queue buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using PDFCompressor.Models;
using PDFCompressor.Services;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;
using Microsoft.UI.Windowing;

namespace PDFCompressor
{
    /// <summary>
    /// Every control field below is created in BuildUI or its card helpers, and handlers only ever
    /// run after the constructor has finished building the tree.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// A new source is created at the start of each compression run and cancelled by the Cancel
        /// button; it stays null until the first run, which is why the cancel handler uses a
        /// null-conditional call.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// True from just after credits are reserved until the finally block of a run;
        /// UpdateQueueState, ClearQueue and the compress handler read it to refuse clearing or a
        /// second run while one is active.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Called from a thread-pool task inside the compress loop, which awaits each file before
        /// starting the next, so this window sends it one file at a time.
        /// </summary>
        private readonly PdfCompressionService _compressionService = new();
        
        // Licensing and payment services
        private readonly FreeTierTracker _freeTier = new();
        /// <summary>
        /// One instance serves both payment buttons in the upgrade dialog and is reused each time
        /// the dialog opens.
        /// </summary>
        private readonly IntaSendService _intaSendService = new();
        
        /// <summary>
        /// Backing list for the queue ListView. Adding or clearing items updates the rows on
        /// screen, but the header text and button states change only when UpdateQueueState runs.
        /// </summary>
        private readonly ObservableCollection<CompressedFileItem> _fileQueue = new();
        
        // UI Components parameters
        private TextBlock _statusBadgeText = null!;
        /// <summary>
        /// The null! initializers rely on the constructor calling BuildUI before UpdateStatusBadge
        /// or any handler reads these fields.
        /// </summary>
        private Border _statusBadgeBorder = null!;
        private Button _themeToggleButton = null!;
        private Button _proToggleButton = null!;
        /// <summary>
        /// ApplyPreset restyles these four together so that only the chosen one carries the accent
        /// style.
        /// </summary>
        private Button _btnPresetMax = null!, _btnPresetBalanced = null!, _btnPresetHigh = null!, _btnPresetCustom = null!;
        /// <summary>
        /// Range 10 to 100 in steps of 5; its integer value becomes CompressionOptions.Quality when
        /// a run starts.
        /// </summary>
        private Slider _qualitySlider = null!;
        private TextBlock _qualityValueText = null!;
        /// <summary>
        /// Item order is tied to the index switches in ApplyPreset and GetSelectedDownsamplePreset;
        /// reordering the items without changing both maps a label to the wrong preset.
        /// </summary>
        private ComboBox _downsampleCombo = null!;
        private RadioButton _radioSameFolder = null!;
        private RadioButton _radioCustomFolder = null!;
        /// <summary>
        /// Read-only; its text mirrors _customFolderPath and changes only through the output folder
        /// picker.
        /// </summary>
        private TextBox _customFolderBox = null!;
        private Button _btnBrowseFolder = null!;
        /// <summary>
        /// The drag handlers swap its border brush between two theme brushes to show when something
        /// is being dragged over it.
        /// </summary>
        private Border _dropBorder = null!;
        private ListView _queueListView = null!;
        private TextBlock _queueHeaderSummary = null!;
        /// <summary>
        /// Shown only while a run is active; its value is the percentage of files started.
        /// </summary>
        private ProgressBar _overallProgressBar = null!;
        private TextBlock _overallProgressText = null!;
        private Button _btnCompressAll = null!;
        private Button _btnCancel = null!;
        private Button _btnClearQueue = null!;
        /// <summary>
        /// Hidden until a run completes at least one file, and hidden again when a new run starts
        /// or the queue is cleared.
        /// </summary>
        private Border _summaryCard = null!;
        private TextBlock _summaryTitle = null!;
        private TextBlock _summaryDetails = null!;
        private Button _btnOpenOutputFolder = null!;
        
        /// <summary>
        /// Empty until a folder is picked. An empty or no-longer-existing path makes the run save
        /// beside each source file even when the custom option is checked.
        /// </summary>
        private string _customFolderPath = string.Empty;
        /// <summary>
        /// Overwritten for every file a run attempts, so afterwards it holds the folder of the last
        /// attempted file, which is the one Open Output Folder opens.
        /// </summary>
        private string _lastOutputDirectory = string.Empty;

        /// <summary>
        /// The order matters: BuildUI creates the badge controls that UpdateStatusBadge writes to,
        /// and the StatusChanged subscription is made only once those controls exist.
        /// </summary>
        public MainWindow()
        {
            InitializeWindowSettings();
            BuildUI();
            UpdateStatusBadge();
            
            _freeTier.StatusChanged += () =>
            {
                // Posting through the window's dispatcher queue keeps the badge update on the UI
                // thread, whichever thread raises StatusChanged.
                this.DispatcherQueue.TryEnqueue(UpdateStatusBadge);
            };
        }

        private void InitializeWindowSettings()
        {
            Title = "PDF Compressor Pro";
            // The initial window size is given in pixels, 1040 wide by 780 high.
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1040, 780));
            
            // Icon and backdrop errors are swallowed so the window still opens without them; a
            // missing icon file is skipped before any call is made.
            try
            {
                string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app_icon.ico");
                if (File.Exists(iconPath))
                {
                    AppWindow.SetIcon(iconPath);
                }
            }
            catch { }
            
            // If setting the backdrop throws, the window keeps the theme background that BuildUI
            // gives the root grid.
            try
            {
                SystemBackdrop = new MicaBackdrop();
            }
            catch { }
        }

        /// <summary>
        /// Builds the whole tree in three rows: a fixed header, a scrolling body holding the
        /// settings card, drop zone, summary card and queue card in that order, and a fixed footer
        /// with progress and action buttons. It assigns most of the control fields, so it must run
        /// before UpdateStatusBadge or any handler touches them.
        /// </summary>
        private void BuildUI()
        {
            // Main App Root Grid
            var rootGrid = new Grid
            {
                Background = (Brush)Application.Current.Resources["ApplicationPageBackgroundThemeBrush"]
            };
            
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Scrollable Body
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Footer Action bar

            // Top Header Bar
            var headerBorder = new Border
            {
                Padding = new Thickness(24, 16, 24, 16),
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = (Brush)Application.Current.Resources["LayerFillColorDefaultBrush"]
            };
            
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            // Left brand info
            var brandStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // The logo image is used when the asset file sits beside the executable; otherwise a
            // font glyph is used, so the brand row still has an icon when the asset is missing.
            string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app_logo.png");
            if (File.Exists(logoPath))
            {
                brandStack.Children.Add(new Microsoft.UI.Xaml.Controls.Image
                {
                    Source = new BitmapImage(new Uri(logoPath)),
                    Width = 36,
                    Height = 36
                });
            }
            else
            {
                brandStack.Children.Add(new FontIcon
                {
                    Glyph = "\uE8E5",
                    FontSize = 24,
                    Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
                });
            }
            
            var titleStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(new TextBlock { Text = "PDF Compressor Pro", FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold });
            titleStack.Children.Add(new TextBlock { Text = "Batch compress PDFs & downsample images effortlessly", FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
            brandStack.Children.Add(titleStack);
            headerGrid.Children.Add(brandStack);

            // Right Controls Panel
            var rightControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            
            // Status badge (limits)
            _statusBadgeBorder = new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 4, 12, 4),
                Background = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
            };
            // Placeholder only; the constructor calls UpdateStatusBadge right after BuildUI and
            // replaces it with the tracker's real count.
            _statusBadgeText = new TextBlock
            {
                Text = "Free: 3/3 Today",
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White)
            };
            _statusBadgeBorder.Child = _statusBadgeText;
            rightControls.Children.Add(_statusBadgeBorder);

            // Pro Toggle
            _proToggleButton = new Button
            {
                Content = "Upgrade to Pro",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"]
            };
            // Opens the same dialog that the compress action shows when the free quota cannot
            // cover a batch.
            _proToggleButton.Click += async (s, e) => await ShowUpgradeDialog();
            rightControls.Children.Add(_proToggleButton);

            // Light/Dark Toggle
            _themeToggleButton = new Button
            {
                Content = new FontIcon { Glyph = "\uE708", FontSize = 14 }
            };
            ToolTipService.SetToolTip(_themeToggleButton, "Toggle Theme");
            _themeToggleButton.Click += ToggleTheme;
            rightControls.Children.Add(_themeToggleButton);

            // Contact & Support Button
            var contactBtn = new Button
            {
                Content = new FontIcon { Glyph = "\uE715", FontSize = 14 }
            };
            ToolTipService.SetToolTip(contactBtn, "Enquiries & Support (support@helpdesk.example)");
            // Hands a mailto URI with a prefilled subject to the system, which opens the default
            // mail handler.
            contactBtn.Click += async (s, e) =>
            {
                var uri = new Uri("mailto:support@helpdesk.example?subject=PDF%20Compressor%20Enquiry");
                await Windows.System.Launcher.LaunchUriAsync(uri);
            };
            rightControls.Children.Add(contactBtn);

            // Column 1 is Auto-sized, so the right-hand controls keep their natural width and the
            // brand stack takes the remaining space.
            Grid.SetColumn(rightControls, 1);
            headerGrid.Children.Add(rightControls);
            headerBorder.Child = headerGrid;
            
            Grid.SetRow(headerBorder, 0);
            rootGrid.Children.Add(headerBorder);

            // Scrollable Body Container
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(24)
            };
            
            // The spacing of 20 separates the four body cards, which stack top to bottom in the
            // order they are added below.
            var stackLayout = new StackPanel { Spacing = 20 };

            // 1. Settings Options Card
            stackLayout.Children.Add(CreateSettingsCard());

            // 2. Drop Zone Area
            _dropBorder = new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(24),
                AllowDrop = true
            };
            // These handlers only change or restore the border brush and read the dropped items;
            // PDF filtering happens later in AddFilesToQueue.
            _dropBorder.DragOver += DropZone_DragOver;
            _dropBorder.DragLeave += DropZone_DragLeave;
            _dropBorder.Drop += DropZone_Drop;

            var dropStack = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            dropStack.Children.Add(new FontIcon
            {
                Glyph = "\uE8E5",
                FontSize = 42,
                Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
            });
            dropStack.Children.Add(new TextBlock { Text = "Drag & Drop PDF files here", FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            dropStack.Children.Add(new TextBlock { Text = "Supports multiple PDFs and batch queueing", FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"], HorizontalAlignment = HorizontalAlignment.Center });
            
            var actionTools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            var btnBrowsePdfs = new Button
            {
                Content = "Browse PDF Files",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"]
            };
            btnBrowsePdfs.Click += BrowseFiles_Click;
            actionTools.Children.Add(btnBrowsePdfs);

            var btnBrowseFolder = new Button
            {
                Content = "Add Folder of PDFs"
            };
            // Adds PDFs from one chosen folder; nested folders are not searched.
            btnBrowseFolder.Click += BrowseFolderOfPdfs_Click;
            actionTools.Children.Add(btnBrowseFolder);

            dropStack.Children.Add(actionTools);
            _dropBorder.Child = dropStack;
            stackLayout.Children.Add(_dropBorder);

            // 3. Last Compression Summary Card
            _summaryCard = new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"],
                BorderBrush = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16),
                Visibility = Visibility.Collapsed
            };
            // Text on the left takes the star column, and the button in the Auto column stays at
            // its natural width on the right.
            var summaryGrid = new Grid();
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            summaryGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var summaryTextStack = new StackPanel { Spacing = 4 };
            _summaryTitle = new TextBlock { FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.Bold };
            _summaryDetails = new TextBlock { FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
            summaryTextStack.Children.Add(_summaryTitle);
            summaryTextStack.Children.Add(_summaryDetails);
            summaryGrid.Children.Add(summaryTextStack);

            _btnOpenOutputFolder = new Button
            {
                Content = "Open Output Folder",
                VerticalAlignment = VerticalAlignment.Center
            };
            // Opens whatever folder _lastOutputDirectory holds when clicked, and that can change
            // if a later run ends on a file in a different folder.
            _btnOpenOutputFolder.Click += (s, e) => OpenOutputFolder();
            Grid.SetColumn(_btnOpenOutputFolder, 1);
            summaryGrid.Children.Add(_btnOpenOutputFolder);

            _summaryCard.Child = summaryGrid;
            stackLayout.Children.Add(_summaryCard);

            // 4. Batch File Queue List Card
            stackLayout.Children.Add(CreateQueueCard());

            scrollViewer.Content = stackLayout;
            Grid.SetRow(scrollViewer, 1);
            rootGrid.Children.Add(scrollViewer);

            // Footer Bar
            var footerBorder = new Border
            {
                Padding = new Thickness(24, 16, 24, 16),
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(0, 1, 0, 0),
                Background = (Brush)Application.Current.Resources["LayerFillColorDefaultBrush"]
            };
            
            var footerGrid = new Grid();
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            // Progress section
            var progressStack = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0) };
            _overallProgressText = new TextBlock { Text = "Ready", FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
            // Range 0 to 100, read as the percentage of pending files started; the finally block
            // of a run sets it to 100 and hides it.
            _overallProgressBar = new ProgressBar { Minimum = 0, Maximum = 100, Value = 0, Visibility = Visibility.Collapsed };
            progressStack.Children.Add(_overallProgressText);
            progressStack.Children.Add(_overallProgressBar);
            footerGrid.Children.Add(progressStack);

            // Action buttons
            var actionStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            // Visible only during a run; clicking it requests cancellation but does not stop the
            // loop by itself.
            _btnCancel = new Button { Content = "Cancel", Visibility = Visibility.Collapsed };
            _btnCancel.Click += CancelCompression_Click;
            actionStack.Children.Add(_btnCancel);
            
            // Disabled until the queue has files; UpdateQueueState rewrites both its label and its
            // enabled state from the queue count.
            _btnCompressAll = new Button
            {
                Content = "Compress All (0 files)",
                Height = 40,
                Padding = new Thickness(24, 0, 24, 0),
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                IsEnabled = false
            };
            _btnCompressAll.Click += CompressAll_Click;
            actionStack.Children.Add(_btnCompressAll);
            
            Grid.SetColumn(actionStack, 1);
            footerGrid.Children.Add(actionStack);

            footerBorder.Child = footerGrid;
            Grid.SetRow(footerBorder, 2);
            rootGrid.Children.Add(footerBorder);

            // Attaches the finished tree last; ToggleTheme and the dialog's XamlRoot later read it
            // back through Content.
            Content = rootGrid;
        }

        /// <summary>
        /// Builds the settings card and wires the preset, quality, downsample and output-folder
        /// controls. None of these touch the queue; their values are read only when a run starts.
        /// </summary>
        private Border CreateSettingsCard()
        {
            var card = new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20)
            };

            var stack = new StackPanel { Spacing = 16 };
            stack.Children.Add(new TextBlock { Text = "Compression Settings", FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });

            // Presets row
            var presetsGrid = new Grid();
            presetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            presetsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The labels state the values each preset applies, so they must stay in step with the
            // ApplyPreset arguments below.
            _btnPresetMax = new Button { Content = "Max (30% / 96DPI)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 4, 0) };
            _btnPresetBalanced = new Button { Content = "Balanced (60% / 150DPI)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 0, 2, 0), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            _btnPresetHigh = new Button { Content = "High Quality (80%)", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(2, 0, 2, 0) };
            _btnPresetCustom = new Button { Content = "Custom", HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(4, 0, 0, 0) };

            // Each preset pushes its values into the slider and combo, and the compress action
            // reads those controls rather than the preset, so a manual change afterwards still
            // takes effect.
            _btnPresetMax.Click += (s, e) => ApplyPreset(30, ImageDownsamplePreset.Max96Dpi, _btnPresetMax);
            _btnPresetBalanced.Click += (s, e) => ApplyPreset(60, ImageDownsamplePreset.Max150Dpi, _btnPresetBalanced);
            _btnPresetHigh.Click += (s, e) => ApplyPreset(80, ImageDownsamplePreset.None, _btnPresetHigh);
            // Custom feeds the controls' current values back into themselves, so the only visible
            // change is which button is highlighted.
            _btnPresetCustom.Click += (s, e) => ApplyPreset((int)_qualitySlider.Value, GetSelectedDownsamplePreset(), _btnPresetCustom);

            Grid.SetColumn(_btnPresetMax, 0);
            Grid.SetColumn(_btnPresetBalanced, 1);
            Grid.SetColumn(_btnPresetHigh, 2);
            Grid.SetColumn(_btnPresetCustom, 3);

            presetsGrid.Children.Add(_btnPresetMax);
            presetsGrid.Children.Add(_btnPresetBalanced);
            presetsGrid.Children.Add(_btnPresetHigh);
            presetsGrid.Children.Add(_btnPresetCustom);

            stack.Children.Add(presetsGrid);

            // Sliders and combos
            var adjustmentsGrid = new Grid();
            adjustmentsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            adjustmentsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var qualityStack = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 16, 0) };
            var qualityHeaderGrid = new Grid();
            qualityHeaderGrid.Children.Add(new TextBlock { Text = "JPEG Image Quality", FontSize = 12 });
            _qualityValueText = new TextBlock { Text = "60%", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
            qualityHeaderGrid.Children.Add(_qualityValueText);
            qualityStack.Children.Add(qualityHeaderGrid);
            
            // The starting value of 60 and combo index 1 match the Balanced preset, which is why
            // that button starts with the accent style.
            _qualitySlider = new Slider { Minimum = 10, Maximum = 100, Value = 60, StepFrequency = 5 };
            // This also fires when ApplyPreset sets the value, so the percentage label follows the
            // presets too.
            _qualitySlider.ValueChanged += (s, e) => _qualityValueText.Text = $"{(int)_qualitySlider.Value}%";
            qualityStack.Children.Add(_qualitySlider);
            adjustmentsGrid.Children.Add(qualityStack);

            var downsampleStack = new StackPanel { Spacing = 4 };
            downsampleStack.Children.Add(new TextBlock { Text = "Resolution Downsampling", FontSize = 12 });
            _downsampleCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            _downsampleCombo.Items.Add("Original Resolution (No Downscale)");
            _downsampleCombo.Items.Add("Max 150 DPI (Standard Documents)");
            _downsampleCombo.Items.Add("Max 96 DPI (Compact / Web)");
            _downsampleCombo.SelectedIndex = 1; // Balanced default
            downsampleStack.Children.Add(_downsampleCombo);
            Grid.SetColumn(downsampleStack, 1);
            adjustmentsGrid.Children.Add(downsampleStack);

            stack.Children.Add(adjustmentsGrid);

            // Output directory options
            var outputStack = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 0) };
            outputStack.Children.Add(new TextBlock { Text = "Output Destination", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            
            // Both radios share one parent panel, so WinUI groups them and checking one unchecks
            // the other; that is why handling only the Checked events is enough.
            _radioSameFolder = new RadioButton { Content = "Save in source file folder (with '_compressed' suffix)", IsChecked = true };
            _radioCustomFolder = new RadioButton { Content = "Save all compressed files to custom directory" };
            
            _radioSameFolder.Checked += (s, e) => UpdateOutputFolderControls();
            _radioCustomFolder.Checked += (s, e) => UpdateOutputFolderControls();
            
            outputStack.Children.Add(_radioSameFolder);
            outputStack.Children.Add(_radioCustomFolder);
            
            // Hidden until the custom radio is checked; UpdateOutputFolderControls reaches this
            // grid through the text box's Parent rather than through a field.
            var customFolderGrid = new Grid { Visibility = Visibility.Collapsed };
            customFolderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            customFolderGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            _customFolderBox = new TextBox { PlaceholderText = "Select output folder...", IsReadOnly = true, Margin = new Thickness(0, 0, 8, 0) };
            _btnBrowseFolder = new Button { Content = "Browse Folder" };
            // The chosen folder is kept when the user switches back to the same-folder option, and
            // it is reused if they switch to custom again.
            _btnBrowseFolder.Click += BrowseOutputFolder_Click;
            
            customFolderGrid.Children.Add(_customFolderBox);
            Grid.SetColumn(_btnBrowseFolder, 1);
            customFolderGrid.Children.Add(_btnBrowseFolder);
            
            outputStack.Children.Add(customFolderGrid);
            stack.Children.Add(outputStack);

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Builds the queue card; its ListView is bound directly to _fileQueue, so rows appear and
        /// disappear as the collection changes.
        /// </summary>
        private Border CreateQueueCard()
        {
            var card = new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16)
            };

            var stack = new StackPanel { Spacing = 12 };
            
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            
            // Initial text only; UpdateQueueState replaces it with the file count and the total
            // size.
            _queueHeaderSummary = new TextBlock { Text = $"File Queue (0 files)", FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            headerGrid.Children.Add(_queueHeaderSummary);
            
            // Starts disabled because the queue starts empty; UpdateQueueState enables it once
            // files are added.
            _btnClearQueue = new Button { Content = "Clear Queue", FontSize = 12, IsEnabled = false };
            _btnClearQueue.Click += (s, e) => ClearQueue();
            Grid.SetColumn(_btnClearQueue, 1);
            headerGrid.Children.Add(_btnClearQueue);
            
            stack.Children.Add(headerGrid);

            // Selection is off because the rows are display-only and nothing here reads a selected
            // item.
            _queueListView = new ListView
            {
                ItemsSource = _fileQueue,
                MaxHeight = 260,
                SelectionMode = ListViewSelectionMode.None
            };

            // The row template is parsed from a XAML string at runtime, so a markup error shows up
            // only when this line runs during window construction. The bindings name
            // CompressedFileItem properties (FileName, FilePath, OriginalSizeDisplay,
            // SavingsDisplay, StatusDisplay); if one of those properties is renamed, that column
            // goes blank with no error.
            _queueListView.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(@"
                <DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
                              xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
                    <Grid Padding=""8,6"" Margin=""0,2"">
                        <Grid.ColumnDefinitions>
                            <ColumnDefinition Width=""Auto""/>
                            <ColumnDefinition Width=""*""/>
                            <ColumnDefinition Width=""Auto""/>
                            <ColumnDefinition Width=""Auto""/>
                            <ColumnDefinition Width=""Auto""/>
                        </Grid.ColumnDefinitions>
                        <FontIcon Glyph=""&#xEA90;"" FontSize=""20"" Margin=""0,0,12,0"" VerticalAlignment=""Center"" Foreground=""{ThemeResource AccentFillColorDefaultBrush}""/>
                        <StackPanel Grid.Column=""1"" VerticalAlignment=""Center"">
                            <TextBlock Text=""{Binding FileName}"" FontWeight=""SemiBold"" FontSize=""13""/>
                            <TextBlock Text=""{Binding FilePath}"" FontSize=""11"" Foreground=""{ThemeResource TextFillColorSecondaryBrush}"" TextTrimming=""CharacterEllipsis""/>
                        </StackPanel>
                        <StackPanel Grid.Column=""2"" VerticalAlignment=""Center"" Margin=""16,0"">
                            <TextBlock Text=""{Binding OriginalSizeDisplay}"" FontSize=""12"" HorizontalAlignment=""Right""/>
                            <TextBlock Text=""{Binding SavingsDisplay}"" FontSize=""11"" Foreground=""{ThemeResource AccentFillColorDefaultBrush}"" HorizontalAlignment=""Right""/>
                        </StackPanel>
                        <Border Grid.Column=""3"" CornerRadius=""12"" Padding=""8,3"" VerticalAlignment=""Center"" Margin=""8,0"">
                            <TextBlock Text=""{Binding StatusDisplay}"" FontSize=""11"" FontWeight=""SemiBold""/>
                        </Border>
                    </Grid>
                </DataTemplate>
            ");
            
            stack.Children.Add(_queueListView);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Writes the slider and combo, then resets all four preset buttons to the default style
        /// before giving the chosen one the accent style. For example, Max sets the slider to 30,
        /// maps Max96Dpi to combo index 2 and highlights only the Max button. A preset without a
        /// case falls back to index 1.
        /// </summary>
        private void ApplyPreset(int quality, ImageDownsamplePreset preset, Button selectedBtn)
        {
            _qualitySlider.Value = quality;
            _downsampleCombo.SelectedIndex = preset switch
            {
                ImageDownsamplePreset.None => 0,
                ImageDownsamplePreset.Max150Dpi => 1,
                ImageDownsamplePreset.Max96Dpi => 2,
                _ => 1
            };
            
            _btnPresetMax.Style = (Style)Application.Current.Resources["DefaultButtonStyle"];
            _btnPresetBalanced.Style = (Style)Application.Current.Resources["DefaultButtonStyle"];
            _btnPresetHigh.Style = (Style)Application.Current.Resources["DefaultButtonStyle"];
            _btnPresetCustom.Style = (Style)Application.Current.Resources["DefaultButtonStyle"];
            selectedBtn.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
        }

        /// <summary>
        /// Reverse of the mapping in ApplyPreset. A SelectedIndex of -1 (nothing selected) or any
        /// other unmatched index gives the 150 DPI preset.
        /// </summary>
        private ImageDownsamplePreset GetSelectedDownsamplePreset()
        {
            return _downsampleCombo.SelectedIndex switch
            {
                0 => ImageDownsamplePreset.None,
                1 => ImageDownsamplePreset.Max150Dpi,
                2 => ImageDownsamplePreset.Max96Dpi,
                _ => ImageDownsamplePreset.Max150Dpi
            };
        }

        /// <summary>
        /// Runs from both radios' Checked events and shows the folder row only when the custom
        /// radio is checked; hiding the row does not clear _customFolderPath.
        /// </summary>
        private void UpdateOutputFolderControls()
        {
            bool isCustom = _radioCustomFolder.IsChecked == true;
            if (_customFolderBox.Parent is Grid grid) grid.Visibility = isCustom ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// In Pro mode the badge shows fixed text and the upgrade button is disabled. Otherwise the
        /// badge shows remaining credits over the daily limit (for example 2/3 after one credit is
        /// used, if the limit is 3) and the button is enabled again.
        /// </summary>
        private void UpdateStatusBadge()
        {
            if (_freeTier.IsPro)
            {
                _statusBadgeText.Text = "PRO Unlimited";
                _statusBadgeBorder.Background = new SolidColorBrush(Color.FromArgb(255, 46, 125, 50));
                _proToggleButton.Content = "PRO Active";
                _proToggleButton.IsEnabled = false; 
            }
            else
            {
                _statusBadgeText.Text = $"Free: {_freeTier.RemainingToday()}/{FreeTierTracker.DailyFreeLimit} Left Today";
                _statusBadgeBorder.Background = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
                _proToggleButton.Content = "Upgrade to Pro";
                _proToggleButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Switches RequestedTheme on the root element between Dark and Light; theme resources
        /// inside the tree follow that element's theme.
        /// </summary>
        private void ToggleTheme(object sender, RoutedEventArgs e)
        {
            if (Content is FrameworkElement root)
            {
                root.RequestedTheme = root.RequestedTheme == ElementTheme.Dark ? ElementTheme.Light : ElementTheme.Dark;
            }
        }

        /// <summary>
        /// Accepts any dragged content as a copy so that the drop event fires; entries that are not
        /// PDFs are discarded later by AddFilesToQueue.
        /// </summary>
        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = "Add PDF files to queue";
            e.DragUIOverride.IsCaptionVisible = true;
            _dropBorder.BorderBrush = (Brush)Application.Current.Resources["SystemControlHighlightAccentBrush"];
        }

        /// <summary>
        /// Puts back the resting border brush; DropZone_Drop does the same, so the highlight also
        /// clears after a drop.
        /// </summary>
        private void DropZone_DragLeave(object sender, DragEventArgs e)
        {
            _dropBorder.BorderBrush = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
        }

        /// <summary>
        /// Only storage items are read, so dragged text or other formats are ignored. A dropped
        /// folder passes its own path, which AddFilesToQueue rejects because it does not end in
        /// .pdf, so folders are not expanded here.
        /// </summary>
        private async void DropZone_Drop(object sender, DragEventArgs e)
        {
            _dropBorder.BorderBrush = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                var items = await e.DataView.GetStorageItemsAsync();
                var paths = items.OfType<IStorageItem>().Select(i => i.Path).ToList();
                AddFilesToQueue(paths);
            }
        }

        /// <summary>
        /// Pickers in a desktop WinUI window must be given the window handle through
        /// InitializeWithWindow before they are shown. A cancelled picker yields no files and the
        /// queue is left unchanged.
        /// </summary>
        private async void BrowseFiles_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".pdf" } };
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);
            var files = await picker.PickMultipleFilesAsync();
            if (files != null && files.Count > 0)
            {
                AddFilesToQueue(files.Select(f => f.Path).ToList());
            }
        }

        private async void BrowseFolderOfPdfs_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FolderPicker { FileTypeFilter = { "*" } };
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);
            var folder = await picker.PickSingleFolderAsync();
            if (folder != null)
            {
                // Only the top level is searched. On Windows a three-letter extension pattern can
                // also match longer extensions, but AddFilesToQueue's EndsWith check filters those
                // out.
                var pdfFiles = Directory.GetFiles(folder.Path, "*.pdf", SearchOption.TopDirectoryOnly);
                AddFilesToQueue(pdfFiles);
            }
        }

        /// <summary>
        /// Stores the picked path both in the field the run reads and in the box the user sees;
        /// cancelling the picker keeps the previous choice.
        /// </summary>
        private async void BrowseOutputFolder_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FolderPicker { FileTypeFilter = { "*" } };
            var hwnd = WindowNative.GetWindowHandle(this);
            InitializeWithWindow.Initialize(picker, hwnd);
            var folder = await picker.PickSingleFolderAsync();
            if (folder != null)
            {
                _customFolderPath = folder.Path;
                _customFolderBox.Text = folder.Path;
            }
        }

        /// <summary>
        /// A path is kept only if it ends in .pdf in any letter case and is not already queued,
        /// compared without regard to case. The duplicate check also sees items added earlier in
        /// the same loop, so [a.PDF, a.pdf, notes.txt] adds one item. New items start as Pending,
        /// so the next run will pick them up.
        /// </summary>
        private void AddFilesToQueue(IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) &&
                    !_fileQueue.Any(f => f.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase)))
                {
                    long size = 0;
                    // A size that cannot be read stays 0, and a run later replaces it with the
                    // original size the compression service reports.
                    try { size = new FileInfo(path).Length; } catch { }
                    
                    _fileQueue.Add(new CompressedFileItem
                    {
                        FilePath = path,
                        OriginalSizeBytes = size,
                        Status = FileCompressionStatus.Pending
                    });
                }
            }
            // Runs once after the whole batch rather than once per file.
            UpdateQueueState();
        }

        /// <summary>
        /// Ignored while a run is active, when the Clear button is also disabled. Clearing also
        /// hides the previous run's summary.
        /// </summary>
        private void ClearQueue()
        {
            if (_isProcessing) return;
            _fileQueue.Clear();
            _summaryCard.Visibility = Visibility.Collapsed;
            UpdateQueueState();
        }

        /// <summary>
        /// Recomputes the header and button states from the queue and _isProcessing. With two files
        /// of 1 MB and 3 MB the header shows "2 files" and a total formatted by
        /// CompressedFileItem.FormatBytes; with exactly one file the plural s is dropped.
        /// </summary>
        private void UpdateQueueState()
        {
            int count = _fileQueue.Count;
            long totalSize = _fileQueue.Sum(f => f.OriginalSizeBytes);
            _queueHeaderSummary.Text = $"File Queue ({count} file{(count == 1 ? "" : "s")} - Total {CompressedFileItem.FormatBytes(totalSize)})";
            _btnCompressAll.Content = $"Compress All ({count} file{(count == 1 ? "" : "s")})";
            _btnCompressAll.IsEnabled = count > 0 && !_isProcessing;
            _btnClearQueue.IsEnabled = count > 0 && !_isProcessing;
        }

        /// <summary>
        /// Runs one batch: it picks the pending files, reserves a credit for each, compresses them
        /// in order on a background task and stores each result on its item. The finally block puts
        /// the UI back in its idle state and writes the summary, whether the loop ends normally, by
        /// cancel or by an exception.
        /// </summary>
        private async void CompressAll_Click(object sender, RoutedEventArgs e)
        {
            // The Compress button is disabled during a run; this check also stops a second run if
            // the handler is reached while one is still awaiting.
            if (_fileQueue.Count == 0 || _isProcessing) return;

            // Check free/paid quota limit in crosscutting manner
            int pendingCount = _fileQueue.Count(f => f.Status == FileCompressionStatus.Pending);
            // Only Pending items are run, so Completed, Failed and Skipped items are left alone
            // while any Pending item remains. When none remain, every item, including completed
            // ones, is reset and the whole queue is charged again.
            if (pendingCount == 0)
            {
                // Reset everything to pending after previous run
                foreach (var f in _fileQueue)
                {
                    f.Status = FileCompressionStatus.Pending;
                    f.StatusMessage = "Pending";
                }
                pendingCount = _fileQueue.Count;
            }

            // The first check lets a short quota open the upgrade dialog before anything is
            // reserved; TryConsumeCredits then takes the credits, and if it refuses, the run does
            // not start.
            if (!_freeTier.CanConsumeCredits(pendingCount))
            {
                await ShowUpgradeDialog();
                return;
            }

            if (!_freeTier.TryConsumeCredits(pendingCount))
            {
                await ShowUpgradeDialog();
                return;
            }

            // From here until the finally block, the queue cannot be cleared and a second run
            // cannot start.
            _isProcessing = true;
            _cts = new CancellationTokenSource();
            _btnCompressAll.IsEnabled = false;
            _btnClearQueue.IsEnabled = false;
            _btnCancel.Visibility = Visibility.Visible;
            _overallProgressBar.Visibility = Visibility.Visible;
            _overallProgressBar.Value = 0;
            _summaryCard.Visibility = Visibility.Collapsed;

            // Settings are read once, so slider or combo changes made during a run apply only to
            // the next run.
            var options = new CompressionOptions
            {
                Quality = (int)_qualitySlider.Value,
                DownsamplePreset = GetSelectedDownsamplePreset()
            };
            
            // Empty when the same-folder option is chosen.
            string customOutDir = _radioCustomFolder.IsChecked == true ? _customFolderPath : string.Empty;
            
            // The loop walks this copy, so files added by drop or picker during the run are not
            // part of it and stay Pending for the next run.
            var pendingFiles = _fileQueue.Where(f => f.Status == FileCompressionStatus.Pending).ToList();
            int total = pendingFiles.Count;
            int completedCount = 0;
            int failedCount = 0;
            long totalOriginalBytes = 0;
            long totalCompressedBytes = 0;

            try
            {
                for (int i = 0; i < total; i++)
                {
                    // Checked before each file, so a cancel that arrives between files stops
                    // before the next one starts. For example, with 5 files and the cancel seen at
                    // i = 2, 3 credits are refunded and those files stay Pending.
                    if (_cts.Token.IsCancellationRequested)
                    {
                        int remaining = total - i;
                        _freeTier.RefundCredits(remaining);
                        break;
                    }

                    var item = pendingFiles[i];
                    item.Status = FileCompressionStatus.Compressing;
                    
                    // Progress counts the files started before this one: with 4 files, the third
                    // (i = 2) shows 50.
                    _overallProgressText.Text = $"Compressing ({i + 1}/{total}): {item.FileName}...";
                    _overallProgressBar.Value = ((double)i / total) * 100;

                    // Resolve output path
                    string outputPath;
                    // The custom folder is used only when it is set and still exists; otherwise
                    // the output goes beside the source file.
                    if (!string.IsNullOrEmpty(customOutDir) && Directory.Exists(customOutDir))
                    {
                        string baseName = Path.GetFileNameWithoutExtension(item.FilePath);
                        // For example, queued C:\a\report.pdf and D:\b\report.pdf both map to
                        // report_compressed.pdf; the second finds that name on the first item's
                        // OutputPath and moves to "report_compressed (2).pdf", then (3) if that is
                        // also taken. The comparison is only against paths recorded on other queue
                        // items.
                        outputPath = Path.Combine(customOutDir, $"{baseName}_compressed.pdf");
                        // A file named like another queued file gets a numbered output, so neither result is overwritten.
                        for (int n = 2; _fileQueue.Any(f => f != item && f.OutputPath.Equals(outputPath, StringComparison.OrdinalIgnoreCase)); n++)
                            outputPath = Path.Combine(customOutDir, $"{baseName}_compressed ({n}).pdf");
                    }
                    else
                    {
                        // Queue paths are unique, so outputs written into each source file's own
                        // folder cannot collide and no numbering is added in this branch.
                        string dir = Path.GetDirectoryName(item.FilePath)!;
                        string baseName = Path.GetFileNameWithoutExtension(item.FilePath);
                        outputPath = Path.Combine(dir, $"{baseName}_compressed.pdf");
                    }

                    // Recorded before compressing, so the name check for later files in this run
                    // sees it even if this file then fails.
                    item.OutputPath = outputPath;
                    _lastOutputDirectory = Path.GetDirectoryName(outputPath)!;

                    try
                    {
                        // Compression runs on the thread pool so the window stays responsive, and
                        // the await resumes on the UI thread, where the item and the controls
                        // below are updated. The token lets the service stop partway through a
                        // file by throwing OperationCanceledException.
                        var result = await Task.Run(() => _compressionService.Compress(item.FilePath, outputPath, options, _cts.Token));
                        
                        // The service's sizes replace the value read when the file was queued,
                        // including a 0 left by an unreadable file.
                        item.OriginalSizeBytes = result.OriginalBytes;
                        item.CompressedSizeBytes = result.CompressedBytes;
                        item.ImagesProcessed = result.ImagesProcessed;
                        item.ImagesSkipped = result.ImagesSkipped;
                        item.PageCount = result.PageCount;
                        item.Status = FileCompressionStatus.Completed;
                        
                        completedCount++;
                        totalOriginalBytes += result.OriginalBytes;
                        totalCompressedBytes += result.CompressedBytes;
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancel during a file marks that file Skipped and refunds it together
                        // with every unstarted file: with 5 files and i = 1, 4 credits come back.
                        item.Status = FileCompressionStatus.Skipped;
                        item.StatusMessage = "Cancelled";
                        _freeTier.RefundCredits(total - i);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // On failure the loop goes on to the next file; the exception message is
                        // stored on the item and one credit is returned.
                        item.Status = FileCompressionStatus.Failed;
                        item.StatusMessage = ex.Message;
                        failedCount++;
                        // Refund the credit for this failed file
                        _freeTier.RefundCredit();
                    }
                }
            }
            finally
            {
                // Runs on every exit path. The buttons are enabled here, and UpdateQueueState then
                // sets them again from the queue count.
                _isProcessing = false;
                _btnCancel.Visibility = Visibility.Collapsed;
                _overallProgressBar.Value = 100;
                _overallProgressBar.Visibility = Visibility.Collapsed;
                _btnCompressAll.IsEnabled = true;
                _btnClearQueue.IsEnabled = true;
                UpdateQueueState();

                if (completedCount > 0)
                {
                    // For example, 10,000,000 bytes in and 4,000,000 out gives 60% and 6,000,000
                    // bytes saved. A batch that grew shows a negative percentage, while the saved
                    // figure is clamped at 0.
                    double compressionRatio = totalOriginalBytes > 0 
                        ? (100.0 * (1.0 - (double)totalCompressedBytes / totalOriginalBytes)) 
                        : 0;
                    long savedTotalBytes = Math.Max(0, totalOriginalBytes - totalCompressedBytes);

                    _summaryTitle.Text = $"Batch Compression Complete! ({completedCount} file{(completedCount == 1 ? "" : "s")} compressed)";
                    _summaryDetails.Text = $"Original Total: {CompressedFileItem.FormatBytes(totalOriginalBytes)} -> Compressed Total: {CompressedFileItem.FormatBytes(totalCompressedBytes)} ({compressionRatio:0.#}% / {CompressedFileItem.FormatBytes(savedTotalBytes)} saved)";
                    _summaryCard.Visibility = Visibility.Visible;
                    _overallProgressText.Text = $"Completed: {completedCount} compressed, {failedCount} failed.";
                }
                else
                {
                    // Reached when no file completed, either because every attempted file failed
                    // or because the run was cancelled before one finished.
                    _overallProgressText.Text = "Compression operation ended.";
                }
            }
        }

        /// <summary>
        /// Only requests cancellation; the loop and the service react at their next token check,
        /// and the run's finally block resets the UI.
        /// </summary>
        private void CancelCompression_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            _overallProgressText.Text = "Cancelling processing...";
        }

        /// <summary>
        /// Does nothing if no run has set a folder yet or if that folder has since been removed.
        /// </summary>
        private async void OpenOutputFolder()
        {
            if (!string.IsNullOrEmpty(_lastOutputDirectory) && Directory.Exists(_lastOutputDirectory))
            {
                var folder = await StorageFolder.GetFolderFromPathAsync(_lastOutputDirectory);
                await Windows.System.Launcher.LaunchFolderAsync(folder);
            }
        }

        /// <summary>
        /// Builds a content dialog with a phone payment path and a web checkout path that share one
        /// status line. While either request is running, both payment buttons are disabled, so only
        /// one flow is active at a time. ShowAsync returns when the dialog closes, either through
        /// Close or when the phone success path calls Hide.
        /// </summary>
        private async Task ShowUpgradeDialog()
        {
            var contentStack = new StackPanel { Spacing = 12 };
            contentStack.Children.Add(new TextBlock
            {
                Text = "Upgrade to PDF Compressor Pro to unlock premium batch capabilities:",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });

            var feats = new StackPanel { Spacing = 6, Margin = new Thickness(8, 0, 0, 0) };
            feats.Children.Add(new TextBlock { Text = "• Unlimited daily PDF compressions" });
            feats.Children.Add(new TextBlock { Text = "• Unlimited multi-file batch processing" });
            feats.Children.Add(new TextBlock { Text = "• High-resolution DPI downsampling engine" });
            feats.Children.Add(new TextBlock { Text = "• Priority compression speed & performance" });
            contentStack.Children.Add(feats);

            var divider = new Border { Height = 1, Background = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"], Margin = new Thickness(0, 4, 0, 4) };
            contentStack.Children.Add(divider);

            // --- Method 1: M-Pesa Express STK Push ---
            var mpesaTitle = new TextBlock { Text = "Option 1: Pay via M-Pesa Express (Instant STK Push)", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 13 };
            contentStack.Children.Add(mpesaTitle);

            var phoneBox = new TextBox
            {
                Header = "M-Pesa Phone Number",
                PlaceholderText = "e.g. 0712345678 or 254712345678"
            };
            contentStack.Children.Add(phoneBox);

            // Both payment paths write to this one line, and the phone path later reads its text
            // to tell a reported failure from a timeout.
            var statusText = new TextBlock
            {
                Text = "",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"]
            };

            var btnMpesaPay = new Button
            {
                Content = "Pay KES 500 (~$3.99) with M-Pesa",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            contentStack.Children.Add(btnMpesaPay);

            // --- Method 2: IntaSend Web Checkout (Card/International) ---
            var webTitle = new TextBlock { Text = "Option 2: Pay via Card / Web Checkout (International & Cards)", FontWeight = Microsoft.UI.Text.FontWeights.Bold, FontSize = 13, Margin = new Thickness(0,8,0,0) };
            contentStack.Children.Add(webTitle);

            var btnWebPay = new Button
            {
                Content = "Open Web Checkout - KES 500 / $3.99 (Card / M-Pesa)",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // This path only opens the checkout page in the browser; nothing here waits for its
            // outcome, so it never sets Pro.
            btnWebPay.Click += async (s, e) =>
            {
                btnWebPay.IsEnabled = false;
                btnMpesaPay.IsEnabled = false;
                statusText.Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
                statusText.Text = "Creating IntaSend secure web checkout session...";

                // The amount of 500 in KES matches the text on both payment buttons.
                var result = await _intaSendService.CreateWebCheckoutUrlAsync(500m, "KES");
                if (result.Success && !string.IsNullOrEmpty(result.CheckoutUrl))
                {
                    statusText.Text = "Opening secure checkout page in your web browser...";
                    var uri = new Uri(result.CheckoutUrl);
                    await Windows.System.Launcher.LaunchUriAsync(uri);
                }
                else
                {
                    statusText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                    statusText.Text = "Failed to create web checkout: " + (result.ErrorMessage ?? "Unknown error");
                }
                btnWebPay.IsEnabled = true;
                btnMpesaPay.IsEnabled = true;
            };
            contentStack.Children.Add(btnWebPay);
            contentStack.Children.Add(statusText);

            var unlockCheckBox = new CheckBox
            {
                Content = "Unlock Pro Mode for testing (Developer / Reviewer Mode)",
                IsChecked = _freeTier.IsPro,
                Margin = new Thickness(0, 6, 0, 0)
            };
            contentStack.Children.Add(unlockCheckBox);

            var contactText = new TextBlock
            {
                Text = "For enquiries & support: support@helpdesk.example",
                FontSize = 11,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            contentStack.Children.Add(contactText);

            // A ContentDialog in a desktop WinUI window needs XamlRoot to know which window's tree
            // to appear over.
            var dialog = new ContentDialog
            {
                Title = "Unlock PDF Compressor Pro",
                Content = contentStack,
                CloseButtonText = "Close",
                XamlRoot = this.Content.XamlRoot
            };

            // Attached only after the dialog exists, because the success path calls dialog.Hide.
            btnMpesaPay.Click += async (s, e) =>
            {
                btnMpesaPay.IsEnabled = false;
                btnWebPay.IsEnabled = false;
                statusText.Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];
                statusText.Text = "Sending M-Pesa prompt to your phone...";

                // The phone text is passed exactly as typed; it is not checked here.
                var result = await _intaSendService.InitiateMpesaStkPushAsync(phoneBox.Text, 500m, "KES", "PDFCompressor Pro License");
                if (!result.Success)
                {
                    statusText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                    statusText.Text = result.ErrorMessage ?? "Payment initiation failed.";
                    btnMpesaPay.IsEnabled = true;
                    btnWebPay.IsEnabled = true;
                    return;
                }

                statusText.Text = "STK Push prompt sent! Please enter your M-Pesa PIN on your phone to complete payment...";
                
                // Poll for 60 seconds (20 times, every 3s)
                string invoiceId = result.InvoiceId ?? "";
                // Polls up to 20 times at 3-second intervals, about 60 seconds in all, and stops
                // early when the payment completes or fails.
                bool paymentSuccess = false;
                // Without an invoice id there is nothing to poll, so the flow falls straight
                // through to the timeout message.
                if (!string.IsNullOrEmpty(invoiceId))
                {
                    for (int i = 0; i < 20; i++)
                    {
                        await Task.Delay(3000);
                        var statusCheck = await _intaSendService.CheckPaymentStatusAsync(invoiceId);
                        if (statusCheck.IsComplete)
                        {
                            paymentSuccess = true;
                            break;
                        }
                        else if (statusCheck.IsFailed)
                        {
                            statusText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Red);
                            statusText.Text = "Payment failed or cancelled: " + (statusCheck.ErrorMessage ?? "Transaction cancelled");
                            break;
                        }
                    }
                }

                // The "Payment failed" prefix written in the polling loop is what separates a
                // failure from a timeout below; changing that text changes which message is shown.
                if (paymentSuccess)
                {
                    // Sets Pro and ticks the checkbox to match, then waits 1.5 seconds so the
                    // success message can be read before the dialog closes.
                    _freeTier.IsPro = true;
                    unlockCheckBox.IsChecked = true;
                    statusText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Green);
                    statusText.Text = "Payment successful! Pro Unlocked successfully.";
                    await Task.Delay(1500);
                    dialog.Hide();
                }
                else if (!statusText.Text.StartsWith("Payment failed"))
                {
                    // Both buttons are enabled again so the user can retry the phone prompt or
                    // switch to web checkout.
                    statusText.Text = "Waiting timed out or pending. If you completed payment, click Close and re-open to check, or use Web Checkout.";
                    btnMpesaPay.IsEnabled = true;
                    btnWebPay.IsEnabled = true;
                }
            };

            await dialog.ShowAsync();
            if (unlockCheckBox.IsChecked != _freeTier.IsPro)
            {
                _freeTier.IsPro = unlockCheckBox.IsChecked == true;
            }
        }
    }
}
