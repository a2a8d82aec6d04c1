/*
 * Runs the launcher window. On load it waits for the portal host, builds the client and checks
 * health. If a saved password exists and auto-login is on, it signs in straight away. Signing in
 * saves the login choices, swaps the login panel for the tabbed pages, and loads the game,
 * profile, friend and forum data in turn; it then checks for a launcher update. Later page actions
 * go through RunAsync, so portal errors land in the status bar, and most of them reload the list
 * they changed. These handlers rely on _portal and _session having been set by load and sign-in.
 * Chat polls every 3 seconds from the last message id it has seen.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace TavernLauncher;

/// <summary>
/// 登录器主窗口：先登录，登录后是游戏、资料、好友、聊天、论坛几页；
/// 最小化收进托盘，关掉窗口就退出登录器。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Loaded once when the window is built; every later change to it is followed by Save so the
    /// file keeps up with the window.
    /// </summary>
    private readonly LauncherSettings _settings = LauncherSettings.Load();
    /// <summary>
    /// Created in the constructor and visible for the window's whole life; Window_Closed disposes
    /// it.
    /// </summary>
    private readonly System.Windows.Forms.NotifyIcon _tray;
    /// <summary>
    /// Only started once a chat is opened; each tick fetches the lines newer than _lastChatId.
    /// </summary>
    private readonly DispatcherTimer _chatTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// True only when remembering was on and the stored password was not empty; Window_Loaded
    /// requires it before signing in automatically.
    /// </summary>
    private readonly bool _passwordSaved;
    /// <summary>
    /// Null until the portal host answers in Window_Loaded; later handlers dereference it with !
    /// and so depend on that step having succeeded.
    /// </summary>
    private PortalClient? _portal;
    private SessionInfo? _session;
    /// <summary>
    /// Kept after a successful sign-in only so Play_Click can pass it to the game launch.
    /// </summary>
    private string _password = "";
    private WowGame? _game;
    private LauncherOffer? _offer;
    private PersonCard? _chatFriend;
    /// <summary>
    /// Highest chat line id already shown, sent as the "after" cursor; OpenChat_Click resets it to
    /// 0 so a newly chosen friend's full history is fetched.
    /// </summary>
    private ulong _lastChatId;
    /// <summary>
    /// The thread currently open on the forum page; replying and moderating act on its Id.
    /// </summary>
    private ForumThreadDetail? _thread;

    public MainWindow()
    {
        InitializeComponent();
        Icon = TrayIcon.Image();
        _tray = new System.Windows.Forms.NotifyIcon { Icon = TrayIcon.Create(), Text = "冰封岗登录器", Visible = true };
        _tray.DoubleClick += (_, _) => ShowFromTray();
        // The tick goes through RunAsync, so a portal error while polling only changes the status
        // text and the timer keeps running.
        _chatTimer.Tick += async (_, _) => await RunAsync(ReadChatAsync);

        UsernameBox.Text = _settings.Username;
        RememberBox.IsChecked = _settings.RememberPassword;
        AutoLoginBox.IsChecked = _settings.AutoLogin;
        if (_settings.RememberPassword)
        {
            // A null from SavedLogin.Load is treated as no saved password.
            PasswordInput.Password = SavedLogin.Load() ?? "";
            _passwordSaved = PasswordInput.Password.Length > 0;
        }
        GamePathBox.Text = _settings.GamePath;
    }

    /// <summary>
    /// Before sign-in _session is null, so any handler that reads Token then throws.
    /// </summary>
    private string Token => _session!.Token;

    /// <summary>托盘双击、或第二次启动登录器时，把窗口找回来放到最前。</summary>
    public void ShowFromTray()
    {
        Show();
        // The state is reset to Normal after Show because minimizing hid the window while its
        // state was still Minimized.
        WindowState = WindowState.Normal;
        Activate();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            // Hiding takes the window off the taskbar, so the tray icon (ShowFromTray) is the way
            // back.
            Hide();
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // The timer is stopped before the client is disposed, so no later tick starts a read on
        // it.
        _chatTimer.Stop();
        _tray.Dispose();
        _portal?.Dispose();
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "正在连接门户……";
        try
        {
            await PortalHost.EnsureAsync(_settings.PortalUrl, _settings.CertPath);
            // 门户起来时才写出证书，所以等它活了再建客户端。
            _portal = new PortalClient(_settings.PortalUrl, _settings.CertPath);
        }
        catch (Exception ex)
        {
            // Returning here skips enabling the login and register buttons, so no sign-in can
            // start without a client.
            StatusText.Text = ex.Message;
            return;
        }
        // A failed health check only sets a message; the buttons below are still enabled.
        StatusText.Text = await _portal.CheckHealthAsync() ? "" : "门户没有响应，请稍后再试。";
        LoginButton.IsEnabled = RegisterButton.IsEnabled = true;
        // Auto-login goes through the same path as the Login button, with the box contents loaded
        // in the constructor.
        if (_settings.AutoLogin && _passwordSaved)
        {
            await SignInAsync(register: false);
        }
    }

    /// <summary>门户操作都走这里：门户退回的错误原样显示在顶栏。</summary>
    private async Task RunAsync(Func<Task> action)
    {
        // Only PortalException is caught; any other exception reaches the async void handler that
        // started the call.
        try { await action(); }
        catch (PortalException ex) { StatusText.Text = ex.Message; }
    }

    private async void Login_Click(object sender, RoutedEventArgs e) => await SignInAsync(register: false);

    private async void Register_Click(object sender, RoutedEventArgs e) => await SignInAsync(register: true);

    /// <summary>
    /// Catches PortalException itself rather than using RunAsync, because a failed attempt must
    /// stop before the pages are shown.
    /// </summary>
    private async Task SignInAsync(bool register)
    {
        var username = UsernameBox.Text.Trim();
        var password = PasswordInput.Password;
        try
        {
            _session = register
                ? await _portal!.RegisterAsync(username, password, EmailBox.Text.Trim())
                : await _portal!.LoginAsync(username, password);
        }
        catch (PortalException ex)
        {
            StatusText.Text = ex.Message;
            return;
        }
        // Settings and the stored password change only after the portal accepted the attempt; a
        // failure leaves the previous choices untouched.
        _password = password;
        _settings.Username = username;
        _settings.RememberPassword = RememberBox.IsChecked == true;
        _settings.AutoLogin = AutoLoginBox.IsChecked == true;
        _settings.Save();
        // Each successful sign-in either stores the password or clears it, following the checkbox
        // at that moment.
        if (_settings.RememberPassword) SavedLogin.Store(password);
        else SavedLogin.Clear();

        StatusText.Text = "已登录：" + _session.Username;
        LoginPanel.Visibility = Visibility.Collapsed;
        Pages.Visibility = Visibility.Visible;
        // Each load is wrapped separately, so one failing still lets the following loads run; the
        // status bar shows the last error. The update check runs outside RunAsync.
        await RunAsync(LoadGameAsync);
        await RunAsync(LoadProfileAsync);
        await RunAsync(LoadFriendsAsync);
        await RunAsync(LoadBoardAsync);
        await CheckUpdateAsync();
    }

    // —— 游戏 ——

    private async Task LoadGameAsync()
    {
        _game = await _portal!.GetWowAsync(Token);
        GameName.Text = _game.Name;
        GameSubtitle.Text = _game.Subtitle;
        RealmName.Text = "服务器：" + _game.RealmName;
    }

    private void GamePath_LostFocus(object sender, RoutedEventArgs e)
    {
        // Saved on focus loss; Play_Click reads the path from the settings, not from the box.
        _settings.GamePath = GamePathBox.Text.Trim();
        _settings.Save();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // A non-null result from StartWow is shown as its message, and null shows the started
        // message. If the game data never loaded, the realm address passed is empty.
        StatusText.Text = GameLaunch.StartWow(_settings.GamePath, _game?.RealmAddress ?? "", _session!.Username, _password)
            ?? "游戏已启动。";
    }

    // —— 自升级 ——

    private async Task CheckUpdateAsync()
    {
        _offer = await LauncherUpdate.CheckAsync(_settings.PortalUrl, _settings.CertPath);
        // A null offer means there is nothing newer, and the update button stays hidden.
        if (_offer == null)
        {
            return;
        }
        UpdateButton.Content = "有新版 " + _offer.Version;
        UpdateButton.ToolTip = _offer.Notes;
        UpdateButton.Visibility = Visibility.Visible;
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = false;
        StatusText.Text = "正在下载新版……";
        try
        {
            // The button only becomes visible after CheckUpdateAsync set _offer.
            var setup = await LauncherUpdate.DownloadAsync(_settings.PortalUrl, _settings.CertPath, _offer!);
            LauncherUpdate.StartInstaller(setup);
            // The launcher quits right after starting the installer. A download or start failure
            // instead re-enables the button for another try.
            Application.Current.Shutdown();
        }
        catch (Exception)
        {
            StatusText.Text = "新版下载失败，请稍后再试。";
            UpdateButton.IsEnabled = true;
        }
    }

    // —— 资料 ——

    private async Task LoadProfileAsync()
    {
        var me = await _portal!.GetProfileAsync(Token);
        DisplayNameBox.Text = me.DisplayName;
        // The avatar is fetched by the account id from the profile; a null result clears the
        // image.
        var png = await _portal.GetAvatarAsync(Token, me.AccountId);
        AvatarImage.Source = png == null ? null : ToImage(png);
    }

    private async void SaveName_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The status shows the portal's reply, and the reload puts the name back as the portal now
        // returns it.
        StatusText.Text = await _portal!.SaveDisplayNameAsync(Token, DisplayNameBox.Text.Trim());
        await LoadProfileAsync();
    });

    private async void UploadAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        byte[] png;
        try
        {
            // 不管原图什么格式，一律重新编码成 PNG 再传。
            var encoder = new PngBitmapEncoder();
            // OnLoad decodes the file into memory here, so a file that cannot be read or decoded
            // throws inside this try.
            encoder.Frames.Add(BitmapFrame.Create(new Uri(dialog.FileName), BitmapCreateOptions.None, BitmapCacheOption.OnLoad));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            png = stream.ToArray();
        }
        catch (Exception)
        {
            StatusText.Text = "这张图片读不出来。";
            return;
        }
        // The upload starts only after the re-encoding succeeded.
        await RunAsync(async () =>
        {
            StatusText.Text = await _portal!.UploadAvatarAsync(Token, png);
            await LoadProfileAsync();
        });
    }

    private async void ClearAvatar_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        await _portal!.ClearAvatarAsync(Token);
        StatusText.Text = "头像已移除。";
        await LoadProfileAsync();
    });

    private static ImageSource ToImage(byte[] data)
    {
        // OnLoad copies the data out of the stream during EndInit, so the stream need not stay
        // open. Freeze then makes the image immutable so it can be assigned as a Source.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(data);
        image.EndInit();
        image.Freeze();
        return image;
    }

    // —— 好友与分组 ——

    private async Task LoadFriendsAsync()
    {
        var lists = await _portal!.GetFriendsAsync(Token);
        // The tree is rebuilt from scratch: incoming requests, outgoing requests, one branch per
        // group, then ungrouped friends.
        FriendTree.Items.Clear();
        FriendTree.Items.Add(Branch("收到的申请", null, lists.Incoming));
        FriendTree.Items.Add(Branch("发出的申请", null, lists.Outgoing));
        foreach (var group in lists.Groups)
        {
            FriendTree.Items.Add(Branch(group.Name, group, group.Friends));
        }
        FriendTree.Items.Add(Branch("未分组", null, lists.Ungrouped));
        // The combo offers the same group objects that MoveFriend_Click reads back.
        GroupCombo.ItemsSource = lists.Groups;
    }

    private static TreeViewItem Branch(string header, FriendGroup? group, IReadOnlyList<PersonCard> people)
    {
        // Only group branches carry a FriendGroup in Tag; the fixed branches carry null, which
        // DeleteGroup_Click relies on. Example header for 3 people: "未分组（3）".
        var branch = new TreeViewItem { Header = $"{header}（{people.Count}）", Tag = group, IsExpanded = true };
        foreach (var person in people)
        {
            branch.Items.Add(new TreeViewItem { Header = Describe(person), Tag = person });
        }
        return branch;
    }

    /// <summary>名字（没起显示名就用账号）和未读数，下面逐行列出角色。</summary>
    private static string Describe(PersonCard person)
    {
        // Example: an empty display name with username "abc" and 2 unread lines gives "abc  [2
        // 条未读]", followed by one indented line per character.
        var text = ShownName(person) + (person.Unread > 0 ? $"  [{person.Unread} 条未读]" : "");
        foreach (var c in person.Characters)
        {
            text += $"\n    {c.Name}  {c.Level} 级 {c.ClassName}  {(c.Online ? "在线" : "离线")}";
        }
        return text;
    }

    private static string ShownName(PersonCard person) => person.DisplayName.Length > 0 ? person.DisplayName : person.Username;

    /// <summary>
    /// Null when nothing is selected or a branch header is selected. People under the request
    /// branches count too, which is how Accept reaches incoming requests.
    /// </summary>
    private PersonCard? ChosenFriend => FriendTree.SelectedItem is TreeViewItem { Tag: PersonCard person } ? person : null;

    private async void Search_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        var (error, people) = await _portal!.SearchFriendsAsync(Token, SearchBox.Text.Trim());
        SearchResults.Items.Clear();
        foreach (var person in people)
        {
            SearchResults.Items.Add(new ListBoxItem { Content = Describe(person) + RelationText(person.Relation), Tag = person });
        }
        // The portal's error text wins; otherwise the status shows how many people came back.
        StatusText.Text = error ?? $"找到 {people.Count} 人。";
    });

    /// <summary>
    /// Any other relation value, such as "none", adds no suffix.
    /// </summary>
    private static string RelationText(string relation) => relation switch
    {
        "self" => "（你自己）",
        "friend" => "（已是好友）",
        "incoming" => "（向你申请了好友）",
        "outgoing" => "（已申请）",
        _ => "",
    };

    /// <summary>
    /// Requesting works on the search results list, while accepting and removing work on the tree
    /// selection.
    /// </summary>
    private async void Request_Click(object sender, RoutedEventArgs e)
        => await FriendActionAsync((SearchResults.SelectedItem as ListBoxItem)?.Tag as PersonCard, _portal!.RequestFriendAsync);

    private async void Accept_Click(object sender, RoutedEventArgs e)
        => await FriendActionAsync(ChosenFriend, _portal!.AcceptFriendAsync);

    private async void Remove_Click(object sender, RoutedEventArgs e)
        => await FriendActionAsync(ChosenFriend, _portal!.RemoveFriendAsync);

    /// <summary>
    /// The action gets the token and the account id and returns the text to show; the tree is then
    /// reloaded so the change is visible.
    /// </summary>
    private Task FriendActionAsync(PersonCard? person, Func<string, uint, Task<string>> action) => RunAsync(async () =>
    {
        if (person == null)
        {
            StatusText.Text = "先选一个人。";
            return;
        }
        StatusText.Text = await action(Token, person.AccountId);
        await LoadFriendsAsync();
    });

    private async void CreateGroup_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        StatusText.Text = await _portal!.CreateGroupAsync(Token, NewGroupBox.Text.Trim());
        // The box is cleared only after CreateGroupAsync returned, so a rejected name stays for
        // editing.
        NewGroupBox.Clear();
        await LoadFriendsAsync();
    });

    private async void DeleteGroup_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (FriendTree.SelectedItem is not TreeViewItem { Tag: FriendGroup group })
        {
            StatusText.Text = "先在左边选一个分组。";
            return;
        }
        StatusText.Text = await _portal!.DeleteGroupAsync(Token, group.Id);
        await LoadFriendsAsync();
    });

    private async void MoveFriend_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // Needs both a person in the tree and a group in the combo.
        if (ChosenFriend is not { } friend || GroupCombo.SelectedItem is not FriendGroup group)
        {
            StatusText.Text = "先选好友和分组。";
            return;
        }
        StatusText.Text = await _portal!.MoveFriendAsync(Token, friend.AccountId, group.Id);
        await LoadFriendsAsync();
    });

    // —— 聊天 ——

    private async void OpenChat_Click(object sender, RoutedEventArgs e)
    {
        if (ChosenFriend is not { } friend)
        {
            StatusText.Text = "先选一位好友。";
            return;
        }
        _chatFriend = friend;
        _lastChatId = 0;
        ChatList.Items.Clear();
        ChatTitle.Text = "与 " + ShownName(friend) + " 聊天";
        Pages.SelectedItem = ChatTab;
        // The timer keeps polling the current _chatFriend until the window closes, because nothing
        // in this code stops it before then.
        _chatTimer.Start();
        await RunAsync(ReadChatAsync);
    }

    private async Task ReadChatAsync()
    {
        if (_chatFriend is not { } friend)
        {
            return;
        }
        // The cursor makes the portal return only lines after the last one shown.
        foreach (var line in await _portal!.ReadChatAsync(Token, friend.AccountId, _lastChatId))
        {
            // 轮询和发送后的读取会交叠，读回来时也可能已经换了好友。
            if (friend != _chatFriend || line.Id <= _lastChatId)
            {
                continue;
            }
            ChatList.Items.Add(new TextBlock
            {
                Text = $"{(line.Mine ? "我" : ShownName(friend))}  {line.CreatedAt}\n{line.Body}",
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = line.Mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Foreground = line.Mine ? Brushes.SteelBlue : Brushes.Black,
            });
            _lastChatId = line.Id;
        }
        // Scrolls to the newest line, which is last in the list.
        if (ChatList.Items.Count > 0)
        {
            ChatList.ScrollIntoView(ChatList.Items[^1]);
        }
    }

    private async void SendChat_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (_chatFriend == null)
        {
            StatusText.Text = "先在好友页选一位好友。";
            return;
        }
        await _portal!.SendChatAsync(Token, _chatFriend.AccountId, ChatInput.Text);
        ChatInput.Clear();
        // Reading straight after sending shows the new message without waiting for the next tick.
        await ReadChatAsync();
    });

    // —— 论坛 ——

    private async void LoadBoard_Click(object sender, RoutedEventArgs e) => await RunAsync(LoadBoardAsync);

    private async Task LoadBoardAsync()
    {
        var (canPost, isGm, threads, pins) = await _portal!.ListThreadsAsync(Token, BoardBox.Text.Trim());
        ThreadList.Items.Clear();
        // Pinned threads come first, then the board's own threads in the order the portal gave.
        foreach (var thread in pins.Concat(threads))
        {
            var text = new TextBlock();
            text.Inlines.Add(new Run(Marks(thread.Pin, thread.Essence) + thread.Title)
            {
                Foreground = TitleBrush(thread.TitleColor),
                FontWeight = FontWeights.Bold,
            });
            text.Inlines.Add(new Run($"\n回复 {thread.ReplyCount} · 最后 {thread.LastName} {thread.LastAt}") { Foreground = Brushes.Gray });
            // The thread id is stored as a uint, which ThreadList_SelectionChanged matches on.
            ThreadList.Items.Add(new ListBoxItem { Content = text, Tag = thread.Id });
        }
        // Both panels follow the flags returned with the list.
        NewThreadPanel.Visibility = canPost ? Visibility.Visible : Visibility.Collapsed;
        ModeratePanel.Visibility = isGm ? Visibility.Visible : Visibility.Collapsed;
    }

    private static string Marks(int pin, bool essence)
        => (pin == 2 ? "[全局置顶] " : pin == 1 ? "[置顶] " : "") + (essence ? "[精华] " : "");

    private static Brush TitleBrush(string color)
    {
        try { return (Brush?)new BrushConverter().ConvertFromString(color) ?? Brushes.Black; }
        catch (Exception) { return Brushes.Black; } // 没设或认不出的颜色按默认
    }

    private async void ThreadList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the list in LoadBoardAsync also raises this event with nothing selected, which
        // falls through here without a request.
        if (ThreadList.SelectedItem is ListBoxItem { Tag: uint id })
        {
            await RunAsync(() => OpenThreadAsync(id));
        }
    }

    private async Task OpenThreadAsync(uint id)
    {
        _thread = await _portal!.GetThreadAsync(Token, id);
        ThreadTitle.Text = Marks(_thread.Pin, _thread.Essence) + _thread.Title;
        ThreadTitle.Foreground = TitleBrush(_thread.TitleColor);
        ThreadPosts.Items.Clear();
        // The opening post is listed first, then the replies.
        foreach (var post in _thread.Replies.Prepend(_thread.Opening))
        {
            ThreadPosts.Items.Add(new TextBlock
            {
                Text = $"{(post.DisplayName.Length > 0 ? post.DisplayName : post.Username)}  {post.CreatedAt}\n{post.Body}",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
        }
        // The pin value is used directly as the combo index.
        PinCombo.SelectedIndex = _thread.Pin;
        EssenceBox.IsChecked = _thread.Essence;
        TitleColorBox.Text = _thread.TitleColor;
    }

    private async void Reply_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (_thread == null)
        {
            StatusText.Text = "先打开一个帖子。";
            return;
        }
        StatusText.Text = await _portal!.ReplyThreadAsync(Token, _thread.Id, ReplyBox.Text);
        ReplyBox.Clear();
        // Both are reloaded because the reply count and the last poster on the board change too.
        await OpenThreadAsync(_thread.Id);
        await LoadBoardAsync();
    });

    private async void CreateThread_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        // The returned id is used to open the new thread after the board refreshes.
        var id = await _portal!.CreateThreadAsync(Token, BoardBox.Text.Trim(), NewTitleBox.Text.Trim(), NewBodyBox.Text);
        NewTitleBox.Clear();
        NewBodyBox.Clear();
        StatusText.Text = "帖子已发出。";
        await LoadBoardAsync();
        await OpenThreadAsync(id);
    });

    /// <summary>GM 的三个按钮：Tag 是动作名，值从旁边的控件取。</summary>
    private async void Moderate_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (_thread == null)
        {
            StatusText.Text = "先打开一个帖子。";
            return;
        }
        // Assumes the sender is a Button with a string Tag. Any tag other than "pin" or "essence"
        // sends the title colour text.
        var action = (string)((Button)sender).Tag;
        var value = action switch
        {
            "pin" => PinCombo.SelectedIndex.ToString(),
            "essence" => EssenceBox.IsChecked == true ? "1" : "0",
            _ => TitleColorBox.Text.Trim(),
        };
        StatusText.Text = await _portal!.ModerateThreadAsync(Token, _thread.Id, action, value);
        // The thread and the board are reloaded so the new marks and colour show in both.
        await OpenThreadAsync(_thread.Id);
        await LoadBoardAsync();
    });
}
