/*
 * Builds a WPF dialog, entirely in code, for choosing the sound used as the bell tone. It shows
 * the active file, rings it through the shared AudioManager, lists audio files found in Audio/Bell
 * folders, and imports a file picked from disk. Every change follows the same order: write
 * BellConfig.BellToneFilePath, call Save, call ReloadBellTone, refresh the display, and rebuild
 * the list where files may have changed. A private MediaPlayer plays files that are not yet
 * applied, and StopAllPreviews silences both it and the AudioManager before a new sound starts.
 * The combo-box style and button helpers are static and non-private, so code outside this dialog
 * can reach them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Markup;
using Microsoft.Win32;

namespace SchoolBellSystem
{
    /// <summary>
    /// The controls that must change after construction are kept as fields. All other controls
    /// exist only as locals inside BuildUI, and the click handlers reach them through closures.
    /// </summary>
    public class BellToneManagerDialog : Window
    {
        /// <summary>
        /// The dialog writes BellToneFilePath here and calls Save after each change. It reads
        /// MasterVolume only for previews.
        /// </summary>
        private BellConfig _config;
        /// <summary>
        /// Plays the real bell and reports the active path. The dialog shows and preselects
        /// whatever GetBellAudioPath returns, not the raw config string.
        /// </summary>
        private AudioManager _audioManager;
        /// <summary>
        /// Kept apart from the AudioManager so a file can be heard before it becomes the bell tone.
        /// It is stopped and closed when the window closes.
        /// </summary>
        private System.Windows.Media.MediaPlayer _previewPlayer;

        /// <summary>
        /// Filled by RefreshActiveToneDisplay. The starting texts are placeholders, and BuildUI
        /// overwrites all three before it returns.
        /// </summary>
        private TextBlock _txtActiveToneName;
        private TextBlock _txtActiveTonePath;
        private TextBlock _txtActiveToneDetails;
        /// <summary>
        /// Each entry is a ComboBoxItem whose Tag holds the file's full path. The Test and Use
        /// buttons read that Tag back.
        /// </summary>
        private ComboBox _cmbAvailableBells;
        private TextBlock _txtBrowseFilePath;
        /// <summary>
        /// The full path chosen in the file dialog. It stays null until a file is picked, and a
        /// later cancelled dialog keeps the previous pick.
        /// </summary>
        private string _selectedImportPath = null;

        /// <summary>
        /// These are assigned in BuildUI after the Browse handler that restyles them. That handler
        /// runs only on a click, after BuildUI has finished.
        /// </summary>
        private Button _btnPreviewBrowse;
        private Button _btnApplyBrowse;
        /// <summary>
        /// Starts collapsed. ShowNotification fills it and makes it visible, and nothing in this
        /// class collapses it again.
        /// </summary>
        private TextBlock _txtNotification;

        /// <summary>
        /// Parsed on the first call to GetDarkComboBoxStyle, then shared by every later caller and
        /// every instance of this dialog.
        /// </summary>
        private static Style _darkComboBoxStyle = null;

        public BellToneManagerDialog(BellConfig config, AudioManager audioManager)
        {
            _config = config;
            _audioManager = audioManager;

            _previewPlayer = new System.Windows.Media.MediaPlayer();

            Title = "School Bell Tone Settings & Sound Manager";
            Width = 690;
            Height = 660;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)); // Slate dark #0f172a
            Foreground = System.Windows.Media.Brushes.White;
            ResizeMode = ResizeMode.NoResize;

            // Closing stops and closes only the preview player, and swallows any error so closing
            // goes ahead. A bell started through the AudioManager is left to the AudioManager.
            this.Closing += (s, e) =>
            {
                try
                {
                    _previewPlayer.Stop();
                    _previewPlayer.Close();
                }
                catch { }
            };

            // Runs last, after the fields above are set, because BuildUI ends by calling
            // RefreshActiveToneDisplay and PopulateAvailableBellsList, which both read
            // _audioManager.
            BuildUI();
        }

        /// <summary>
        /// Returns the cached style after the first call; the first call parses it from the XAML
        /// text. The template replaces the stock ComboBox look with three parts: a ToggleButton
        /// whose IsChecked is two-way bound to IsDropDownOpen, a non-hit-testable ContentPresenter
        /// showing SelectionBoxItem, and a Popup whose StackPanel hosts the items. In the item
        /// template the IsSelected trigger is listed after IsHighlighted, so when both are true the
        /// selected colour wins.
        /// </summary>
        public static Style GetDarkComboBoxStyle()
        {
            if (_darkComboBoxStyle != null) return _darkComboBoxStyle;

            // XamlReader.Parse needs both xmlns declarations to resolve Style, Setter and the x
            // prefix; without them it throws.
            string xml = @"
<Style xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
       xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
       TargetType=""ComboBox"">
    <Setter Property=""Height"" Value=""34"" />
    <Setter Property=""Background"" Value=""#0f172a"" />
    <Setter Property=""Foreground"" Value=""#ffffff"" />
    <Setter Property=""BorderBrush"" Value=""#38bdf8"" />
    <Setter Property=""BorderThickness"" Value=""1.5"" />
    <Setter Property=""FontSize"" Value=""12"" />
    <Setter Property=""FontWeight"" Value=""SemiBold"" />
    <Setter Property=""ItemContainerStyle"">
        <Setter.Value>
            <Style TargetType=""ComboBoxItem"">
                <Setter Property=""Background"" Value=""#1e293b"" />
                <Setter Property=""Foreground"" Value=""#ffffff"" />
                <Setter Property=""FontSize"" Value=""12"" />
                <Setter Property=""FontWeight"" Value=""SemiBold"" />
                <Setter Property=""Padding"" Value=""10,7,10,7"" />
                <Setter Property=""Cursor"" Value=""Hand"" />
                <Setter Property=""Template"">
                    <Setter.Value>
                        <ControlTemplate TargetType=""ComboBoxItem"">
                            <Border Name=""ItemBorder""
                                    Background=""{TemplateBinding Background}""
                                    CornerRadius=""4""
                                    Padding=""{TemplateBinding Padding}""
                                    Margin=""0,1,0,1"">
                                <ContentPresenter VerticalAlignment=""Center"" TextElement.Foreground=""#ffffff"" />
                            </Border>
                            <ControlTemplate.Triggers>
                                <Trigger Property=""IsHighlighted"" Value=""True"">
                                    <Setter TargetName=""ItemBorder"" Property=""Background"" Value=""#0284c7"" />
                                    <Setter Property=""Foreground"" Value=""#ffffff"" />
                                </Trigger>
                                <Trigger Property=""IsSelected"" Value=""True"">
                                    <Setter TargetName=""ItemBorder"" Property=""Background"" Value=""#0ea5e9"" />
                                    <Setter Property=""Foreground"" Value=""#ffffff"" />
                                </Trigger>
                            </ControlTemplate.Triggers>
                        </ControlTemplate>
                    </Setter.Value>
                </Setter>
            </Style>
        </Setter.Value>
    </Setter>
    <Setter Property=""Template"">
        <Setter.Value>
            <ControlTemplate TargetType=""ComboBox"">
                <Grid>
                    <ToggleButton Name=""ToggleButton""
                                  Focusable=""False""
                                  IsChecked=""{Binding Path=IsDropDownOpen, Mode=TwoWay, RelativeSource={RelativeSource TemplatedParent}}""
                                  ClickMode=""Press"">
                        <ToggleButton.Template>
                            <ControlTemplate TargetType=""ToggleButton"">
                                <Border Name=""Border""
                                        Background=""#0f172a""
                                        BorderBrush=""#38bdf8""
                                        BorderThickness=""1.5""
                                        CornerRadius=""6"">
                                    <Grid>
                                        <Grid.ColumnDefinitions>
                                            <ColumnDefinition Width=""*"" />
                                            <ColumnDefinition Width=""30"" />
                                        </Grid.ColumnDefinitions>
                                        <Path Grid.Column=""1""
                                              HorizontalAlignment=""Center""
                                              VerticalAlignment=""Center""
                                              Fill=""#38bdf8""
                                              Data=""M 0 0 L 4 4 L 8 0 Z"" />
                                    </Grid>
                                </Border>
                            </ControlTemplate>
                        </ToggleButton.Template>
                    </ToggleButton>
                    <ContentPresenter Name=""ContentSite""
                                      IsHitTestVisible=""False""
                                      Content=""{TemplateBinding SelectionBoxItem}""
                                      ContentTemplate=""{TemplateBinding SelectionBoxItemTemplate}""
                                      Margin=""12,3,30,3""
                                      VerticalAlignment=""Center""
                                      HorizontalAlignment=""Left""
                                      TextElement.Foreground=""#ffffff""
                                      TextElement.FontWeight=""Bold""
                                      TextElement.FontSize=""12.5"" />
                    <Popup Name=""Popup""
                           Placement=""Bottom""
                           IsOpen=""{TemplateBinding IsDropDownOpen}""
                           AllowsTransparency=""True""
                           Focusable=""False""
                           PopupAnimation=""Slide"">
                        <Grid Name=""DropDown""
                              SnapsToDevicePixels=""True""
                              MinWidth=""{TemplateBinding ActualWidth}""
                              MaxHeight=""{TemplateBinding MaxDropDownHeight}"">
                            <Border Name=""DropDownBorder""
                                    Background=""#1e293b""
                                    BorderBrush=""#38bdf8""
                                    BorderThickness=""1.5""
                                    CornerRadius=""6""
                                    Margin=""0,2,0,0"">
                                <ScrollViewer Margin=""4,6,4,6"" SnapsToDevicePixels=""True"">
                                    <StackPanel IsItemsHost=""True"" KeyboardNavigation.DirectionalNavigation=""Contained"" />
                                </ScrollViewer>
                            </Border>
                        </Grid>
                    </Popup>
                </Grid>
            </ControlTemplate>
        </Setter.Value>
    </Setter>
</Style>";

            // The style is cached before it is returned, so later calls skip parsing. If parsing
            // throws, the cache stays null and the next call tries again.
            _darkComboBoxStyle = (Style)System.Windows.Markup.XamlReader.Parse(xml);
            return _darkComboBoxStyle;
        }

        /// <summary>
        /// A white-on-colour styled button spaced for a row of buttons, as the other dialogs use.
        /// </summary>
        internal static Button CreateRowButton(string content, System.Windows.Media.Color bgColor, int width = 0)
        {
            // White text, default height 34, and a width of 0, so the button sizes to its content
            // unless a width is passed.
            var btn = CreateStyledButton(content, bgColor, System.Windows.Media.Colors.White, width);
            // Only the left side gets a margin, so buttons placed one after another in a
            // horizontal row get an 8-unit gap between them.
            btn.Margin = new Thickness(8, 0, 0, 0);
            return btn;
        }

        /// <summary>
        /// Builds a button whose whole look comes from a ControlTemplate made in code: a rounded
        /// Border bound to the button's Background, BorderBrush, BorderThickness and Foreground,
        /// holding a centred ContentPresenter. A width or height of 0 or less leaves that size to
        /// layout. The hover colour is the background with each channel raised by 25 and capped at
        /// 255.
        /// </summary>
        internal static Button CreateStyledButton(string content, System.Windows.Media.Color bgColor, System.Windows.Media.Color fgColor, int width = 0, int height = 34, double fontSize = 11, bool isBold = true)
        {
            var btn = new Button
            {
                Content = content,
                Background = new SolidColorBrush(bgColor),
                Foreground = new SolidColorBrush(fgColor),
                FontSize = fontSize,
                FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(12, 6, 12, 6)
            };

            if (width > 0) btn.Width = width;
            // Height defaults to 34. Passing 0 leaves the button at the height its content needs.
            if (height > 0) btn.Height = height;

            // A custom template replaces the default button chrome, so only the properties bound
            // below affect how the button looks.
            var tmpl = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            // The hover trigger's Setter targets this Border by this name.
            border.Name = "ButtonBorder";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            // The attached TextElement.Foreground on the Border passes the button's Foreground
            // down to text inside the content.
            border.SetValue(TextElement.ForegroundProperty, new TemplateBindingExtension(Button.ForegroundProperty));

            var content_presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            content_presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content_presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The button's Padding becomes the presenter's margin, which gives the 12,6 inner
            // spacing inside the rounded border.
            content_presenter.SetValue(ContentPresenter.MarginProperty, new TemplateBindingExtension(Button.PaddingProperty));

            border.AppendChild(content_presenter);
            tmpl.VisualTree = border;

            // Each channel is raised by 25 and capped at 255 before the byte cast. Example:
            // background (5,150,105) gives a hover of (30,175,130). A channel of 240 gives 255
            // instead of wrapping to 9.
            byte r = (byte)Math.Min(255, bgColor.R + 25);
            byte g = (byte)Math.Min(255, bgColor.G + 25);
            byte b = (byte)Math.Min(255, bgColor.B + 25);

            // The template has one trigger, for mouse-over. Pressed and disabled states keep the
            // normal look.
            var trigger = new Trigger
            {
                Property = UIElement.IsMouseOverProperty,
                Value = true
            };
            // The trigger sets the border's Background, which outranks its template binding to
            // the Button's local Background; the border follows the Button again when the mouse
            // leaves.
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)), "ButtonBorder"));
            tmpl.Triggers.Add(trigger);

            btn.Template = tmpl;
            return btn;
        }

        /// <summary>
        /// Builds the visual tree and wires every click handler as a closure over locals and
        /// fields. The grid has three rows: a header with the notification banner, a star-sized
        /// middle row with a ScrollViewer so the three sections scroll inside the fixed 660-unit
        /// window, and a footer of buttons. It ends by filling the active-tone panel and the file
        /// list.
        /// </summary>
        private void BuildUI()
        {
            var mainGrid = new Grid { Margin = new Thickness(22) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header & Notification
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Scrollable control area
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Footer buttons

            // 1. Header
            var headerStack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            var headerTitleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            headerTitleRow.Children.Add(new TextBlock
            {
                Text = "🔔",
                FontSize = 26,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            });

            var titlesStack = new StackPanel();
            titlesStack.Children.Add(new TextBlock
            {
                Text = "SCHOOL BELL TONE & SOUND MANAGER",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(241, 245, 249))
            });
            titlesStack.Children.Add(new TextBlock
            {
                Text = "Configure, preview, and update the default bell chime sound for all school bell routines.",
                FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184))
            });

            headerTitleRow.Children.Add(titlesStack);
            headerStack.Children.Add(headerTitleRow);

            // Created once here and reused by every ShowNotification call. Its starting colours
            // match the success colours used there.
            _txtNotification = new TextBlock
            {
                Text = "",
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153)),
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 16, 185, 129)),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };
            headerStack.Children.Add(_txtNotification);
            Grid.SetRow(headerStack, 0);
            mainGrid.Children.Add(headerStack);

            // 2. Scrollable Content Area
            var scrollContainer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Margin = new Thickness(0, 0, 0, 12)
            };
            var contentStack = new StackPanel();

            // Section 1: Active Bell Display & Test Controls
            var activeSectionBorder = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59)), // Slate #1e293b
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)), // Slate #334155
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14)
            };

            var activeSP = new StackPanel();
            var headerRowActive = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            headerRowActive.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRowActive.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var txtActiveTitle = new TextBlock
            {
                Text = "CURRENT ACTIVE BELL CHIME",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                VerticalAlignment = VerticalAlignment.Center
            };
            var badge = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 16, 185, 129)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock
                {
                    Text = "🟢 Active Sound",
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153))
                }
            };
            Grid.SetColumn(txtActiveTitle, 0);
            Grid.SetColumn(badge, 1);
            headerRowActive.Children.Add(txtActiveTitle);
            headerRowActive.Children.Add(badge);
            activeSP.Children.Add(headerRowActive);

            var infoGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var iconText = new TextBlock
            {
                Text = "🔔",
                FontSize = 32,
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _txtActiveToneName = new TextBlock
            {
                Text = "Bell1.wav",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248))
            };
            _txtActiveTonePath = new TextBlock
            {
                Text = "Loading path...",
                FontSize = 11,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 2)
            };
            _txtActiveToneDetails = new TextBlock
            {
                Text = "Format: WAV  |  Status: Ready",
                FontSize = 10,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184))
            };
            textStack.Children.Add(_txtActiveToneName);
            textStack.Children.Add(_txtActiveTonePath);
            textStack.Children.Add(_txtActiveToneDetails);

            Grid.SetColumn(iconText, 0);
            Grid.SetColumn(textStack, 1);
            infoGrid.Children.Add(iconText);
            infoGrid.Children.Add(textStack);
            activeSP.Children.Add(infoGrid);

            // Play Controls Row inside Active Chime Box
            var playControlsWrap = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // The three ring buttons share one pattern: stop anything playing, ask the
            // AudioManager to ring with a callback that reports completion, then show the ringing
            // message. The -999.0 argument is passed unchanged to each ring call.
            var btnPlayOnce = CreateStyledButton("▶ Ring Single Bell", System.Windows.Media.Color.FromRgb(5, 150, 105), System.Windows.Media.Colors.White, 0, 32, 11, true);
            btnPlayOnce.Margin = new Thickness(0, 0, 8, 4);
            btnPlayOnce.ToolTip = "Test ringing the current bell sound once";
            btnPlayOnce.Click += (s, e) =>
            {
                // Stopping first keeps a preview or an earlier ring from overlapping the new one.
                StopAllPreviews();
                _audioManager.RingBellOnce(() =>
                {
                    ShowNotification("✓ Single bell preview finished.", true);
                }, -999.0);
                // Shown after RingBellOnce returns. The callback's finished message replaces it
                // whenever the AudioManager invokes that callback.
                ShowNotification("🔔 Ringing Single Bell chime preview...", true);
            };

            var btnPlayTwice = CreateStyledButton("▶▶ Ring Double Bell", System.Windows.Media.Color.FromRgb(2, 132, 199), System.Windows.Media.Colors.White, 0, 32, 11, true);
            btnPlayTwice.Margin = new Thickness(0, 0, 8, 4);
            btnPlayTwice.ToolTip = "Test ringing the current bell sound twice with interval pause";
            btnPlayTwice.Click += (s, e) =>
            {
                StopAllPreviews();
                _audioManager.RingBellTwice(() =>
                {
                    ShowNotification("✓ Double bell preview finished.", true);
                }, -999.0);
                ShowNotification("🔔 Ringing Double Bell chime preview...", true);
            };

            var btnPlayTriple = CreateStyledButton("▶▶▶ Ring Triple Bell", System.Windows.Media.Color.FromRgb(79, 70, 229), System.Windows.Media.Colors.White, 0, 32, 11, true);
            btnPlayTriple.Margin = new Thickness(0, 0, 8, 4);
            btnPlayTriple.ToolTip = "Test ringing the current bell sound three times";
            btnPlayTriple.Click += (s, e) =>
            {
                StopAllPreviews();
                _audioManager.RingBellTriple(() =>
                {
                    ShowNotification("✓ Triple bell preview finished.", true);
                }, -999.0);
                ShowNotification("🔔 Ringing Triple Bell chime preview...", true);
            };

            var btnStopAll = CreateStyledButton("⏹ Stop", System.Windows.Media.Color.FromRgb(220, 38, 38), System.Windows.Media.Colors.White, 0, 32, 11, true);
            btnStopAll.Margin = new Thickness(0, 0, 8, 4);
            btnStopAll.ToolTip = "Immediately stop bell ringing";
            btnStopAll.Click += (s, e) =>
            {
                // Stops both players, so this also silences a file preview started from the lower
                // sections.
                StopAllPreviews();
                ShowNotification("Playback stopped.", false);
            };

            playControlsWrap.Children.Add(btnPlayOnce);
            playControlsWrap.Children.Add(btnPlayTwice);
            playControlsWrap.Children.Add(btnPlayTriple);
            playControlsWrap.Children.Add(btnStopAll);
            activeSP.Children.Add(playControlsWrap);

            activeSectionBorder.Child = activeSP;
            contentStack.Children.Add(activeSectionBorder);

            // Section 2: Switch from Sounds in Audio/Bell/ folder
            var gridSectionBorder = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59)), // Slate #1e293b
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)), // Slate #334155
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14)
            };
            var selectionSP = new StackPanel();
            selectionSP.Children.Add(new TextBlock
            {
                Text = "SWITCH FROM SOUNDS IN AUDIO/BELL/ FOLDER:",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(0, 0, 0, 4)
            });
            selectionSP.Children.Add(new TextBlock
            {
                Text = "Choose any audio file already stored in your school's Audio/Bell directory:",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var selectionGrid = new Grid();
            selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Columns 1 and 3 are fixed 8-unit gaps. The combo box takes the star column, and the
            // two buttons keep their fixed widths of 85 and 145.
            selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            selectionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Uses the shared cached style. PopulateAvailableBellsList fills the list at the end
            // of BuildUI.
            _cmbAvailableBells = new ComboBox { Style = GetDarkComboBoxStyle() };

            var btnPreviewSelected = CreateStyledButton("▶ Test", System.Windows.Media.Color.FromRgb(217, 119, 6), System.Windows.Media.Colors.White, 85, 34, 11.5, true);
            btnPreviewSelected.ToolTip = "Listen to the selected bell sound";
            btnPreviewSelected.Click += (s, e) =>
            {
                // SelectedItem is null when the list is empty, and Tag must hold a string. Failing
                // either check leads to the warning message.
                var selectedItem = _cmbAvailableBells.SelectedItem as ComboBoxItem;
                if (selectedItem != null && selectedItem.Tag is string path)
                {
                    PreviewAudioFile(path);
                }
                else
                {
                    ShowNotification("Please select an audio item from the list first.", false);
                }
            };

            var btnApplySelected = CreateStyledButton("✓ Use This Sound", System.Windows.Media.Color.FromRgb(5, 150, 105), System.Windows.Media.Colors.White, 145, 34, 11.5, true);
            btnApplySelected.ToolTip = "Set the selected file as active school bell sound";
            btnApplySelected.Click += (s, e) =>
            {
                // Unlike Test, this shows nothing when no item is selected. Only the file name is
                // taken from the full Tag path, and the config always gets the form
                // Audio\Bell\name. The stored value therefore does not record whether the item
                // came from the base-directory folder or the working-directory folder.
                var selectedItem = _cmbAvailableBells.SelectedItem as ComboBoxItem;
                if (selectedItem != null && selectedItem.Tag is string path)
                {
                    string fileName = System.IO.Path.GetFileName(path);
                    _config.BellToneFilePath = "Audio\\Bell\\" + fileName;
                    _config.Save();
                    // The config is saved before the reload, so the stored value and the loaded
                    // tone agree. The list is not rebuilt because no file was added.
                    _audioManager.ReloadBellTone(_config.BellToneFilePath);

                    // Redisplays the path the AudioManager now reports. If that path does not
                    // resolve to an existing file, the not-found text appears.
                    RefreshActiveToneDisplay();
                    ShowNotification("✓ System Bell Tone switched to: " + fileName, true);
                }
            };

            Grid.SetColumn(_cmbAvailableBells, 0);
            Grid.SetColumn(btnPreviewSelected, 2);
            Grid.SetColumn(btnApplySelected, 4);
            selectionGrid.Children.Add(_cmbAvailableBells);
            selectionGrid.Children.Add(btnPreviewSelected);
            selectionGrid.Children.Add(btnApplySelected);

            selectionSP.Children.Add(selectionGrid);
            gridSectionBorder.Child = selectionSP;
            contentStack.Children.Add(gridSectionBorder);

            // Section 3: Browse External File
            var importSectionBorder = new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59)), // Slate #1e293b
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)), // Slate #334155
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var browseSP = new StackPanel();
            browseSP.Children.Add(new TextBlock
            {
                Text = "IMPORT / SELECT NEW BELL SOUND FROM COMPUTER:",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(0, 0, 0, 4)
            });
            browseSP.Children.Add(new TextBlock
            {
                Text = "Select any audio file (.mp3, .wav, .wma, .aac, .m4a) from your computer to set as your school bell tone:",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var filePickerRow = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            filePickerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            filePickerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            filePickerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The fixed height of 34 matches the default button height, so the path box lines up
            // with the Browse button.
            var pathBg = new Border
            {
                Height = 34,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42)), // Slate dark #0f172a
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)), // #475569
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 0, 10, 0)
            };
            // Character-ellipsis trimming keeps a long path on one line inside the box.
            _txtBrowseFilePath = new TextBlock
            {
                Text = "Click 'Browse File...' to select an audio file (.mp3, .wav, .wma, .aac, .m4a)",
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184)),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            pathBg.Child = _txtBrowseFilePath;

            var btnBrowse = CreateStyledButton("📁 Browse File...", System.Windows.Media.Color.FromRgb(8, 145, 178), System.Windows.Media.Colors.White, 130, 34, 11, true);
            btnBrowse.ToolTip = "Choose audio file from your hard drive or USB";
            btnBrowse.Click += (s, e) =>
            {
                // The filter's second entry allows any file, so a pick is not limited to the five
                // listed audio extensions.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Select New School Bell Sound File",
                    Filter = "Audio Files (*.mp3;*.wav;*.wma;*.aac;*.m4a)|*.mp3;*.wav;*.wma;*.aac;*.m4a|All Files (*.*)|*.*"
                };

                // ShowDialog returns bool?, so comparing with true treats both false and null as
                // cancel. A cancel keeps any earlier selection.
                if (dlg.ShowDialog() == true)
                {
                    // This only records the choice. Nothing is copied or saved until Set as School
                    // Bell Tone is clicked.
                    _selectedImportPath = dlg.FileName;
                    _txtBrowseFilePath.Text = dlg.FileName;
                    _txtBrowseFilePath.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(56, 189, 248));
                    _txtBrowseFilePath.FontWeight = FontWeights.SemiBold;

                    // Sets the two action buttons to the same background colours they were created
                    // with, with white text.
                    _btnPreviewBrowse.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(217, 119, 6));
                    _btnPreviewBrowse.Foreground = System.Windows.Media.Brushes.White;
                    _btnApplyBrowse.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(5, 150, 105));
                    _btnApplyBrowse.Foreground = System.Windows.Media.Brushes.White;

                    ShowNotification("Selected file: " + System.IO.Path.GetFileName(dlg.FileName) + ". Click 'Preview Sound' or 'Set as School Bell Tone'.", true);
                }
            };

            Grid.SetColumn(pathBg, 0);
            Grid.SetColumn(btnBrowse, 2);
            filePickerRow.Children.Add(pathBg);
            filePickerRow.Children.Add(btnBrowse);

            browseSP.Children.Add(filePickerRow);

            var actionRow = new StackPanel { Orientation = Orientation.Horizontal };
            _btnPreviewBrowse = CreateStyledButton("▶ Preview Sound", System.Windows.Media.Color.FromRgb(217, 119, 6), System.Windows.Media.Colors.White, 0, 34, 11.5, true);
            _btnPreviewBrowse.Margin = new Thickness(0, 0, 10, 0);
            _btnPreviewBrowse.ToolTip = "Hear this audio before applying it as your bell tone";
            _btnPreviewBrowse.Click += (s, e) =>
            {
                // Existence is checked at click time because the file may have been moved or
                // deleted since it was picked.
                if (!string.IsNullOrEmpty(_selectedImportPath) && System.IO.File.Exists(_selectedImportPath))
                {
                    PreviewAudioFile(_selectedImportPath);
                }
                else
                {
                    ShowNotification("Please click 'Browse File...' first to select an audio file.", false);
                }
            };

            _btnApplyBrowse = CreateStyledButton("💾 Set as School Bell Tone", System.Windows.Media.Color.FromRgb(5, 150, 105), System.Windows.Media.Colors.White, 0, 34, 11.5, true);
            _btnApplyBrowse.ToolTip = "Copy and save this sound file as your official school bell tone";
            _btnApplyBrowse.Click += (s, e) =>
            {
                // Warns with a modal box rather than the banner, and returns before any state
                // changes.
                if (string.IsNullOrEmpty(_selectedImportPath) || !System.IO.File.Exists(_selectedImportPath))
                {
                    MessageBox.Show("Please click 'Browse File...' to choose an audio file first.", "No File Selected", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Both players are stopped before the copy, so nothing is sounding while the bell
                // tone changes.
                StopAllPreviews();
                string sourcePath = _selectedImportPath;
                string fileName = System.IO.Path.GetFileName(sourcePath);
                // The copy goes to Audio\Bell under the application base directory, which is the
                // first folder PopulateAvailableBellsList scans.
                string targetDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Bell");

                if (!System.IO.Directory.Exists(targetDir))
                {
                    // A failure to create the folder is ignored here. The copy below then throws,
                    // and the catch stores the source path instead.
                    try { System.IO.Directory.CreateDirectory(targetDir); } catch { }
                }

                string targetPath = System.IO.Path.Combine(targetDir, fileName);

                try
                {
                    // Skips the copy when the picked file already is the target, because copying a
                    // file onto itself throws and would fall into the fallback. Example: picking
                    // ding.wav from the base-directory bell folder leaves it in place and still
                    // stores Audio\Bell\ding.wav.
                    if (!string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Overwrite is true, so a file of the same name already in the bell folder
                        // is replaced.
                        System.IO.File.Copy(sourcePath, targetPath, true);
                    }

                    // Example: a file chime.mp3 picked from anywhere else is copied into the bell
                    // folder and stored as Audio\Bell\chime.mp3.
                    _config.BellToneFilePath = "Audio\\Bell\\" + fileName;
                }
                catch
                {
                    // If the copy or folder step throws, the absolute source path is stored
                    // instead. The tone then plays from its original place for as long as that
                    // file remains there.
                    _config.BellToneFilePath = sourcePath;
                }

                // Save and reload run on both branches. The list is rebuilt so a newly copied file
                // appears and is selected by its file name.
                _config.Save();
                _audioManager.ReloadBellTone(_config.BellToneFilePath);

                RefreshActiveToneDisplay();
                PopulateAvailableBellsList();

                ShowNotification("✓ Success! School Bell Tone updated to " + fileName, true);

                MessageBox.Show(string.Format(
                    "School Bell Tone successfully updated to '{0}'.\n\nAll automated schedule bells (Single, Double, Triple) and custom routines will now use this sound.",
                    fileName), "Bell Tone Updated", MessageBoxButton.OK, MessageBoxImage.Information);
            };

            actionRow.Children.Add(_btnPreviewBrowse);
            actionRow.Children.Add(_btnApplyBrowse);
            browseSP.Children.Add(actionRow);

            importSectionBorder.Child = browseSP;
            contentStack.Children.Add(importSectionBorder);

            scrollContainer.Content = contentStack;
            Grid.SetRow(scrollContainer, 1);
            mainGrid.Children.Add(scrollContainer);

            // 3. Footer
            var footerRow = new Grid();
            footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var leftButtonsPanel = new StackPanel { Orientation = Orientation.Horizontal };
            var btnRestoreDefault = CreateStyledButton("↺ Restore Default (Bell1.wav)", System.Windows.Media.Color.FromRgb(51, 65, 85), System.Windows.Media.Colors.White, 0, 32, 10.5, true);
            // The border brush and thickness show only because CreateStyledButton's template binds
            // them to its Border.
            btnRestoreDefault.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
            btnRestoreDefault.BorderThickness = new Thickness(1);
            btnRestoreDefault.Margin = new Thickness(0, 0, 8, 0);
            btnRestoreDefault.ToolTip = "Revert back to default school bell chime (Bell1.wav)";
            btnRestoreDefault.Click += (s, e) =>
            {
                // Four candidates are tried in order: Bell1.wav under the base directory, then
                // under the working directory, then bell.wav under each; the first that exists
                // wins. Example: if only bell.wav in the working-directory folder exists, the
                // fourth path is used.
                string defaultPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Bell", "Bell1.wav");
                if (!System.IO.File.Exists(defaultPath))
                    defaultPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Audio", "Bell", "Bell1.wav");
                if (!System.IO.File.Exists(defaultPath))
                    defaultPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Bell", "bell.wav");
                if (!System.IO.File.Exists(defaultPath))
                    defaultPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Audio", "Bell", "bell.wav");

                if (System.IO.File.Exists(defaultPath))
                {
                    string fileName = System.IO.Path.GetFileName(defaultPath);
                    // Only the file name is kept, so the stored value is Audio\Bell\Bell1.wav or
                    // Audio\Bell\bell.wav, whichever folder held the file.
                    _config.BellToneFilePath = "Audio\\Bell\\" + fileName;
                    _config.Save();
                    _audioManager.ReloadBellTone(_config.BellToneFilePath);
                    RefreshActiveToneDisplay();
                    PopulateAvailableBellsList();
                    ShowNotification("✓ Restored default bell sound (" + fileName + ").", true);
                }
                else
                {
                    // When no default file exists anywhere, the config still gets the relative
                    // Bell1.wav path, but ReloadBellTone receives null rather than that path.
                    _config.BellToneFilePath = "Audio\\Bell\\Bell1.wav";
                    _config.Save();
                    _audioManager.ReloadBellTone(null);
                    RefreshActiveToneDisplay();
                    PopulateAvailableBellsList();
                    ShowNotification("✓ Reset to default bell audio search.", true);
                }
            };

            var btnOpenFolder = CreateStyledButton("📂 Open Bell Folder", System.Windows.Media.Color.FromRgb(51, 65, 85), System.Windows.Media.Colors.White, 0, 32, 10.5, true);
            btnOpenFolder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
            btnOpenFolder.BorderThickness = new Thickness(1);
            btnOpenFolder.ToolTip = "Open Audio/Bell folder in Windows Explorer";
            btnOpenFolder.Click += (s, e) =>
            {
                try
                {
                    // Creates the folder first so Explorer opens an existing location. Any error,
                    // including a failed launch, is swallowed, so the click then does nothing
                    // visible.
                    string folderPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Bell");
                    if (!System.IO.Directory.Exists(folderPath)) System.IO.Directory.CreateDirectory(folderPath);
                    // Starts explorer.exe with the folder path as its argument.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", folderPath) { UseShellExecute = true });
                }
                catch { }
            };

            leftButtonsPanel.Children.Add(btnRestoreDefault);
            leftButtonsPanel.Children.Add(btnOpenFolder);

            var btnClose = CreateStyledButton("Close", System.Windows.Media.Color.FromRgb(71, 85, 105), System.Windows.Media.Colors.White, 90, 32, 11, true);
            btnClose.Click += (s, e) =>
            {
                // Close raises Closing, whose handler stops and closes the preview player.
                this.Close();
            };

            Grid.SetColumn(leftButtonsPanel, 0);
            Grid.SetColumn(btnClose, 1);
            footerRow.Children.Add(leftButtonsPanel);
            footerRow.Children.Add(btnClose);

            Grid.SetRow(footerRow, 2);
            mainGrid.Children.Add(footerRow);

            this.Content = mainGrid;

            // These two calls need every control above to exist, so they run only after the tree
            // is built.
            RefreshActiveToneDisplay();
            PopulateAvailableBellsList();
        }

        /// <summary>
        /// Reads the path from the AudioManager rather than the config, and uses it only if the
        /// file exists on disk right now. The details line shows the extension upper-cased without
        /// its dot, and the size in KB to one decimal place. Example: a 45,056-byte ring.wav shows
        /// WAV and 44.0 KB.
        /// </summary>
        private void RefreshActiveToneDisplay()
        {
            string activePath = _audioManager.GetBellAudioPath();
            // A null or empty path and a path to a missing file both lead to the not-found text.
            if (!string.IsNullOrEmpty(activePath) && System.IO.File.Exists(activePath))
            {
                var fileInfo = new System.IO.FileInfo(activePath);
                _txtActiveToneName.Text = fileInfo.Name;
                _txtActiveTonePath.Text = activePath;
                _txtActiveToneDetails.Text = string.Format("Format: {0} Audio  |  File Size: {1:F1} KB  |  Status: 🟢 Ready",
                    fileInfo.Extension.TrimStart('.').ToUpper(),
                    fileInfo.Length / 1024.0);
            }
            else
            {
                _txtActiveToneName.Text = "No Bell File Found!";
                _txtActiveTonePath.Text = "Please select or import a bell audio file.";
                _txtActiveToneDetails.Text = "Status: ⚠️ Using fallback PC beep until an audio file is set.";
            }
        }

        /// <summary>
        /// Rebuilds the combo box from scratch. It takes audio files from the base-directory bell
        /// folder, then from the working-directory bell folder when that is a different path. A
        /// base-directory file hides any working-directory file of the same name. Bell1.wav sorts
        /// first and the rest by name. The item whose file name matches the active path is
        /// selected, otherwise the first item.
        /// </summary>
        private void PopulateAvailableBellsList()
        {
            // Clearing the items also clears the selection, so the selection is set again at the
            // end.
            _cmbAvailableBells.Items.Clear();

            string bellDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Bell");
            var files = new List<string>();

            if (System.IO.Directory.Exists(bellDir))
            {
                // GetFiles with *.* returns every file, and the Where keeps only the five audio
                // extensions, ignoring case. Example: Ring.WAV is kept and notes.txt is dropped.
                files.AddRange(System.IO.Directory.GetFiles(bellDir, "*.*")
                    .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase)));
            }

            string cwdBellDir = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "Audio", "Bell");
            // The two paths are compared as strings ignoring case, so when the working directory
            // is the base directory the same folder is not scanned twice.
            if (System.IO.Directory.Exists(cwdBellDir) && !string.Equals(cwdBellDir, bellDir, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var f in System.IO.Directory.GetFiles(cwdBellDir, "*.*")
                    .Where(f => f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".wma", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                                f.EndsWith(".aac", StringComparison.OrdinalIgnoreCase)))
                {
                    // Names are compared without their folders and ignoring case. Example: a
                    // base-directory ding.wav hides a working-directory DING.WAV.
                    if (!files.Any(x => string.Equals(System.IO.Path.GetFileName(x), System.IO.Path.GetFileName(f), StringComparison.OrdinalIgnoreCase)))
                    {
                        files.Add(f);
                    }
                }
            }

            string currentActivePath = _audioManager.GetBellAudioPath();
            ComboBoxItem selectedComboItem = null;

            // OrderByDescending on a bool puts true first, so Bell1.wav in any case comes first,
            // then the rest by name ignoring case. Example: chime.mp3, Bell1.wav, alarm.wav
            // becomes Bell1.wav, alarm.wav, chime.mp3.
            files = files.OrderByDescending(f => string.Equals(System.IO.Path.GetFileName(f), "Bell1.wav", StringComparison.OrdinalIgnoreCase))
                         .ThenBy(f => System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                         .ToList();

            foreach (string file in files)
            {
                string fileName = System.IO.Path.GetFileName(file);
                // Content is the visible label. Tag keeps the full path that the Test and Use
                // buttons read back.
                var item = new ComboBoxItem
                {
                    Content = string.Format("🔔 {0}", fileName),
                    Tag = file
                };
                _cmbAvailableBells.Items.Add(item);

                // Matched by file name only, so an active file outside both folders still selects
                // a listed file that has the same name.
                if (!string.IsNullOrEmpty(currentActivePath) &&
                    string.Equals(System.IO.Path.GetFileName(currentActivePath), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    selectedComboItem = item;
                }
            }

            if (selectedComboItem != null)
            {
                _cmbAvailableBells.SelectedItem = selectedComboItem;
            }
            else if (_cmbAvailableBells.Items.Count > 0)
            {
                // With no match, the first item is selected, which is Bell1.wav when that file is
                // present. An empty list leaves nothing selected.
                _cmbAvailableBells.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Plays a file through the dialog's own player at the config's MasterVolume, after
        /// stopping anything else. The Uri is built as absolute, so a relative path throws and
        /// reaches the catch, which shows the exception message in red. The paths passed from the
        /// list and the file dialog are full paths.
        /// </summary>
        private void PreviewAudioFile(string filePath)
        {
            try
            {
                StopAllPreviews();
                _previewPlayer.Open(new Uri(filePath, UriKind.Absolute));
                // MediaPlayer.Volume takes a value from 0 to 1. MasterVolume is passed in without
                // scaling.
                _previewPlayer.Volume = _config.MasterVolume;
                _previewPlayer.Play();
                ShowNotification("▶ Previewing: " + System.IO.Path.GetFileName(filePath), true);
            }
            catch (Exception ex)
            {
                ShowNotification("Failed to play preview: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Stops the AudioManager's bell and the preview player together. Only the preview player's
        /// errors are swallowed, so an exception from StopBell reaches the caller.
        /// </summary>
        private void StopAllPreviews()
        {
            _audioManager.StopBell();
            try
            {
                _previewPlayer.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Returns early if called before BuildUI has created the banner. Success shows green text
        /// on a green tint and failure red text on a red tint, both tints at alpha 40 of 255.
        /// </summary>
        private void ShowNotification(string msg, bool isSuccess)
        {
            if (_txtNotification == null) return;
            _txtNotification.Text = msg;
            _txtNotification.Foreground = new SolidColorBrush(isSuccess
                ? System.Windows.Media.Color.FromRgb(52, 211, 153)
                : System.Windows.Media.Color.FromRgb(248, 113, 113));
            _txtNotification.Background = new SolidColorBrush(isSuccess
                ? System.Windows.Media.Color.FromArgb(40, 16, 185, 129)
                : System.Windows.Media.Color.FromArgb(40, 239, 68, 68));
            _txtNotification.Visibility = Visibility.Visible;
        }
    }
}
