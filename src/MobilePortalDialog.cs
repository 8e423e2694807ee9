/*
 * Builds the phone-portal window entirely in code and keeps it in step with the portal server. The
 * constructor stores the portal, the config and two callbacks, then BuildUI lays out three
 * sections and fills them from the portal: the addresses and QR code, the adapter picker, and the
 * list of media saved from phones. Choosing an adapter writes the address to both the portal and
 * the config, saves the config, calls the network-changed callback and redraws the addresses.
 * Playing a list entry hands its full path and a video flag, taken from the file extension, to the
 * play callback.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SchoolBellSystem
{
    /// <summary>
    /// Shows how phones reach the portal (URLs and a QR code), lets the user pick the network
    /// adapter the portal advertises, and plays media saved from phones on this PC.
    /// </summary>
    public class MobilePortalDialog : Window
    {
        private MobilePortalServer _portal;
        private BellConfig _config;
        /// <summary>
        /// Invoked after a new adapter has been stored and the config saved, so the owner can react
        /// to the changed address.
        /// </summary>
        private Action _onNetworkChanged;
        /// <summary>
        /// Receives the full path of a saved file and true when its extension is one of the video
        /// types listed in PlaySelectedMedia.
        /// </summary>
        private Action<string, bool> _playMedia;

        private TextBox _txtHttpUrl;
        private TextBox _txtHttpsUrl;
        private TextBlock _txtAdapter;
        private Image _imgQr;
        private ComboBox _cmbAdapters;
        private ListBox _lstMedia;

        /// <summary>
        /// The fields are assigned before BuildUI runs, because BuildUI reads the portal straight
        /// away to fill the addresses, the QR code and the media list.
        /// </summary>
        public MobilePortalDialog(MobilePortalServer portal, BellConfig config, Action onNetworkChanged, Action<string, bool> playMedia)
        {
            _portal = portal;
            _config = config;
            _onNetworkChanged = onNetworkChanged;
            _playMedia = playMedia;

            Title = "Mobile Phone Portal";
            Width = 700;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)); // Slate dark #0f172a
            Foreground = Brushes.White;
            ResizeMode = ResizeMode.NoResize;

            BuildUI();
        }

        /// <summary>
        /// Stacks a small caption above the given body inside a rounded, padded border. The 14-unit
        /// bottom margin keeps sections apart when several are added to the same StackPanel.
        /// </summary>
        private static Border CreateSection(string caption, UIElement body)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = caption, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)), Margin = new Thickness(0, 0, 0, 8) });
            sp.Children.Add(body);
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)), // Slate #1e293b
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)), // Slate #334155
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14),
                Child = sp
            };
        }

        private void BuildUI()
        {
            var mainGrid = new Grid { Margin = new Thickness(22) };
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Header
            // The star row takes whatever height the header and footer leave, so the scrolling
            // section area absorbs the rest of the fixed 640-unit window.
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // Sections
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Footer

            var headerStack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            headerStack.Children.Add(new TextBlock { Text = "📱 MOBILE PHONE PORTAL", FontSize = 17, FontWeight = FontWeights.Bold });
            headerStack.Children.Add(new TextBlock
            {
                Text = "Phones on the same Wi-Fi / LAN open this address (or scan the QR code) to control the bells.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184))
            });
            Grid.SetRow(headerStack, 0);
            mainGrid.Children.Add(headerStack);

            var contentStack = new StackPanel();

            // Section 1: addresses and QR code
            var urlGrid = new Grid();
            urlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            urlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var urlStack = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
            urlStack.Children.Add(new TextBlock { Text = "Portal address (HTTP):", FontSize = 11 });
            // Read-only text boxes, so the addresses can be selected and copied.
            _txtHttpUrl = new TextBox { IsReadOnly = true, FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 3, 0, 10) };
            urlStack.Children.Add(_txtHttpUrl);
            urlStack.Children.Add(new TextBlock { Text = "Secure address (HTTPS, needed for the phone microphone):", FontSize = 11 });
            _txtHttpsUrl = new TextBox { IsReadOnly = true, FontSize = 12, Margin = new Thickness(0, 3, 0, 10) };
            urlStack.Children.Add(_txtHttpsUrl);
            _txtAdapter = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(203, 213, 225)) };
            urlStack.Children.Add(_txtAdapter);
            urlGrid.Children.Add(urlStack);
            _imgQr = new Image { Width = 150, Height = 150 };
            // Without nearest-neighbour scaling, the small QR bitmap would be blurred when
            // stretched to 150 units, softening the module edges a scanner relies on.
            RenderOptions.SetBitmapScalingMode(_imgQr, BitmapScalingMode.NearestNeighbor);
            Grid.SetColumn(_imgQr, 1);
            urlGrid.Children.Add(_imgQr);
            contentStack.Children.Add(CreateSection("CONNECT A PHONE", urlGrid));

            // Section 2: adapter picker
            var adapterRow = new DockPanel();
            var btnApply = BellToneManagerDialog.CreateRowButton("✓ Use Adapter", Color.FromRgb(5, 150, 105));
            // Applying is a separate button, so merely changing the combo box selection changes
            // nothing until it is clicked.
            btnApply.Click += (s, e) => ApplySelectedAdapter();
            DockPanel.SetDock(btnApply, Dock.Right);
            adapterRow.Children.Add(btnApply);
            _cmbAdapters = new ComboBox { Height = 32 };
            adapterRow.Children.Add(_cmbAdapters);
            contentStack.Children.Add(CreateSection("NETWORK ADAPTER ADVERTISED TO PHONES", adapterRow));

            // Section 3: media saved from phones
            var mediaStack = new StackPanel();
            _lstMedia = new ListBox
            {
                Height = 130,
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85))
            };
            // Double-clicking a row and the Play button run the same handler, which does nothing
            // when no row is selected.
            _lstMedia.MouseDoubleClick += (s, e) => PlaySelectedMedia();
            mediaStack.Children.Add(_lstMedia);
            var btnPlay = BellToneManagerDialog.CreateRowButton("▶ Play on this PC", Color.FromRgb(2, 132, 199));
            btnPlay.HorizontalAlignment = HorizontalAlignment.Left;
            btnPlay.Margin = new Thickness(0, 8, 0, 0);
            btnPlay.Click += (s, e) => PlaySelectedMedia();
            mediaStack.Children.Add(btnPlay);
            contentStack.Children.Add(CreateSection("MEDIA SAVED FROM PHONES", mediaStack));

            // Only the middle sections scroll; the header and the Close button stay fixed in their
            // own grid rows.
            var scroll = new ScrollViewer { Content = contentStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 12) };
            Grid.SetRow(scroll, 1);
            mainGrid.Children.Add(scroll);

            var btnClose = BellToneManagerDialog.CreateRowButton("Close", Color.FromRgb(71, 85, 105), 90);
            btnClose.HorizontalAlignment = HorizontalAlignment.Right;
            btnClose.Click += (s, e) => this.Close();
            Grid.SetRow(btnClose, 2);
            mainGrid.Children.Add(btnClose);

            this.Content = mainGrid;

            // These calls come last, because they write into controls that BuildUI has just
            // created.
            RefreshNetworkInfo();
            PopulateAdapters();
            // Each row shows only the file name, while Tag keeps the full path that
            // PlaySelectedMedia later passes to the play callback.
            foreach (string path in _portal.GetSavedMediaFilePaths())
                _lstMedia.Items.Add(new ListBoxItem { Content = Path.GetFileName(path), Tag = path });
        }

        /// <summary>
        /// Shows the current addresses, the adapter summary and the QR code of the HTTP address.
        /// </summary>
        private void RefreshNetworkInfo()
        {
            // The QR code always encodes the HTTP address, even though the HTTPS address is shown
            // as well.
            string url = _portal.GetPortalUrl();
            _txtHttpUrl.Text = url;
            _txtHttpsUrl.Text = _portal.GetHttpsPortalUrl();
            _txtAdapter.Text = "Active adapter: " + _portal.GetCurrentAdapterInfo().DisplaySummary;

            // One Gray8 pixel per module, scaled up without smoothing.
            bool[,] matrix = SimpleQrCode.GenerateMatrix(url, 4);
            // The matrix is square, so one length gives both the width and the height. The pixels
            // are stored row by row: module (r, c) lands at index r * size + c.
            int size = matrix.GetLength(0);
            byte[] pixels = new byte[size * size];
            for (int r = 0; r < size; r++)
                for (int c = 0; c < size; c++)
                    pixels[r * size + c] = matrix[r, c] ? (byte)0 : (byte)255;
            // The stride equals size because Gray8 uses one byte per pixel. For example, a 33 × 33
            // matrix gives a 1089-byte buffer and a stride of 33.
            _imgQr.Source = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        }

        /// <summary>
        /// Fills the picker with "Automatic" (an empty preferred address) and every candidate
        /// adapter, and selects the one now preferred.
        /// </summary>
        private void PopulateAdapters()
        {
            // The empty Tag stands for automatic selection. It is selected first and stays
            // selected unless a listed adapter's address equals the portal's current preference.
            _cmbAdapters.Items.Add(new ComboBoxItem { Content = "Automatic (best adapter detected)", Tag = "" });
            _cmbAdapters.SelectedIndex = 0;
            foreach (var adapter in NetworkHelper.GetAllCandidateAdapters())
            {
                var item = new ComboBoxItem { Content = adapter.DisplaySummary, Tag = adapter.IPv4Address };
                _cmbAdapters.Items.Add(item);
                // When the preferred address matches no listed adapter, the Automatic entry stays
                // selected.
                if (adapter.IPv4Address == _portal.PreferredIpAddress) _cmbAdapters.SelectedItem = item;
            }
        }

        private void ApplySelectedAdapter()
        {
            // With nothing selected the method returns before anything is saved.
            if (!(_cmbAdapters.SelectedItem is ComboBoxItem item)) return;
            // The Tag is either an adapter's IPv4 address or the empty string from the Automatic
            // entry, so both cases are stored the same way.
            string ip = (string)item.Tag;
            _portal.PreferredIpAddress = ip;
            _config.PreferredIpAddress = ip;
            // The portal gets the address first, then the config is saved, so the callback and the
            // redraw both see the new preference already in place.
            _config.Save();
            _onNetworkChanged();
            // The redraw reads the portal again, so the addresses, adapter summary and QR code
            // reflect the adapter just applied.
            RefreshNetworkInfo();
        }

        private void PlaySelectedMedia()
        {
            if (!(_lstMedia.SelectedItem is ListBoxItem item)) return;
            string path = (string)item.Tag;
            // The same video extensions as the saved-media loop; anything else plays as audio.
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            // The extension is lower-cased first, so "Clip.MP4" counts as video. Any extension not
            // in this list, such as ".m4a" or ".wav", is played as audio.
            bool isVideo = ext == ".mp4" || ext == ".mkv" || ext == ".avi" || ext == ".mov" || ext == ".wmv" || ext == ".webm" || ext == ".m4v";
            _playMedia(path, isVideo);
        }
    }
}
