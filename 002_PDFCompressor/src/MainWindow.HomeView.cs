/*
 * Builds the start screen and the wizard container in code, with no XAML markup. CreateHomeView
 * assembles a centered column with these parts: a banner with an optional logo, title lines and
 * colored feature badges, then a five-icon strip, three workflow cards and a privacy note. Every
 * part takes its look from the app's theme resources. Each workflow card's button calls
 * StartWizardMode with its own arguments, which is how control passes from the home screen into
 * the wizard. CreateWizardView builds all four step panels at once and stores them in the class's
 * fields, leaving only step 1 visible.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;

namespace PDFCompressor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the whole home screen wrapped in a scroll viewer. The content column is capped
        /// at 980 px and centered, so on wide windows it stays a fixed-width block with empty space
        /// on either side. Brushes are looked up by key in Application.Current.Resources and cast,
        /// so each key must resolve to a Brush in the loaded theme dictionaries.
        /// </summary>
        private ScrollViewer CreateHomeView()
        {
            var scroll = new ScrollViewer { Padding = new Thickness(28) };
            var root = new StackPanel { Spacing = 24, MaxWidth = 980, HorizontalAlignment = HorizontalAlignment.Center };

            // The banner is the only card here with a 2 px accent-colored border, which sets it
            // apart from the 1 px stroke borders used by the other cards.
            var bannerCard = new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorSecondaryBrush"],
                BorderBrush = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"],
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(24)
            };

            // Column 0 is Auto-sized for the logo and column 1 takes the rest. When no logo is
            // added, column 0 measures to zero width and the text fills the banner.
            var bannerGrid = new Grid();
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bannerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The logo is read from the Assets folder beside the executable. The existence check
            // means a missing file just leaves the banner without an image instead of an empty
            // image slot.
            string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app_logo.png");
            if (File.Exists(logoPath))
            {
                var logoBorder = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(0, 0, 20, 0)
                };
                // A Uri built from an absolute Windows path is a file URI, which BitmapImage loads
                // directly. The 140 by 140 size is fixed whatever the image's own dimensions.
                var logoImg = new Microsoft.UI.Xaml.Controls.Image
                {
                    Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(logoPath)),
                    Width = 140,
                    Height = 140
                };
                logoBorder.Child = logoImg;
                Grid.SetColumn(logoBorder, 0);
                bannerGrid.Children.Add(logoBorder);
            }

            // Text column: title, accent tagline, wrapped description, then the badge row. They
            // are stacked 8 px apart and centered vertically against the logo.
            var bannerText = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            bannerText.Children.Add(new TextBlock { Text = "SubmitReady PDF", FontSize = 28, FontWeight = Microsoft.UI.Text.FontWeights.Bold });
            bannerText.Children.Add(new TextBlock { Text = "Prepare. Compress. Validate. Submit with Confidence.", FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"] });
            bannerText.Children.Add(new TextBlock { Text = "Easily merge, reorder, rotate, delete pages, rename, and compress documents to exact target file sizes (500 KB, 1 MB, 2 MB, 5 MB, or custom) — privately on your Windows PC.", FontSize = 13, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"], TextWrapping = TextWrapping.Wrap });

            // The seven badges sit in a horizontal StackPanel, which does not wrap, so they stay
            // on one line however narrow the banner becomes.
            var checklistPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            checklistPanel.Children.Add(CreateBadgePill("✓ MERGE", Microsoft.UI.Colors.SeaGreen));
            checklistPanel.Children.Add(CreateBadgePill("✓ REORDER", Microsoft.UI.Colors.DodgerBlue));
            checklistPanel.Children.Add(CreateBadgePill("✓ ROTATE", Microsoft.UI.Colors.DarkOrange));
            checklistPanel.Children.Add(CreateBadgePill("✓ DELETE", Microsoft.UI.Colors.Crimson));
            checklistPanel.Children.Add(CreateBadgePill("✓ COMPRESS", Microsoft.UI.Colors.MediumPurple));
            checklistPanel.Children.Add(CreateBadgePill("✓ RENAME", Microsoft.UI.Colors.Teal));
            checklistPanel.Children.Add(CreateBadgePill("✓ VALIDATE", Microsoft.UI.Colors.ForestGreen));

            bannerText.Children.Add(checklistPanel);
            Grid.SetColumn(bannerText, 1);
            bannerGrid.Children.Add(bannerText);

            bannerCard.Child = bannerGrid;
            root.Children.Add(bannerCard);

            // The icon strip sits between the banner and the workflow prompt.
            var pillsBarCard = CreateFivePillarsBar();
            root.Children.Add(pillsBarCard);

            root.Children.Add(new TextBlock { Text = "Choose your workflow option:", FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });

            // Three equal star columns give each workflow card a third of the width. The left and
            // right margins set below are 0/10, 5/5 and 10/0. This leaves the outer edges flush
            // and makes each gap between cards 15 px (10 + 5 and 5 + 10).
            var optionsGrid = new Grid();
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            optionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Only this card passes true as StartWizardMode's second argument; the other two pass
            // false. The first argument is 0 here and for the merge card, and 1 for the portal
            // card.
            var singleCompressCard = CreateOptionCard(
                iconGlyph: "\uE8A5",
                title: "Compress One PDF",
                description: "Quick single file target-size compression (500 KB, 1 MB, 2 MB, 5 MB, or custom MB target). Free: 3 attempts/month.",
                buttonText: "Compress Single File",
                onClick: () => StartWizardMode(0, true, WorkflowMode.SingleCompress)
            );
            singleCompressCard.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(singleCompressCard, 0);

            var multipleFilesCard = CreateOptionCard(
                iconGlyph: "\uE8B9",
                title: "Prepare Multiple Documents",
                description: "Merge multiple PDFs & images (JPG/PNG), rotate/delete pages, reorder pages, and export as one PDF. Free: 1 attempt/month.",
                buttonText: "Merge & Prepare Files",
                onClick: () => StartWizardMode(0, false, WorkflowMode.MultiplePrep)
            );
            multipleFilesCard.Margin = new Thickness(5, 0, 5, 0);
            Grid.SetColumn(multipleFilesCard, 1);

            // The braces around this lambda change nothing; it is still a parameterless Action
            // like the other two.
            var portalWizardCard = CreateOptionCard(
                iconGlyph: "\uE8F4",
                title: "Create a Portal-Ready File",
                description: "Guided 4-step wizard pre-configured for university, visa, job, or tax portals with automated checklist validation. Free: 1 attempt/month.",
                buttonText: "Launch Portal Wizard",
                onClick: () => { StartWizardMode(1, false, WorkflowMode.PortalWizard); }
            );
            portalWizardCard.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(portalWizardCard, 2);

            // Placement comes from the Grid.SetColumn calls above, not from the order in which the
            // cards are added.
            optionsGrid.Children.Add(singleCompressCard);
            optionsGrid.Children.Add(multipleFilesCard);
            optionsGrid.Children.Add(portalWizardCard);
            root.Children.Add(optionsGrid);

            // Closing privacy note: one centered horizontal row with an icon and a single line of
            // text.
            var trustBar = new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14)
            };
            var trustStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
            trustStack.Children.Add(new FontIcon { Glyph = "\uE9A2", FontSize = 18, Foreground = new SolidColorBrush(Microsoft.UI.Colors.SeaGreen) });
            trustStack.Children.Add(new TextBlock { Text = "🔒 100% Private & Secure — All document merging and compression happen offline on your Windows PC. No cloud uploads.", FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            trustBar.Child = trustStack;
            root.Children.Add(trustBar);

            scroll.Content = root;
            return scroll;
        }

        /// <summary>
        /// Builds a bordered strip of five equally wide columns, each holding a centered icon above
        /// a small bold label. The local function addPillar captures grid, so each call places one
        /// icon-and-label panel in the given column. The column numbers 0 to 4 passed below line up
        /// with the five column definitions.
        /// </summary>
        private Border CreateFivePillarsBar()
        {
            var bar = new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            void addPillar(int col, string glyph, string label, Windows.UI.Color color)
            {
                var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
                panel.Children.Add(new FontIcon { Glyph = glyph, FontSize = 20, Foreground = new SolidColorBrush(color) });
                panel.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.Bold });
                Grid.SetColumn(panel, col);
                grid.Children.Add(panel);
            }

            addPillar(0, "\uE8B9", "PORTAL CHECKLIST", Microsoft.UI.Colors.RoyalBlue);
            addPillar(1, "\uE90F", "PAGE CONTROLS", Microsoft.UI.Colors.SeaGreen);
            addPillar(2, "\uE8A5", "SMART COMPRESSION", Microsoft.UI.Colors.MediumPurple);
            addPillar(3, "\uE73E", "FINAL VALIDATION", Microsoft.UI.Colors.DodgerBlue);
            addPillar(4, "\uE9A2", "PRIVATE & SECURE", Microsoft.UI.Colors.ForestGreen);

            bar.Child = grid;
            return bar;
        }

        /// <summary>
        /// Returns a small rounded pill with white bold 10 pt text on a solid background of the
        /// given color, padded 8 px at the sides and 2 px above and below.
        /// </summary>
        private Border CreateBadgePill(string text, Windows.UI.Color bg)
        {
            return new Border
            {
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White)
                }
            };
        }

        /// <summary>
        /// Builds one workflow card: an accent icon, a bold title, a secondary description and a
        /// full-width accent button. The caller supplies the action and the card keeps no state, so
        /// this one method builds all three cards on the home screen.
        /// </summary>
        private Border CreateOptionCard(string iconGlyph, string title, string description, string buttonText, Action onClick)
        {
            var card = new Border
            {
                Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20)
            };

            var panel = new StackPanel { Spacing = 14 };
            
            panel.Children.Add(new FontIcon { Glyph = iconGlyph, FontSize = 36, Foreground = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"], HorizontalAlignment = HorizontalAlignment.Left });
            panel.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = Microsoft.UI.Text.FontWeights.Bold });
            
            // MinHeight 56 gives every description the same minimum space, so a short description
            // still pushes its button down to at least that depth.
            panel.Children.Add(new TextBlock { Text = description, FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"], TextWrapping = TextWrapping.Wrap, MinHeight = 56 });
            
            var btn = new Button 
            { 
                Content = buttonText, 
                HorizontalAlignment = HorizontalAlignment.Stretch, 
                Style = (Style)Application.Current.Resources["AccentButtonStyle"]
            };
            // The handler ignores sender and event arguments and only runs the supplied action, so
            // the card needs no knowledge of the wizard.
            btn.Click += (s, e) => onClick();
            panel.Children.Add(btn);

            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Builds the wizard's scrollable body with all four step panels created up front and
        /// stacked in order. Steps 2 to 4 start collapsed, so only step 1 shows. The panels are
        /// kept in fields so other methods can change which one is visible without rebuilding them.
        /// This column is capped at 920 px, a little narrower than the home screen's 980.
        /// </summary>
        private ScrollViewer CreateWizardView()
        {
            var scroll = new ScrollViewer { Padding = new Thickness(28) };
            var root = new StackPanel { Spacing = 20, MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Center };

            _step1Panel = CreateStep1Panel();
            root.Children.Add(_step1Panel);

            _step2Panel = CreateStep2Panel();
            _step2Panel.Visibility = Visibility.Collapsed;
            root.Children.Add(_step2Panel);

            _step3Panel = CreateStep3Panel();
            _step3Panel.Visibility = Visibility.Collapsed;
            root.Children.Add(_step3Panel);

            _step4Panel = CreateStep4Panel();
            _step4Panel.Visibility = Visibility.Collapsed;
            root.Children.Add(_step4Panel);

            scroll.Content = root;
            return scroll;
        }
    }
}
