using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using NewsDesk.Core;
using System.Collections.ObjectModel;
using System.Xml.Linq;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.Storage;
using WinRT.Interop;
#pragma warning disable CS0108
namespace NewsDesk;
public sealed partial class MainWindow : Window
{
    private const string AppVersion = "2026.04.17.003";
    private readonly RssEngine _rssEngine = new();
    private readonly DatabaseService _db = new();
    private readonly SettingsManager _settings = new();
    private readonly DispatcherTimer _timer = new();   
    private Feed? _invokedFeed;
    private bool _isRefreshing = false;
    public ObservableCollection<NewsArticle> Articles { get; set; } = new();
    public ObservableCollection<Category> Categories { get; set; } = new();
    public ObservableCollection<Feed> Feeds { get; set; } = new();
    public ObservableCollection<string> AdBlockUrlsList { get; set; } = new();
    public ObservableCollection<string> AdBlockWhitelistList { get; set; } = new();
    private string _currentArticleUrl = "";
    
    private Category? _editingCategory = null;
    private Feed? _editingFeed = null;
    private readonly Dictionary<TreeViewNode, object> _nodeMap = new();
    private TaskbarIcon? _trayIcon;
    private string? _currentTrayIconPath;
    private AppWindow? _appWindow;
    private bool _isExplicitlyClosing = false;
    public MainWindow()
    {
        Title = "NewsDesk";
        
        string webView2Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenraRio", "NewsDesk", "WebView2Cache");
        if (!Directory.Exists(webView2Path))
        {
            Directory.CreateDirectory(webView2Path);
        }
        Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", webView2Path);

        this.InitializeComponent();

        // Apply Mica backdrop if supported
        if (Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported())
        {
            this.SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
        }
        
        // Extend content into title bar
        ExtendsContentIntoTitleBar = true;
        
        // Set the custom title bar area for dragging and buttons
        SetTitleBar(AppTitleBar);

        // Get AppWindow for closing events
        IntPtr hWnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        WindowId windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
        _appWindow = AppWindow.GetFromWindowId(windowId);
        if (_appWindow != null)
        {
            _appWindow.Closing += OnAppWindowClosing;
        }

        ArticlesList.ItemsSource = Articles;
        _timer.Tick += (s, e) => RefreshAllFeedsAsync();
        AdBlockUrlsListView.ItemsSource = AdBlockUrlsList;
        AdBlockWhitelistListView.ItemsSource = AdBlockWhitelistList;

        VersionText.Text = $"v{AppVersion}";

        StartupAsync();
    }

    private nint GetWindowHandle()
    {
        return WinRT.Interop.WindowNative.GetWindowHandle(this);
    }

    private async Task StartupAsync()
    {
        await Task.Delay(200);
        await _settings.LoadSettingsAsync();
        await _db.InitializeDatabaseAsync();
        if (_settings.CurrentSettings.EnableCloudSync && !string.IsNullOrWhiteSpace(_settings.CurrentSettings.CloudSyncFolder))
        {
            await _db.InitializeSyncAsync(_settings.CurrentSettings.CloudSyncFolder, _settings.CurrentSettings.DeviceId);
        }
        // Registered whether or not sync is on yet, so files that arrive after sync is turned on in
        // the settings refresh the window too.
        _db.OnExternalDataReceived += () => { DispatcherQueue.TryEnqueue(async () => { await RefreshTreeAsync(); await UpdateTrayIconBadgeAsync(); if (CategoriesTree.SelectedNode != null && _nodeMap.TryGetValue(CategoriesTree.SelectedNode, out var obj) && obj is Feed f) { Articles.Clear(); foreach (var a in await _db.GetArticlesForFeedAsync(f.Id, _settings.CurrentSettings.RetentionHours)) { Articles.Add(a); } } }); };

        // Trigger preload of AdBlock lists asynchronously in the background
        _ = Task.Run(() => AdBlockService.Instance.LoadListsAsync(_settings.CurrentSettings.AdBlockUrls));
        AdBlockService.Instance.LoadWhitelist(_settings.CurrentSettings.AdBlockWhitelist);

        // Setup System Tray Icon
        SetupTrayIcon();

        try
        {
            await ArticleContentView.EnsureCoreWebView2Async();
            ArticleContentView.DefaultBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            ArticleContentView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            ArticleContentView.CoreWebView2.WebResourceRequested += OnWebResourceRequested;
        }
        catch { }
        DispatcherQueue.TryEnqueue(async () => { await RefreshTreeAsync(); ApplyTheme(); StartTimer(); await UpdateTrayIconBadgeAsync(); });
    }

    private void OnWebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        if (!_settings.CurrentSettings.EnableAdBlocker) return;
        string sourceUrl = sender.Source;
        if (string.IsNullOrEmpty(sourceUrl) || sourceUrl == "about:blank")
        {
            sourceUrl = _currentArticleUrl;
        }
        if (AdBlockService.Instance.IsAdDomain(args.Request.Uri, sourceUrl))
        {
            args.Response = sender.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
        }
    }

    private void SetupTrayIcon()
    {
        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "NewsDesk",
            IconSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/rss.ico"))
        };

        _trayIcon.DoubleClickCommand = new RelayCommand(RestoreFromTray);
        
        // Build context menu
        var flyout = new MenuFlyout();
        var restoreItem = new MenuFlyoutItem { Text = "NewsDesk öffnen", Command = new RelayCommand(RestoreFromTray) };
        var exitItem = new MenuFlyoutItem { Text = "Beenden", Command = new RelayCommand(ExitApplication) };
        
        flyout.Items.Add(restoreItem);
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(exitItem);
        
        _trayIcon.ContextFlyout = flyout;
        _trayIcon.ForceCreate(true);
    }

    private async Task UpdateTrayIconBadgeAsync()
    {
        if (_trayIcon == null) return;

        int unreadCount = await _db.GetTotalUnreadCountAsync();

        if (unreadCount == 0)
        {
            _trayIcon.IconSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/rss.ico"));
            _trayIcon.ToolTipText = "NewsDesk";
            if (_currentTrayIconPath != null && File.Exists(_currentTrayIconPath))
            {
                try { File.Delete(_currentTrayIconPath); } catch { }
                _currentTrayIconPath = null;
            }
            return;
        }

        _trayIcon.ToolTipText = $"NewsDesk ({unreadCount} ungelesene Artikel)";

        // Draw red badge circle on top of base rss.ico
        try
        {
            string icoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "rss.ico");
            if (!File.Exists(icoPath)) return;

            using var baseIcon = new System.Drawing.Icon(icoPath);
            using var baseBmp = baseIcon.ToBitmap();
            using var g = System.Drawing.Graphics.FromImage(baseBmp);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            int badgeSize = Math.Max(16, baseBmp.Width / 2);
            int badgeX = baseBmp.Width - badgeSize;
            int badgeY = baseBmp.Height - badgeSize;

            using var badgeBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Red);
            g.FillEllipse(badgeBrush, badgeX, badgeY, badgeSize, badgeSize);

            using var borderPen = new System.Drawing.Pen(System.Drawing.Color.White, 1.5f);
            g.DrawEllipse(borderPen, badgeX, badgeY, badgeSize, badgeSize);

            string countStr = unreadCount > 99 ? "99+" : unreadCount.ToString();
            using var font = new System.Drawing.Font("Arial", badgeSize * 0.45f, System.Drawing.FontStyle.Bold);
            using var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White);
            
            var textRect = new System.Drawing.Rectangle(badgeX, badgeY + 1, badgeSize, badgeSize);
            var stringFormat = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };
            g.DrawString(countStr, font, textBrush, textRect, stringFormat);

            string tempPath = Path.Combine(Path.GetTempPath(), $"badge_{Guid.NewGuid():N}.png");
            baseBmp.Save(tempPath, System.Drawing.Imaging.ImageFormat.Png);

            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage
            {
                CreateOptions = Microsoft.UI.Xaml.Media.Imaging.BitmapCreateOptions.IgnoreImageCache,
                UriSource = new Uri(tempPath)
            };
            _trayIcon.IconSource = bitmap;

            if (_currentTrayIconPath != null && File.Exists(_currentTrayIconPath))
            {
                try { File.Delete(_currentTrayIconPath); } catch { }
            }
            _currentTrayIconPath = tempPath;
        }
        catch
        {
            _trayIcon.IconSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/rss.ico"));
        }
    }

    private void RestoreFromTray()
    {
        _appWindow?.Show();
        this.Activate();
    }

    private void ExitApplication()
    {
        _isExplicitlyClosing = true;
        _trayIcon?.Dispose();

        if (_currentTrayIconPath != null && File.Exists(_currentTrayIconPath))
        {
            try { File.Delete(_currentTrayIconPath); } catch { }
        }

        Close();
    }

    private void OnAppWindowClosing(AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        if (!_isExplicitlyClosing && _settings.CurrentSettings.MinimizeToTrayOnClose)
        {
            args.Cancel = true;
            _appWindow?.Hide();
        }
        else
        {
            _trayIcon?.Dispose();
            if (_currentTrayIconPath != null && File.Exists(_currentTrayIconPath))
            {
                try { File.Delete(_currentTrayIconPath); } catch { }
            }
        }
    }

    private void StartTimer()
    {
        _timer.Stop();
        _timer.Interval = TimeSpan.FromMinutes(_settings.CurrentSettings.RefreshIntervalMinutes);
        _timer.Start();
    }

    public void ApplyTheme()
    {
        var settings = _settings.CurrentSettings;
        
        // Apply App Theme
        if (this.Content is FrameworkElement root)
        {
            root.RequestedTheme = settings.AppTheme switch 
            {
                "Light" => ElementTheme.Light,
                "Dark" => ElementTheme.Dark,
                _ => ElementTheme.Default
            };
        }

        try 
        {
            MainRootGrid.Background = settings.UseCustomColors ? new SolidColorBrush(ParseColor(settings.BackgroundColor)) : new SolidColorBrush(Colors.Transparent);
        }
        catch 
        {
            MainRootGrid.Background = new SolidColorBrush(Colors.Transparent);
        }

        ArticlesList.FontSize = settings.FontSizeList;
        if (ArticlesList.SelectedItem is NewsArticle) OnArticleSelectionChanged(ArticlesList, null);
    }

    private Windows.UI.Color ParseColor(string hex)
    {
        hex = hex.Replace("#", "");
        byte a = 255, r = 255, g = 255, b = 255;
        
        if (hex.Length == 8) 
        {
            a = Convert.ToByte(hex.Substring(0, 2), 16);
            r = Convert.ToByte(hex.Substring(2, 2), 16);
            g = Convert.ToByte(hex.Substring(4, 2), 16);
            b = Convert.ToByte(hex.Substring(6, 2), 16);
        }
        else if (hex.Length == 6) 
        {
            r = Convert.ToByte(hex.Substring(0, 2), 16);
            g = Convert.ToByte(hex.Substring(2, 2), 16);
            b = Convert.ToByte(hex.Substring(4, 2), 16);
        }
        
        return Windows.UI.Color.FromArgb(a, r, g, b);
    }

    public async Task RefreshTreeAsync()
    {
        CategoriesTree.RootNodes.Clear();
        _nodeMap.Clear();
        var categories = await _db.GetCategoriesAsync();
        Categories.Clear();
        foreach (var cat in categories)
        {
            Categories.Add(cat);
            var node = new TreeViewNode { IsExpanded = true };
            _nodeMap[node] = cat;
            var feeds = await _db.GetFeedsByCategoryAsync(cat.Id);
            int total = 0;
            foreach (var f in feeds)
            {
                var fNode = new TreeViewNode();
                _nodeMap[fNode] = f;
                int unreadCount = await _db.GetUnreadCountForFeedAsync(f.Id);
                total += unreadCount;
                fNode.Content = CreateNodeUI(f.Name, unreadCount, f.HasError);
                node.Children.Add(fNode);
            }
            node.Content = CreateNodeUI(cat.Name, total, false);
            CategoriesTree.RootNodes.Add(node);
        }
    }

    private UIElement CreateNodeUI(string title, int count, bool error)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 2, 0, 2) };
        var systemAccent = (Windows.UI.Color)Application.Current.Resources["SystemAccentColor"];

        sp.Children.Add(new FontIcon { Glyph = error ? "\uE7BA" : "\uE71B", FontSize = 14, Foreground = new SolidColorBrush(error ? Colors.Orange : systemAccent) });
        sp.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, FontSize = 14 });
        
        if (count > 0)
        {
            var badge = new Border { Background = new SolidColorBrush(systemAccent), CornerRadius = new CornerRadius(10), Padding = new Thickness(7, 1, 7, 1), VerticalAlignment = VerticalAlignment.Center };
            badge.Child = new TextBlock { Text = count.ToString(), FontSize = 10, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = new SolidColorBrush(Colors.White) };
            sp.Children.Add(badge);
        }
        return sp;
    }

    public async Task RefreshAllFeedsAsync()
    {
        if (_isRefreshing) return;
        _isRefreshing = true;

        DispatcherQueue.TryEnqueue(() => { RefreshProgress.Visibility = Visibility.Visible; StatusInfoText.Text = "Synchronisierung..."; });
        try
        {
            var feeds = await _db.GetAllFeedsAsync();
            int total = feeds.Count;
            int current = 0;

            var semaphore = new SemaphoreSlim(5); // Limit to 5 concurrent HTTP threads!
            var tasks = feeds.Select(async f =>
            {
                await semaphore.WaitAsync();
                try
                {
                    var articles = await _rssEngine.GetArticlesFromFeedAsync(f);
                    if (articles != null && articles.Count > 0) await _db.SaveArticlesAsync(articles);

                    int curIdx = Interlocked.Increment(ref current);
                    DispatcherQueue.TryEnqueue(() => { StatusProgressText.Text = $"[{curIdx} / {total}]"; StatusInfoText.Text = "Lade: " + f.Name; });
                }
                finally
                {
                    semaphore.Release();
                }
            });

            await Task.WhenAll(tasks);

            DispatcherQueue.TryEnqueue(async () => 
            { 
                await RefreshTreeAsync(); 
                await UpdateTrayIconBadgeAsync(); 
            });
        }
        finally
        {
            _isRefreshing = false;
            DispatcherQueue.TryEnqueue(() => { RefreshProgress.Visibility = Visibility.Collapsed; StatusProgressText.Text = ""; StatusInfoText.Text = "Bereit"; });
        }
    }

    public void OnSidebarSplitterDragDelta(object sender, DragDeltaEventArgs e)
    {
        double newWidth = SidebarColumn.ActualWidth + e.HorizontalChange;
        if (newWidth >= SidebarColumn.MinWidth && newWidth <= SidebarColumn.MaxWidth) SidebarColumn.Width = new GridLength(newWidth);
    }

    public void OnSplitterDragDelta(object sender, DragDeltaEventArgs e)
    {
        double newHeight = ArticlesRow.ActualHeight + e.VerticalChange;
        if (newHeight > 100 && (ContentRow.ActualHeight - e.VerticalChange) > 100) ArticlesRow.Height = new GridLength(newHeight);
    }

    public async void OnArticleSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ArticlesList.SelectedItem is NewsArticle article)
        {
            ArticleActionBar.Visibility = Visibility.Visible;
            NoSelectionPlaceholder.Visibility = Visibility.Collapsed;
            ArticleContentView.Visibility = Visibility.Visible;
            _currentArticleUrl = article.Link;
            
            if (!article.IsRead) 
            { 
                article.IsRead = true; 
                await _db.MarkArticleAsReadAsync(article.Id); 
                await UpdateBadgesAsync();
                await UpdateTrayIconBadgeAsync();
            }
            try
            {
                if (ArticleContentView.CoreWebView2 == null)
                {
                    await ArticleContentView.EnsureCoreWebView2Async();
                }

                var s = _settings.CurrentSettings;
                
                if (s.LoadFullArticleDirectly && Uri.TryCreate(article.Link, UriKind.Absolute, out Uri? uriResult))
                {
                    ArticleContentView.Source = uriResult;
                }
                else
                {
                    string textColor = "#E4E4E4", bgColor = "#1A1A1A", linkColor = "#4DA6FF";
                    bool isDark = true;
                    if (s.UseCustomColors) 
                    { 
                        textColor = s.TextColor; 
                        bgColor = s.BackgroundColor; 
                    }
                    else 
                    { 
                        if (this.Content is FrameworkElement fe && fe.ActualTheme == ElementTheme.Light) isDark = false; 
                        if (s.AppTheme == "Light") isDark = false; 
                        if (!isDark) 
                        { 
                            textColor = "#1B1B1B"; 
                            bgColor = "#FFFFFF"; 
                            linkColor = "#005A9E"; 
                        }
                    }
                    
                    string html = $@"<html><head><meta name='viewport' content='width=device-width, initial-scale=1.0'><style>body {{ font-family:'Segoe UI', sans-serif; font-size:{s.FontSizeContent}px; color:{textColor}; background-color:{bgColor}; padding:20px; line-height:1.6; word-wrap:break-word; }} h1 {{ font-size:{s.FontSizeHeader}px; margin-bottom:0.5em; }} img, iframe, video {{ max-width:100%; height:auto; border-radius:4px; }} a {{ color: {linkColor}; text-decoration: none; }} a:hover {{ text-decoration: underline; }} pre, code {{ background-color: {(isDark ? "#2D2D2D" : "#F4F4F4")}; padding: 2px 4px; border-radius: 4px; }} blockquote {{ border-left: 4px solid {linkColor}; margin: 0; padding-left: 16px; color: {(isDark ? "#AAAAAA" : "#666666")}; }}</style></head><body><h1>{System.Net.WebUtility.HtmlEncode(article.Title)}</h1>{article.Content}</body></html>";
                    ArticleContentView.NavigateToString(html);
                }
            }
            catch (Exception webViewEx)
            {
                ArticleContentView.Visibility = Visibility.Collapsed;
                NoSelectionPlaceholder.Visibility = Visibility.Visible;
                NoSelectionPlaceholder.Text = $"Ladefehler: {webViewEx.Message}";
            }
        }
        else 
        { 
            ArticleActionBar.Visibility = Visibility.Collapsed;
            ArticleContentView.Visibility = Visibility.Collapsed;
            NoSelectionPlaceholder.Visibility = Visibility.Visible; 
            NoSelectionPlaceholder.Text = "Wählen Sie einen Feed aus."; 
            _currentArticleUrl = "";
        }
    }

    public async void OnMarkAllFeedsReadClicked(object sender, RoutedEventArgs e)
    {
        var allFeeds = await _db.GetAllFeedsAsync();
        foreach (var f in allFeeds)
        {
            var feedArticles = await _db.GetArticlesForFeedAsync(f.Id, _settings.CurrentSettings.RetentionHours);
            foreach (var art in feedArticles.Where(x => !x.IsRead))
            {
                await _db.MarkArticleAsReadAsync(art.Id);
            }
        }
        await UpdateBadgesAsync();
        
        // Refresh current view if looking at a feed
        if (CategoriesTree.SelectedNode != null && _nodeMap.TryGetValue(CategoriesTree.SelectedNode, out var obj) && obj is Feed f)
        {
            Articles.Clear();
            foreach (var a in await _db.GetArticlesForFeedAsync(f.Id, _settings.CurrentSettings.RetentionHours)) Articles.Add(a);
        }
        else
        {
            Articles.Clear();
        }
        await UpdateTrayIconBadgeAsync();
    }

    public async void OnMarkAllReadClicked(object sender, RoutedEventArgs e)
    {
        if (CategoriesTree.SelectedNode != null && _nodeMap.TryGetValue(CategoriesTree.SelectedNode, out var obj) && obj is Feed f)
        {
            var feedArticles = await _db.GetArticlesForFeedAsync(f.Id, _settings.CurrentSettings.RetentionHours);
            foreach (var art in feedArticles.Where(x => !x.IsRead)) await _db.MarkArticleAsReadAsync(art.Id);
            await UpdateBadgesAsync();
            Articles.Clear();
            foreach (var a in await _db.GetArticlesForFeedAsync(f.Id, _settings.CurrentSettings.RetentionHours)) Articles.Add(a);
            await UpdateTrayIconBadgeAsync();
        }
    }

    public async void OnNextUnreadClicked(object sender, RoutedEventArgs e)
    {
        int startIdx = ArticlesList.SelectedIndex >= 0 ? ArticlesList.SelectedIndex + 1 : 0;
        for (int i = startIdx; i < Articles.Count; i++)
        {
            if (!Articles[i].IsRead)
            {
                ArticlesList.SelectedIndex = i;
                ArticlesList.ScrollIntoView(ArticlesList.SelectedItem);
                return;
            }
        }
        for (int i = 0; i < startIdx - 1 && i < Articles.Count; i++)
        {
            if (!Articles[i].IsRead)
            {
                ArticlesList.SelectedIndex = i;
                ArticlesList.ScrollIntoView(ArticlesList.SelectedItem);
                return;
            }
        }

        bool foundCurrent = false;
        TreeViewNode? nextNode = null;
        Feed? nextFeed = null;

        // Search the feeds after the current one
        foreach (var rootNode in CategoriesTree.RootNodes)
        {
            foreach (var feedNode in rootNode.Children)
            {
                if (CategoriesTree.SelectedNode == feedNode)
                {
                    foundCurrent = true;
                    continue;
                }
                if (foundCurrent || CategoriesTree.SelectedNode == null)
                {
                    if (_nodeMap.TryGetValue(feedNode, out var obj2))
                    {
                        if (obj2 is Feed f)
                        {
                            int unreadInFeed = await _db.GetUnreadCountForFeedAsync(f.Id);
                            if (unreadInFeed > 0)
                            {
                                nextNode = feedNode;
                                nextFeed = f;
                                break;
                            }
                        }
                    }
                }
            }
            if (nextFeed != null) break;
        }

        if (nextFeed == null && CategoriesTree.SelectedNode != null)
        {
            bool reachedCurrent = false;
            foreach (var rootNode in CategoriesTree.RootNodes)
            {
                foreach (var feedNode in rootNode.Children)
                {
                    if (CategoriesTree.SelectedNode == feedNode)
                    {
                        reachedCurrent = true;
                        break;
                    }
                    if (_nodeMap.TryGetValue(feedNode, out var obj2))
                    {
                        if (obj2 is Feed f)
                        {
                            int unreadInFeed = await _db.GetUnreadCountForFeedAsync(f.Id);
                            if (unreadInFeed > 0)
                            {
                                nextNode = feedNode;
                                nextFeed = f;
                                break;
                            }
                        }
                    }
                }
                if (reachedCurrent || nextFeed != null) break;
            }
        }

        if (nextNode != null && nextFeed != null)
        {
            CategoriesTree.SelectedNode = nextNode;
            if (nextNode.Parent != null) CategoriesTree.Expand(nextNode.Parent);
            
            Articles.Clear();
            foreach (var a in await _db.GetArticlesForFeedAsync(nextFeed.Id, _settings.CurrentSettings.RetentionHours)) Articles.Add(a);

            var firstUnread = Articles.FirstOrDefault(a => !a.IsRead);
            if (firstUnread != null) { ArticlesList.SelectedItem = firstUnread; ArticlesList.ScrollIntoView(firstUnread); }
        }
        else
        {
            StatusInfoText.Text = "Alles gelesen! Keine weiteren ungelesenen Artikel vorhanden.";
        }
    }

    public async void OnWhitelistCurrentArticleClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentArticleUrl)) return;
        if (Uri.TryCreate(_currentArticleUrl, UriKind.Absolute, out Uri? uri))
        {
            string host = uri.Host;
            var s = _settings.CurrentSettings;
            if (!s.AdBlockWhitelist.Contains(host, StringComparer.OrdinalIgnoreCase))
            {
                s.AdBlockWhitelist.Add(host);
                await _settings.SaveSettingsAsync();
                if (!AdBlockWhitelistList.Contains(host))
                {
                    AdBlockWhitelistList.Add(host);
                }
                AdBlockService.Instance.LoadWhitelist(s.AdBlockWhitelist);
                
                // Reload WebView2 to reflect changes
                if (ArticleContentView.CoreWebView2 != null)
                {
                    ArticleContentView.Reload();
                }
            }
        }
    }

    public void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        var s = _settings.CurrentSettings;
        UpdateIntervalBox.Text = s.RefreshIntervalMinutes.ToString();
        RetentionHoursBox.Text = s.RetentionHours.ToString();
        LoadFullArticleToggle.IsOn = s.LoadFullArticleDirectly;
        MinimizeToTrayToggle.IsOn = s.MinimizeToTrayOnClose;
        
        EnableSyncToggle.IsOn = s.EnableCloudSync;
        SyncFolderBox.Text = s.CloudSyncFolder;
        
        EnableAdBlockToggle.IsOn = s.EnableAdBlocker;
        AdBlockUrlsList.Clear();
        foreach (var url in s.AdBlockUrls) AdBlockUrlsList.Add(url);
        AdBlockWhitelistList.Clear();
        foreach (var host in s.AdBlockWhitelist) AdBlockWhitelistList.Add(host);

        AppThemeCombo.SelectedItem = AppThemeCombo.Items.Cast<ComboBoxItem>().FirstOrDefault(x => x.Tag.ToString() == s.AppTheme);
        FontSizeHeaderSlider.Value = s.FontSizeHeader;
        FontSizeListSlider.Value = s.FontSizeList;
        FontSizeContentSlider.Value = s.FontSizeContent;
        UseCustomColorsToggle.IsOn = s.UseCustomColors;
        BgColorBox.Text = s.BackgroundColor;
        WindowColorBox.Text = s.WindowColor;
        TextColorBox.Text = s.TextColor;
        ColorsPanel.Visibility = s.UseCustomColors ? Visibility.Visible : Visibility.Collapsed;
        
        RefreshSettingsListsAsync();
        SettingsOverlay.Visibility = Visibility.Visible;
    }

    public async void OnSelectSyncFolderClicked(object sender, RoutedEventArgs e)
    {
        var folderPicker = new FolderPicker();
        InitializeWithWindow.Initialize(folderPicker, GetWindowHandle());
        folderPicker.FileTypeFilter.Add("*");
        var folder = await folderPicker.PickSingleFolderAsync();
        if (folder != null)
        {
            SyncFolderBox.Text = folder.Path;
        }
    }

    public async void OnSaveSyncSettingsClicked(object sender, RoutedEventArgs e)
    {
        string newFolder = SyncFolderBox.Text.Trim();
        bool isEnabled = EnableSyncToggle.IsOn;

        if (isEnabled && string.IsNullOrEmpty(newFolder)) return;

        var s = _settings.CurrentSettings;
        s.EnableCloudSync = isEnabled;
        s.CloudSyncFolder = isEnabled ? newFolder : string.Empty;
        
        await _settings.SaveSettingsAsync();
        
        if (isEnabled)
        {
            await _db.InitializeSyncAsync(newFolder, s.DeviceId);
            SyncSaveStatus.Text = "Ledger Sync wurde erfolgreich aktiviert.";
        }
        else
        {
            _db.StopSync();
            SyncSaveStatus.Text = "Synchronisation deaktiviert.";
        }
        
        SyncSaveStatus.Visibility = Visibility.Visible;
        await RefreshTreeAsync();
        await Task.Delay(3000);
        SyncSaveStatus.Visibility = Visibility.Collapsed;
    }

    public async void OnSaveSettingsClicked(object sender, RoutedEventArgs e)
    {
        var s = _settings.CurrentSettings;
        if (int.TryParse(UpdateIntervalBox.Text, out int interval) && interval > 0) s.RefreshIntervalMinutes = interval;
        if (int.TryParse(RetentionHoursBox.Text, out int rh)) s.RetentionHours = rh;
        s.LoadFullArticleDirectly = LoadFullArticleToggle.IsOn;
        s.MinimizeToTrayOnClose = MinimizeToTrayToggle.IsOn;

        if (AppThemeCombo.SelectedItem is ComboBoxItem selected) s.AppTheme = selected.Tag.ToString() ?? "Default";
        s.FontSizeHeader = FontSizeHeaderSlider.Value;
        s.FontSizeList = FontSizeListSlider.Value;
        s.FontSizeContent = FontSizeContentSlider.Value;
        s.UseCustomColors = UseCustomColorsToggle.IsOn;
        s.BackgroundColor = BgColorBox.Text;
        s.WindowColor = WindowColorBox.Text;
        s.TextColor = TextColorBox.Text;

        await _settings.SaveSettingsAsync();
        ApplyTheme();
        StartTimer();
        SaveConfirmationText.Visibility = Visibility.Visible;
        await Task.Delay(2000);
        SaveConfirmationText.Visibility = Visibility.Collapsed;
    }

    public void OnColorsToggled(object sender, RoutedEventArgs e) => ColorsPanel.Visibility = UseCustomColorsToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
    public void OnResetAppearanceClicked(object sender, RoutedEventArgs e) { _settings.ResetAppearance(); OnSettingsClicked(null!, null!); ApplyTheme(); }
    public void OnRefreshClicked(object sender, RoutedEventArgs e) => RefreshAllFeedsAsync();
    public void OnToggleReadingPaneClicked(object sender, RoutedEventArgs e)
    {
        bool isOpen = ReadingPaneToggle.IsChecked == true;
        ContentPane.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
        ContentSplitter.Visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
        ContentRow.Height = isOpen ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }

    private async Task UpdateBadgesAsync()
    {
        foreach (var rootNode in CategoriesTree.RootNodes)
        {
            if (_nodeMap.TryGetValue(rootNode, out var obj) && obj is Category c)
            {
                int total = 0;
                foreach (var fN in rootNode.Children)
                {
                    int unreadCount = await _db.GetUnreadCountForFeedAsync(((Feed)_nodeMap[fN]).Id);
                    fN.Content = CreateNodeUI(((Feed)_nodeMap[fN]).Name, unreadCount, ((Feed)_nodeMap[fN]).HasError);
                    total += unreadCount;
                }
                rootNode.Content = CreateNodeUI(c.Name, total, false);
            }
        }
    }

    private async Task RefreshSettingsListsAsync()
    {
        var allFeeds = await _db.GetAllFeedsAsync();
        Feeds.Clear();
        foreach (var f in allFeeds) Feeds.Add(f);
        SettingsFeedsList.ItemsSource = Feeds;
        var cats = await _db.GetCategoriesAsync();
        SettingsCategoriesList.ItemsSource = cats;
        SettingsCategoryCombo.ItemsSource = cats;
    }

    public void OnSettingsBackClicked(object sender, RoutedEventArgs e) { SettingsOverlay.Visibility = Visibility.Collapsed; RefreshTreeAsync(); }
    public void OnRibbonPinToggled(object sender, RoutedEventArgs e) => RibbonContent.Visibility = RibbonPinToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    
    public async void OnOpenInBrowserClicked(object sender, RoutedEventArgs e)
    {
        if (ArticlesList.SelectedItem is NewsArticle a && Uri.TryCreate(a.Link, UriKind.Absolute, out Uri? link)) await Windows.System.Launcher.LaunchUriAsync(link);
    }

    public void OnCategoryInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        if (args.InvokedItem is TreeViewNode node && _nodeMap.TryGetValue(node, out var obj))
        {
            if (obj is Feed f) { _invokedFeed = f; Articles.Clear(); LoadArticles(f); }
        }
    }

    private async Task LoadArticles(Feed f)
    {
        var fresh = await _db.GetArticlesForFeedAsync(f.Id, _settings.CurrentSettings.RetentionHours);
        // A load overtaken by a later click shows nothing; the list is cleared again right before
        // it is filled, so two loads never add to it both.
        if (_invokedFeed != f) return;
        Articles.Clear();
        foreach (var a in fresh) Articles.Add(a);
    }

    public void OnSettingsNavSelectionChanged(NavigationView s, NavigationViewSelectionChangedEventArgs a)
    {
        if (a.SelectedItem is NavigationViewItem item)
        {
            GeneralPanel.Visibility = item.Tag.ToString() == "General" ? Visibility.Visible : Visibility.Collapsed;
            SyncPanel.Visibility = item.Tag.ToString() == "Sync" ? Visibility.Visible : Visibility.Collapsed;
            AdBlockPanel.Visibility = item.Tag.ToString() == "AdBlock" ? Visibility.Visible : Visibility.Collapsed;
            CategoriesPanel.Visibility = item.Tag.ToString() == "Categories" ? Visibility.Visible : Visibility.Collapsed;
            FeedsPanel.Visibility = item.Tag.ToString() == "Feeds" ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public void OnAddAdBlockUrlClicked(object sender, RoutedEventArgs e)
    {
        if (AdBlockUrlsList.Count >= 5)
        {
            AdBlockLimitWarning.Visibility = Visibility.Visible;
            return;
        }
        string url = NewAdBlockUrlBox.Text.Trim();
        if (!string.IsNullOrEmpty(url) && !AdBlockUrlsList.Contains(url) && Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            AdBlockUrlsList.Add(url);
            NewAdBlockUrlBox.Text = "";
            AdBlockLimitWarning.Visibility = Visibility.Collapsed;
        }
    }

    public void OnDeleteAdBlockUrlClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string url)
        {
            AdBlockUrlsList.Remove(url);
            AdBlockLimitWarning.Visibility = Visibility.Collapsed;
        }
    }

    public void OnAddWhitelistUrlClicked(object sender, RoutedEventArgs e)
    {
        string url = NewWhitelistUrlBox.Text.Trim();
        if (!string.IsNullOrEmpty(url) && !AdBlockWhitelistList.Contains(url))
        {
            AdBlockWhitelistList.Add(url);
            NewWhitelistUrlBox.Text = "";
        }
    }

    public void OnDeleteWhitelistUrlClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string url)
        {
            AdBlockWhitelistList.Remove(url);
        }
    }

    public async void OnSaveAdBlockSettingsClicked(object sender, RoutedEventArgs e)
    {
        var s = _settings.CurrentSettings;
        s.EnableAdBlocker = EnableAdBlockToggle.IsOn;
        s.AdBlockUrls = AdBlockUrlsList.ToList();
        s.AdBlockWhitelist = AdBlockWhitelistList.ToList();
        await _settings.SaveSettingsAsync();
        _ = Task.Run(() => AdBlockService.Instance.LoadListsAsync(s.AdBlockUrls));
        AdBlockService.Instance.LoadWhitelist(s.AdBlockWhitelist);
        AdBlockSaveStatus.Visibility = Visibility.Visible;
        await Task.Delay(2000);
        AdBlockSaveStatus.Visibility = Visibility.Collapsed;
    }

    public void OnCategoriesListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SettingsCategoriesList.SelectedItem is Category cat)
        {
            _editingCategory = cat;
            NewCategoryName.Text = cat.Name;
            AddCategoryBtn.Content = "Aktualisieren";
            CancelCategoryBtn.Visibility = Visibility.Visible;
        }
    }

    public void OnCancelEditCategoryClicked(object sender, RoutedEventArgs e)
    {
        _editingCategory = null;
        NewCategoryName.Text = "";
        AddCategoryBtn.Content = "Erstellen";
        CancelCategoryBtn.Visibility = Visibility.Collapsed;
        SettingsCategoriesList.SelectedItem = null;
    }

    public async void OnAddCategoryClicked(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(NewCategoryName.Text))
        {
            if (_editingCategory != null)
            {
                _editingCategory.Name = NewCategoryName.Text;
                await _db.UpdateCategoryAsync(_editingCategory);
                OnCancelEditCategoryClicked(null!, null!);
            }
            else
            {
                await _db.AddCategoryAsync(new Category { Name = NewCategoryName.Text });
                NewCategoryName.Text = "";
            }
            await RefreshTreeAsync(); await RefreshSettingsListsAsync();
        }
    }

    public async void OnDeleteCategoryClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            await _db.DeleteCategoryAsync(id);
            if (_editingCategory?.Id == id) OnCancelEditCategoryClicked(null!, null!);
            await RefreshTreeAsync(); await RefreshSettingsListsAsync();
        }
    }

    public void OnFeedsListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SettingsFeedsList.SelectedItem is Feed feed)
        {
            _editingFeed = feed;
            NewFeedName.Text = feed.Name;
            NewFeedUrl.Text = feed.Url;
            if (SettingsCategoryCombo.ItemsSource is List<Category> cats)
            {
                SettingsCategoryCombo.SelectedItem = cats.FirstOrDefault(c => c.Id == feed.CategoryId);
            }
            AddFeedBtn.Content = "Aktualisieren";
            CancelFeedBtn.Visibility = Visibility.Visible;
        }
    }

    public void OnCancelEditFeedClicked(object sender, RoutedEventArgs e)
    {
        _editingFeed = null;
        NewFeedName.Text = "";
        NewFeedUrl.Text = "";
        AddFeedBtn.Content = "Hinzufügen";
        CancelFeedBtn.Visibility = Visibility.Collapsed;
        SettingsFeedsList.SelectedItem = null;
    }

    public async void OnAddFeedClicked(object sender, RoutedEventArgs e)
    {
        if (SettingsCategoryCombo.SelectedItem is Category cat && !string.IsNullOrEmpty(NewFeedUrl.Text))
        {
            string name = string.IsNullOrEmpty(NewFeedName.Text) ? "Feed" : NewFeedName.Text;
            if (_editingFeed != null)
            {
                _editingFeed.Name = name;
                _editingFeed.Url = NewFeedUrl.Text;
                _editingFeed.CategoryId = cat.Id;
                await _db.UpdateFeedAsync(_editingFeed);
                OnCancelEditFeedClicked(null!, null!);
            }
            else
            {
                await _db.AddFeedAsync(new Feed { CategoryId = cat.Id, Name = name, Url = NewFeedUrl.Text });
                NewFeedName.Text = ""; NewFeedUrl.Text = "";
            }
            await RefreshSettingsListsAsync(); await RefreshTreeAsync();
        }
    }

    public async void OnDeleteFeedClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            await _db.DeleteFeedAsync(id);
            if (_editingFeed?.Id == id) OnCancelEditFeedClicked(null!, null!);
            await RefreshSettingsListsAsync(); await RefreshTreeAsync();
        }
    }

    public async void OnDeleteAllDataClicked(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Style = Application.Current.Resources["DefaultContentDialogStyle"] as Style, Title = "Alle Daten unwiderruflich löschen?", Content = "Möchten Sie wirklich alle Kategorien, Feeds und gespeicherten Artikel löschen?", PrimaryButtonText = "Ja", CloseButtonText = "Abbrechen", DefaultButton = ContentDialogButton.Close };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await _db.DeleteAllDataAsync(); Articles.Clear();
            ArticleContentView.Visibility = Visibility.Collapsed; ArticleActionBar.Visibility = Visibility.Collapsed; NoSelectionPlaceholder.Visibility = Visibility.Visible;
            await RefreshTreeAsync(); await RefreshSettingsListsAsync();
            await UpdateTrayIconBadgeAsync();
            DeleteConfirmationText.Visibility = Visibility.Visible; await Task.Delay(3000); DeleteConfirmationText.Visibility = Visibility.Collapsed;
        }
    }

    public async void OnImportOpmlClicked(object sender, RoutedEventArgs e)
    {
        var p = new FileOpenPicker { FileTypeFilter = { ".opml", ".xml" } };
        InitializeWithWindow.Initialize(p, GetWindowHandle());
        var f = await p.PickSingleFileAsync();
        if (f == null) return;
        try
        {
            var d = XDocument.Load(f.Path);
            foreach (var ol in d.Descendants("outline").Where(x => x.Attribute("xmlUrl") != null))
            {
                string catName = ol.Parent?.Attribute("text")?.Value ?? "Importiert";
                var cat = await _db.GetCategoryByNameAsync(catName);
                if (cat == null) { cat = new Category { Name = catName }; await _db.AddCategoryAsync(cat); }
                await _db.AddFeedAsync(new Feed { CategoryId = cat.Id, Name = ol.Attribute("text")?.Value ?? "Feed", Url = ol.Attribute("xmlUrl")!.Value });
            }
            await RefreshTreeAsync(); await RefreshSettingsListsAsync(); StatusInfoText.Text = "Import erfolgreich.";
        }
        catch { StatusInfoText.Text = "Import-Fehler."; }
    }

    public async void OnExportOpmlClicked(object sender, RoutedEventArgs e)
    {
        var p = new FileSavePicker { FileTypeChoices = { { "OPML Datei", new List<string> { ".opml" } } }, SuggestedFileName = $"NewsDesk_{DateTime.Now:yyyyMMdd}" };
        InitializeWithWindow.Initialize(p, GetWindowHandle());
        var f = await p.PickSaveFileAsync();
        if (f == null) return;
        try
        {
            XElement body = new("body");
            var cats = await _db.GetCategoriesAsync();
            foreach (var c in cats)
            {
                XElement cn = new("outline", new XAttribute("text", c.Name));
                foreach (var fd in await _db.GetFeedsByCategoryAsync(c.Id)) cn.Add(new XElement("outline", new XAttribute("text", fd.Name), new XAttribute("xmlUrl", fd.Url), new XAttribute("type", "rss")));
                if (cn.HasElements) body.Add(cn);
            }
            new XDocument(new XElement("opml", new XAttribute("version", "2.0"), new XElement("head", new XElement("title", "NewsDesk")), body)).Save(f.Path);
            StatusInfoText.Text = "Export erfolgreich.";
        }
        catch { StatusInfoText.Text = "Export-Fehler."; }
    }

    public void OnVersionTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) { }
}
public class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action _execute;
    public RelayCommand(Action e) => _execute = e;
#pragma warning disable CS0067
    public event EventHandler? CanExecuteChanged;
#pragma warning restore CS0067
    public bool CanExecute(object? p) => true;
    public void Execute(object? p) => _execute();
}
#pragma warning restore CS0108
