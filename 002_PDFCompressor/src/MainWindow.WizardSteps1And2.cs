/*
 * Builds the first two wizard pages in code: a requirements card (preset, size limit, page limit,
 * filename, optional password) and a documents card (drop zone, imported-file list, collapsible
 * page manager). Both builders store their controls in window fields that the partial class's
 * handlers and RefreshSourceFilesUI read later. RefreshSourceFilesUI does nothing until the step 2
 * builder has set _sourceItemsStack. Premium actions ask _freeTier when the user clicks and show
 * the upgrade modal when refused.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PDFCompressor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a new panel and replaces the fields it assigns, so calling it twice leaves the
        /// fields pointing at the second set of controls.
        /// </summary>
        private StackPanel CreateStep1Panel()
        {
            var stack = new StackPanel { Spacing = 20 };

            // Colours come from theme resources looked up at build time, so the card follows the
            // app's theme brushes. The step 2 card uses the same setup.
            var card = new Border
            {
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(24)
            };

            var inner = new StackPanel { Spacing = 18 };
            inner.Children.Add(new TextBlock { Text = "Step 1: Choose Portal Requirements", FontSize = 18, FontWeight = FontWeights.Bold });

            inner.Children.Add(new TextBlock { Text = "Portal Requirement Preset:", FontWeight = FontWeights.SemiBold });
            // Items are added in the order of _portalPresets, so combo index i matches
            // _portalPresets[i].
            _presetCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            foreach (var preset in _portalPresets)
            {
                _presetCombo.Items.Add($"{preset.Name} ({preset.Description})");
            }
            // The selection is set before SelectionChanged is subscribed, so the preset handler
            // does not run while the panel is being built.
            _presetCombo.SelectedIndex = 0;
            _presetCombo.SelectionChanged += PresetCombo_SelectionChanged;
            inner.Children.Add(_presetCombo);

            inner.Children.Add(new TextBlock { Text = "Maximum Target File Size Limit:", FontWeight = FontWeights.SemiBold });
            // Star widths split the row 2:1, so the size combo keeps about two thirds of the width
            // even while the custom box in column 1 is collapsed.
            var sizeGrid = new Grid();
            sizeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            sizeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _targetSizeCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 8, 0) };
            // Item order defines each index. For example, SelectedIndex = 2 below selects "2 MB
            // (2048 KB)". The "(Premium)" labels are text only here; this method itself blocks
            // nothing.
            _targetSizeCombo.Items.Add("500 KB (Premium)");
            _targetSizeCombo.Items.Add("1 MB (1024 KB)");
            _targetSizeCombo.Items.Add("2 MB (2048 KB)");
            _targetSizeCombo.Items.Add("5 MB (Premium)");
            _targetSizeCombo.Items.Add("Custom Size (Premium)");
            // As with the preset combo, the default is set before the handler is attached, so
            // TargetSizeCombo_SelectionChanged is not called for it.
            _targetSizeCombo.SelectedIndex = 2;
            _targetSizeCombo.SelectionChanged += TargetSizeCombo_SelectionChanged;

            // Starts collapsed; nothing in this method shows it.
            _customSizeBox = new TextBox
            {
                PlaceholderText = "Size in MB (e.g. 1.5)",
                Visibility = Visibility.Collapsed
            };

            Grid.SetColumn(_targetSizeCombo, 0);
            Grid.SetColumn(_customSizeBox, 1);
            sizeGrid.Children.Add(_targetSizeCombo);
            sizeGrid.Children.Add(_customSizeBox);
            inner.Children.Add(sizeGrid);

            inner.Children.Add(new TextBlock { Text = "Maximum Page Limit:", FontWeight = FontWeights.SemiBold });
            _maxPagesCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            // Index 0 ("No limit") is the default. Indexes 1 to 4 map to 3, 5, 10 and 20 pages in
            // that order.
            _maxPagesCombo.Items.Add("No limit");
            _maxPagesCombo.Items.Add("3 pages");
            _maxPagesCombo.Items.Add("5 pages");
            _maxPagesCombo.Items.Add("10 pages");
            _maxPagesCombo.Items.Add("20 pages");
            _maxPagesCombo.SelectedIndex = 0;
            inner.Children.Add(_maxPagesCombo);

            inner.Children.Add(new TextBlock { Text = "Required File Format:", FontWeight = FontWeights.SemiBold });
            // A read-only display; its value is not kept in a field, so nothing else can read or
            // change it.
            var formatBox = new TextBox { Text = "PDF (.pdf)", IsReadOnly = true };
            inner.Children.Add(formatBox);

            inner.Children.Add(new TextBlock { Text = "Target Filename:", FontWeight = FontWeights.SemiBold });
            _filenameBox = new TextBox { Text = "Application_2026_John_Doe.pdf", PlaceholderText = "e.g. John_Doe_Passport.pdf" };
            inner.Children.Add(_filenameBox);
            // This text only informs the user; no character filtering happens in this method.
            inner.Children.Add(new TextBlock
            {
                Text = "Invalid characters (e.g. \\ / : * ? \" < > |) will be removed automatically to ensure portal acceptance.",
                FontSize = 11,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
            });

            _passwordCheck = new CheckBox { Content = "Protect exported PDF with password (Premium)" };
            _userPasswordBox = new TextBox
            {
                PlaceholderText = "Enter open password",
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 4, 0, 0)
            };

            // The allowance is checked each time the box is ticked, not once at build time. When
            // it is refused, setting IsChecked back to false raises Unchecked, which keeps the
            // password box collapsed.
            _passwordCheck.Checked += (s, e) =>
            {
                if (!_freeTier.IsPasswordProtectionAllowed())
                {
                    _passwordCheck.IsChecked = false;
                    ShowUpgradeModal("🔒 PDF Password protection is a Premium feature. Complete IntaSend payment to unlock.");
                }
                else
                {
                    _userPasswordBox.Visibility = Visibility.Visible;
                }
            };

            // Hides the box without clearing its text, so any password typed earlier stays in
            // _userPasswordBox.
            _passwordCheck.Unchecked += (s, e) =>
            {
                _userPasswordBox.Visibility = Visibility.Collapsed;
            };

            inner.Children.Add(_passwordCheck);
            inner.Children.Add(_userPasswordBox);

            card.Child = inner;
            stack.Children.Add(card);

            return stack;
        }

        private StackPanel CreateStep2Panel()
        {
            var stack = new StackPanel { Spacing = 20 };

            var card = new Border
            {
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(24)
            };

            var inner = new StackPanel { Spacing = 18 };
            inner.Children.Add(new TextBlock { Text = "Step 2: Add Documents & Manage Pages", FontSize = 18, FontWeight = FontWeights.Bold });

            // AllowDrop must be true or the DragOver and Drop handlers attached below are never
            // raised for this border.
            _dropBorder = new Border
            {
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"],
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"],
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(24),
                AllowDrop = true
            };
            _dropBorder.DragOver += DropZone_DragOver;
            _dropBorder.DragLeave += DropZone_DragLeave;
            _dropBorder.Drop += DropZone_Drop;

            var dropPanel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            dropPanel.Children.Add(new FontIcon { Glyph = "\uE8E5", FontSize = 36, Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"] });
            dropPanel.Children.Add(new TextBlock { Text = "Drag PDFs and images (JPG, PNG, WEBP, BMP) here", FontSize = 15, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });

            var btnStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            var chooseBtn = new Button { Content = "Choose Files...", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
            chooseBtn.Click += BrowseFiles_Click;
            btnStack.Children.Add(chooseBtn);

            var clearBtn = new Button { Content = "Clear All Files" };
            // Empties both the source-file list and the per-page list in one click, so neither is
            // left holding entries from the other's cleared files.
            clearBtn.Click += (s, e) =>
            {
                _sourceFiles.Clear();
                _pageItems.Clear();
            };
            btnStack.Children.Add(clearBtn);

            dropPanel.Children.Add(btnStack);
            _dropBorder.Child = dropPanel;
            inner.Children.Add(_dropBorder);

            inner.Children.Add(new TextBlock { Text = "Imported Files (Use ▲ / ▼ buttons to reorder files):", FontWeight = FontWeights.SemiBold });
            _sourceItemsStack = new StackPanel { Spacing = 6 };
            // With MaxHeight 220, long file lists scroll inside this box instead of stretching the
            // card.
            var sourceScroll = new ScrollViewer
            {
                Content = _sourceItemsStack,
                MaxHeight = 220,
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8)
            };
            inner.Children.Add(sourceScroll);

            _btnTogglePageManager = new Button
            {
                Content = "Show Page Rotation, Deletion & Reordering",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The allowance is asked on every click. When it is refused, only the modal appears
            // and the container's visibility is left unchanged. When it is allowed, each click
            // flips between Visible and Collapsed.
            _btnTogglePageManager.Click += (s, e) =>
            {
                if (!_freeTier.IsPageRotationOrDeletionAllowed())
                {
                    ShowUpgradeModal("🔒 Page rotation, deletion, and page reordering require Premium. Complete IntaSend payment to unlock.");
                }
                else
                {
                    _pageManagerContainer.Visibility = _pageManagerContainer.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                }
            };
            inner.Children.Add(_btnTogglePageManager);

            // Starts collapsed, so page rows in _pagesItemsStack are only seen after an allowed
            // toggle click.
            _pageManagerContainer = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed };
            _pageManagerContainer.Children.Add(new TextBlock { Text = "Individual Document Pages (Use ↺/↻ to rotate, 🗑 to delete, ◄/► to reorder):", FontWeight = FontWeights.SemiBold });

            _pagesItemsStack = new StackPanel { Spacing = 6 };
            _pageManagerContainer.Children.Add(_pagesItemsStack);

            inner.Children.Add(_pageManagerContainer);

            card.Child = inner;
            stack.Children.Add(card);

            return stack;
        }

        /// <summary>
        /// Rebuilds the whole imported-file list from _sourceFiles rather than updating rows in
        /// place, so it must be called again after any change to _sourceFiles.
        /// </summary>
        private void RefreshSourceFilesUI()
        {
            // _sourceItemsStack is only set by CreateStep2Panel, so calls made before step 2 is
            // built return without doing anything.
            if (_sourceItemsStack == null) return;
            _sourceItemsStack.Children.Clear();

            // An empty list shows a hint row in place of file rows and returns before the loop.
            if (_sourceFiles.Count == 0)
            {
                _sourceItemsStack.Children.Add(new TextBlock
                {
                    Text = "No files imported yet. Click 'Choose Files...' or drag files above.",
                    FontSize = 12,
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"],
                    Margin = new Thickness(10)
                });
                return;
            }

            for (int i = 0; i < _sourceFiles.Count; i++)
            {
                var src = _sourceFiles[i];
                // Each row receives its position and the total. With three files, the rows get (0,
                // 3), (1, 3) and (2, 3).
                var row = CreateSourceItemRow(src, i, _sourceFiles.Count);
                _sourceItemsStack.Children.Add(row);
            }
        }
    }
}
