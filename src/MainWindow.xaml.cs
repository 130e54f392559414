/*
 * Runs a WebView2 exam kiosk window. After a splash delay it builds the browser and may hold a
 * blank page until the first settings are saved, then enters exam mode, where dispatcher timers
 * keep the window maximized and in front, clear the clipboard and refresh a clock. Prefs filters
 * every navigation. Each loaded page gets an injected script that blocks clipboard and
 * context-menu events and posts "focus"/"blur" messages that show or hide the on-screen keyboard,
 * which types by running scripts against the last focused field. Popups set _suspendWatch so the
 * watchdog leaves them alone, and closing is refused until an exit path sets _allowClose, stops
 * the timers and removes the keyboard hook.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Nordedex.Security;

namespace Nordedex;

public partial class MainWindow : Window
{
    /// <summary>
    /// The clock shows only hours and minutes, so a 30-second refresh keeps it at most half a
    /// minute behind.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Started in EnterExamMode and stopped in ExitExamModeAndClose, so the clipboard is cleared
    /// every 1.5 seconds only while exam mode runs.
    /// </summary>
    private readonly DispatcherTimer _clipboardTimer = new() { Interval = TimeSpan.FromSeconds(1.5) };
    /// <summary>
    /// Its tick checks _examActive and _suspendWatch first, so the timer does nothing before exam
    /// mode or while a popup is open.
    /// </summary>
    private readonly DispatcherTimer _watchdogTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Set only in EnterExamMode and cleared only in ExitExamModeAndClose; it gates the watchdog,
    /// Window_KeyDown and the close guard in Window_Closing.
    /// </summary>
    private bool _examActive;
    private bool _symbolMode;
    /// <summary>
    /// Once true, Window_Closing lets the close proceed and the emergency-exit action returns at
    /// once.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Stops BtnExit_Click from reopening the exit prompt when it is already showing, for example
    /// when Ctrl+Shift+Q and a close attempt arrive together.
    /// </summary>
    private bool _exitPromptOpen;
    private string _urlBeforeSettings = "";
    // true saat app dibuka pertama kali: WebView2 tetap kosong (about:blank) sampai setup selesai
    private bool _holdBlank;
    // true selama popup (pengaturan, admin, keluar) terbuka: watchdog tidak merebut fokus
    private bool _suspendWatch;
    /// <summary>
    /// Completes the task returned by ShowSettingsAsync. Settings completion, the emergency exit
    /// and Alt+D may all finish it, so each uses TrySetResult, which does nothing on a task that is
    /// already done.
    /// </summary>
    private TaskCompletionSource<bool>? _settingsTcs;
    /// <summary>
    /// Three rows of ten keys; each row becomes a one-row UniformGrid with ten equal columns, and
    /// "⌫" is handled by OnKey as backspace rather than typed.
    /// </summary>
    private static readonly string[][] Letters = new[]
    {
        new[] { "q", "w", "e", "r", "t", "y", "u", "i", "o", "p" },
        new[] { "a", "s", "d", "f", "g", "h", "j", "k", "l", "⌫" },
        new[] { "z", "x", "c", "v", "b", "n", "m", ",", ".", "?" }
    };
    /// <summary>
    /// Same three-by-ten shape as Letters, so switching modes keeps every key in place.
    /// </summary>
    private static readonly string[][] Symbols = new[]
    {
        new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0" },
        new[] { "@", "#", "-", "_", "/", "(", ")", "*", "+", "⌫" },
        new[] { "=", "%", "\"", "'", ":", ";", "!", ",", ".", "?" }
    };

    public MainWindow()
    {
        InitializeComponent();
        SettingsView.Completed += OnSettingsCompleted;
        // The popups get topmost again every time they open, because a popup is its own Win32
        // window that would otherwise sit under the topmost exam window.
        SettingsPopup.Opened += (_, _) => KeepPopupAbove(SettingsPopup);
        ExitPopup.Opened += (_, _) => KeepPopupAbove(ExitPopup);
        AdminPopup.Opened += (_, _) => KeepPopupAbove(AdminPopup);
        LoadSplashLogo();
        // The first build uses the letter layout because _symbolMode starts false.
        BuildKeyboard();
        _statusTimer.Tick += (_, _) => UpdateStatus();
        _clipboardTimer.Tick += (_, _) => Lockdown.ClearClipboard();
        // When active and no popup is open, it restores maximized state and calls ForceForeground
        // whenever Lockdown reports a foreign foreground window.
        _watchdogTimer.Tick += (_, _) =>
        {
            if (!_examActive || _suspendWatch) return;
            if (WindowState != WindowState.Maximized) WindowState = WindowState.Maximized;
            if (Lockdown.IsForeignForeground()) Lockdown.ForceForeground(this);
        };
        // StartAsync waits for Loaded so the named XAML elements, including the WebView control,
        // exist before they are used.
        Loaded += async (_, _) => await StartAsync();
    }

    private void LoadSplashLogo()
    {
        // The pack URI loads an embedded application resource; if that fails, the splash simply
        // shows no image.
        try { SplashLogo.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")); }
        catch { /* logo tidak tersedia */ }
    }

    private async Task StartAsync()
    {
        // Keeps the splash visible for 900 ms before swapping to the exam layout.
        await Task.Delay(900);
        // Must be set before InitWebViewAsync, which reads it to wipe the old profile and to pick
        // about:blank as the first page.
        _holdBlank = !Prefs.IsSetupDone();
        // Armed before any setup popup, so the emergency hotkey also works during first setup.
        ArmEmergencyExit();
        SplashRoot.Visibility = Visibility.Collapsed;
        ExamRoot.Visibility = Visibility.Visible;
        await InitWebViewAsync();
        if (_holdBlank)
        {
            // tampilkan layar kosong sampai pengaturan pertama disimpan
            WebView.CoreWebView2?.Navigate("about:blank");
            var saved = await ShowSettingsAsync(firstSetup: true);
            // IsLoaded is false once the window has closed, _allowClose is true if an exit path
            // already ran, and saved is false when setup was cancelled or asked to close the app;
            // any of these ends the app instead of entering exam mode.
            if (!IsLoaded || _allowClose || !saved)
            {
                // jika jendela sudah ditutup atau setup tidak selesai, jangan masuk ke mode ujian.
                _allowClose = true;
                Close();
                return;
            }
            // Cleared before navigating, because NavigationStarting cancels everything except
            // about:blank while _holdBlank is true.
            _holdBlank = false;
            if (Prefs.HasExamUrl()) WebView.CoreWebView2?.Navigate(Prefs.GetExamUrl());
        }
        // Reached both on a normal start and after a successful first setup.
        EnterExamMode();
    }

    private Task<bool> ShowSettingsAsync(bool firstSetup)
    {
        // Pauses the watchdog so it does not pull focus away from the settings popup.
        _suspendWatch = true;
        _urlBeforeSettings = WebView.CoreWebView2?.Source ?? "";
        // A fresh source per opening; the task is finished in OnSettingsCompleted or by an exit
        // path. Callers other than StartAsync discard it.
        _settingsTcs = new TaskCompletionSource<bool>();
        SettingsView.Prepare(firstSetup);
        SettingsPopup.IsOpen = true;
        KeepPopupAbove(SettingsPopup);
        SettingsView.FocusUrl();
        return _settingsTcs.Task;
    }

    private void OnSettingsCompleted(bool saved)
    {
        SettingsPopup.IsOpen = false;
        _suspendWatch = false;
        // Read before the task is completed, because this flag decides both the task result and
        // whether the window closes.
        var requestClose = SettingsView.RequestCloseApp;
        if (saved)
        {
            // Hides the keyboard at once when the saved settings turn it off.
            if (!Prefs.GetUseVirtualKeyboard())
                ShowKeyboard(false);
            var url = Prefs.GetExamUrl();
            var current = WebView.CoreWebView2?.Source ?? "";
            if (Prefs.HasExamUrl() && !string.Equals(current.TrimEnd('/'), url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                WebView.CoreWebView2?.Navigate(url);
        }
        // StartAsync treats false as "do not enter exam mode", so a close request reports false
        // even when the settings were saved.
        _settingsTcs?.TrySetResult(saved && !requestClose);
        if (requestClose)
        {
            _allowClose = true;
            Close();
        }
    }

    private void ExitYes_Click(object sender, RoutedEventArgs e)
    {
        ExitPopup.IsOpen = false;
        _suspendWatch = false;
        _exitPromptOpen = false;
        // Goes through the exam exit path, which sets _allowClose so Window_Closing does not
        // reopen the prompt.
        ExitExamModeAndClose();
    }

    private void ExitNo_Click(object sender, RoutedEventArgs e)
    {
        // Jendela ujian tetap aktif.
        ExitPopup.IsOpen = false;
        // Lets the watchdog resume keeping the exam window in front.
        _suspendWatch = false;
        _exitPromptOpen = false;
    }

    // Jalur keluar darurat: hook keyboard global memanggil aksi ini, yang
    // dijalankan lewat Dispatcher agar tidak berjalan di dalam callback hook.
    private void ArmEmergencyExit()
    {
        Lockdown.ExitHotkeyRequested = () =>
        {
            // The hook callback only queues work on the UI thread; Application.Current is
            // null-checked because the application may already be shutting down.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A second hotkey press after the close has begun is ignored.
                if (_allowClose) return;
                SettingsPopup.IsOpen = false;
                ExitPopup.IsOpen = false;
                AdminPopup.IsOpen = false;
                _exitPromptOpen = false;
                // Releases a StartAsync that is waiting on first setup; with a false result it
                // closes rather than entering exam mode.
                _settingsTcs?.TrySetResult(false);
                _allowClose = true;
                ExitExamModeAndClose();
            }));
        };
        Lockdown.InstallKeyboardHook();
    }

    // Jendela popup WPF adalah jendela Win32 tersendiri; jadikan topmost agar tetap
    // di atas jendela ujian yang juga topmost. Handle popup dapat dibuat secara lazy,
    // sehingga dicoba ulang sekali.
    private static void KeepPopupAbove(Popup popup, bool retry = true)
    {
        // Queued at Loaded priority so the popup has finished layout and, usually, has its own
        // window before topmost is applied.
        popup.Dispatcher.BeginInvoke(new Action(() =>
        {
            // The popup may have closed between queuing and running; then there is nothing to
            // raise.
            if (popup.Child is null || !popup.IsOpen) return;
            if (PresentationSource.FromVisual(popup.Child) is not HwndSource hwndSource)
            {
                // The second attempt is queued the same way and passes retry false, so a popup
                // that never gets a window is retried once and then left alone.
                if (retry) KeepPopupAbove(popup, retry: false);
                return;
            }
            SetWindowPos(hwndSource.Handle, new IntPtr(-1 /* HWND_TOPMOST */),
                0, 0, 0, 0, 0x0002 | 0x0001); // SWP_NOMOVE | SWP_NOSIZE
        }), DispatcherPriority.Loaded);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int x, int y, int cx, int cy, uint flags);

    private async Task InitWebViewAsync()
    {
        // The browser profile lives under LocalApplicationData in Nordedex\WebView2, shared by
        // every run of the app.
        var baseDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nordedex", "WebView2");
        // Saat setup pertama, profil lama dihapus agar sesi bebas dari kuki/login lama.
        if (_holdBlank && System.IO.Directory.Exists(baseDir))
            try { System.IO.Directory.Delete(baseDir, recursive: true); } catch { /* file sedang dikunci */ }
        // Recreates the folder after a wipe; CreateDirectory does nothing if the folder still
        // exists, for instance when deletion failed.
        System.IO.Directory.CreateDirectory(baseDir);
        var env = await CoreWebView2Environment.CreateAsync(
            browserExecutableFolder: null,
            userDataFolder: baseDir,
            options: null);
        // Binds the control to the environment above, so cookies and storage go into baseDir.
        await WebView.EnsureCoreWebView2Async(env);
        var ws = WebView.CoreWebView2.Settings;
        // These switches remove browser menus, developer tools, zoom, browser shortcuts, autofill
        // and swipe navigation inside the exam page.
        ws.AreDefaultContextMenusEnabled = false;
        ws.AreDevToolsEnabled = false;
        ws.IsStatusBarEnabled = false;
        ws.IsZoomControlEnabled = false;
        ws.AreBrowserAcceleratorKeysEnabled = false;
        ws.IsPasswordAutosaveEnabled = false;
        ws.IsGeneralAutofillEnabled = false;
        ws.IsSwipeNavigationEnabled = false;
        var ua = ws.UserAgent;
        // The token is appended only when it is missing, case-insensitively, so the user agent
        // never carries it twice.
        if (!ua.Contains(Prefs.UserAgentToken, StringComparison.OrdinalIgnoreCase))
            ws.UserAgent = ua + " " + Prefs.UserAgentToken;

        WebView.CoreWebView2.NewWindowRequested += (_, e) =>
        {
            // Marking the event handled stops a new window from opening; an allowed target is
            // loaded in the same view instead.
            e.Handled = true; // block popups / window.open
            if (!string.IsNullOrWhiteSpace(e.Uri) && Prefs.IsAllowedNavigation(e.Uri))
                WebView.CoreWebView2.Navigate(e.Uri);
        };
        WebView.CoreWebView2.NavigationStarting += (_, e) =>
        {
            var uri = e.Uri ?? "";
            // While first setup is pending, every target except about:blank is cancelled,
            // including links and redirects.
            if (_holdBlank)
            {
                // sampai pengaturan pertama selesai, WebView hanya boleh membuka kosong.
                if (!uri.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                    e.Cancel = true;
                return;
            }
            // After setup, Prefs.IsAllowedNavigation alone decides which URLs may load, including
            // those from the Home, Back and Forward buttons.
            if (!Prefs.IsAllowedNavigation(uri)) e.Cancel = true;
        };
        // Runs after every completed navigation, because each new document needs its own
        // listeners.
        WebView.CoreWebView2.NavigationCompleted += async (_, _) => await InjectPageGuardsAsync();
        WebView.CoreWebView2.WebMessageReceived += (_, e) =>
        {
            var msg = e.TryGetWebMessageAsString();
            // Marshals the message to the UI thread before touching the keyboard panel.
            Dispatcher.Invoke(() =>
            {
                // The setting is checked on every message, so switching the keyboard off takes
                // effect without reloading the page.
                if (!Prefs.GetUseVirtualKeyboard())
                {
                    ShowKeyboard(false); // keyboard layar dimatikan di pengaturan
                    return;
                }
                if (msg == "focus") ShowKeyboard(true);
                else if (msg == "blur") ShowKeyboard(false);
            });
        };
        // The exam URL loads at start only when setup is done and a URL exists; otherwise the view
        // stays on about:blank.
        if (!_holdBlank && Prefs.HasExamUrl())
            WebView.CoreWebView2.Navigate(Prefs.GetExamUrl());
        else
            WebView.CoreWebView2.Navigate("about:blank");
    }

    /// <summary>
    /// The injected script treats text areas, contenteditable elements and text-like inputs
    /// (including password and number) as editable. It remembers the last one in
    /// window.__examActiveInput for OnKey. notify posts only on changes, so repeated focus inside
    /// fields sends one "focus" and one "blur". Focusout waits 200 ms and then checks the new
    /// active element, so moving between two fields does not hide the keyboard. __examKbBound keeps
    /// the focus listeners from being added twice to the same document.
    /// </summary>
    private async Task InjectPageGuardsAsync()
    {
        try
        {
            await WebView.CoreWebView2.ExecuteScriptAsync(@"(function(){
  try {
    document.documentElement.setAttribute('translate','no');
    if (document.body) document.body.setAttribute('translate','no');
    document.addEventListener('contextmenu', e => e.preventDefault(), true);
    document.addEventListener('copy', e => e.preventDefault(), true);
    document.addEventListener('cut', e => e.preventDefault(), true);
    document.addEventListener('paste', e => e.preventDefault(), true);

    function isEditable(el){
      if(!el) return false;
      var tag = (el.tagName||'').toLowerCase();
      if(tag==='textarea') return true;
      if(tag==='input'){
        var t = (el.type||'text').toLowerCase();
        return !t || ['text','search','email','url','tel','password','number'].indexOf(t)>=0;
      }
      return !!el.isContentEditable;
    }
    var _last = false;
    function notify(show, el){
      try {
        if(show && isEditable(el)){
          window.__examActiveInput = el;
          if(!_last){ _last = true; window.chrome.webview.postMessage('focus'); }
        } else if(!show && _last){
          _last = false; window.chrome.webview.postMessage('blur');
        }
      } catch(e){}
    }
    if(!window.__examKbBound){
      window.__examKbBound = true;
      document.addEventListener('focusin', function(e){
        if(isEditable(e.target)) notify(true, e.target);
      }, true);
      document.addEventListener('focusout', function(){
        setTimeout(function(){
          if(isEditable(document.activeElement)) notify(true, document.activeElement);
          else notify(false, null);
        }, 200);
      }, true);
    }
  } catch(e){}
})();");
        }
        catch { /* page mungkin belum siap saat navigasi */ }
    }

    private void EnterExamMode()
    {
        _examActive = true;
        WindowState = WindowState.Maximized;
        Topmost = true;
        // Arms the hook again here as well as in StartAsync, so exam mode always starts with the
        // exit callback set.
        ArmEmergencyExit();
        Lockdown.BlockScreenshots(this);
        Lockdown.ClearClipboard();
        Lockdown.ForceForeground(this);
        _statusTimer.Start();
        _clipboardTimer.Start();
        _watchdogTimer.Start();
        UpdateStatus();
        // The keyboard starts hidden and appears only when the page reports focus on an editable
        // field.
        ShowKeyboard(false);
    }

    private void ExitExamModeAndClose()
    {
        _examActive = false;
        // Clearing the callback first keeps the hook from starting a second exit while this one
        // runs.
        Lockdown.ExitHotkeyRequested = null;
        _statusTimer.Stop();
        _clipboardTimer.Stop();
        _watchdogTimer.Stop();
        // Removed before Close; Window_Closing removes the hook again, so it is released on every
        // close path.
        Lockdown.RemoveKeyboardHook();
        // izinkan tangkapan layar lagi untuk jendela ini sebelum tutup
        Lockdown.AllowScreenshots(this);
        // Set just before Close so Window_Closing lets this close through.
        _allowClose = true;
        Close();
    }

    private void UpdateStatus()
    {
        // For example 14:05 shows as "14.05", with a dot as the separator.
        StatusTime.Text = DateTime.Now.ToString("HH.mm");
        StatusInfo.Text = "Nordedex";
    }

    private void ShowKeyboard(bool show)
    {
        // A disabled keyboard stays collapsed even when show is true.
        if (!Prefs.GetUseVirtualKeyboard())
        {
            KeyboardPanel.Visibility = Visibility.Collapsed;
            return;
        }
        KeyboardPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── on-screen keyboard ────────────────────────────────────────────
    private void BuildKeyboard()
    {
        // Clears the old keys first, because the toggle button rebuilds the whole keyboard in the
        // other mode.
        KeyboardRows.Children.Clear();
        var rows = _symbolMode ? Symbols : Letters;
        foreach (var row in rows)
        {
            var rowPanel = new UniformGrid { Columns = row.Length, Rows = 1, Margin = new Thickness(0, 1, 0, 1) };
            foreach (var key in row)
            {
                var b = new Button { Content = key, Style = (Style)FindResource("KeyButton") };
                b.Background = key == "⌫" ? new SolidColorBrush(Color.FromRgb(208, 217, 230)) : Brushes.White;
                // Each handler keeps its own key, because a foreach variable is new on every pass.
                b.Click += (_, _) => OnKey(key);
                rowPanel.Children.Add(b);
            }
            KeyboardRows.Children.Add(rowPanel);
        }
        // bottom row: 123/ABC | space | enter | dismiss
        var bottom = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        // Star widths of 1.2, 4, 1.4 and 1 total 7.6, so the space bar takes about 53% of the
        // bottom row.
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        bottom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var toggle = new Button { Content = _symbolMode ? "ABC" : "123", Style = (Style)FindResource("KeyButton"), Background = new SolidColorBrush(Color.FromRgb(208, 217, 230)) };
        // Flips the mode and rebuilds, so the button's own label switches between "123" and "ABC".
        toggle.Click += (_, _) => { _symbolMode = !_symbolMode; BuildKeyboard(); };
        var space = new Button { Content = "spasi", Style = (Style)FindResource("KeyButton") };
        space.Click += (_, _) => OnKey(" ");
        var enter = new Button { Content = "enter", Style = (Style)FindResource("KeyButton"), Background = new SolidColorBrush(Color.FromRgb(208, 217, 230)) };
        enter.Click += (_, _) => OnKey("\n");
        var hide = new Button { Content = "▾", Style = (Style)FindResource("KeyButton"), Background = new SolidColorBrush(Color.FromRgb(208, 217, 230)) };
        hide.Click += (_, _) => ShowKeyboard(false);
        Grid.SetColumn(toggle, 0); Grid.SetColumn(space, 1); Grid.SetColumn(enter, 2); Grid.SetColumn(hide, 3);
        bottom.Children.Add(toggle); bottom.Children.Add(space); bottom.Children.Add(enter); bottom.Children.Add(hide);
        KeyboardRows.Children.Add(bottom);
    }

    /// <summary>
    /// async void because it runs from button clicks; it returns early until WebView2 is ready.
    /// </summary>
    private async void OnKey(string key)
    {
        if (WebView.CoreWebView2 is null) return;
        if (key == "⌫")
        {
            // Deletes the selection, or one character before the caret when nothing is selected;
            // with "abc" and the caret at 3 the result is "ab" with the caret at 2, and a caret at
            // 0 changes nothing. The prototype's value setter plus input and change events let
            // page scripts see the edit as if it were typed.
            await WebView.CoreWebView2.ExecuteScriptAsync(@"(function(){
  var el = window.__examActiveInput;
  if(!el || !el.isConnected) el = document.activeElement;
  if(!el) return;
  try{ el.focus(); }catch(e){}
  window.__examActiveInput = el;
  var tag = (el.tagName||'').toLowerCase();
  if(tag==='input' || tag==='textarea'){
    var start = (typeof el.selectionStart==='number')?el.selectionStart:(el.value||'').length;
    var end = (typeof el.selectionEnd==='number')?el.selectionEnd:start;
    var v = el.value||'';
    var next=v, pos=start;
    if(start===end && start>0){ next=v.slice(0,start-1)+v.slice(end); pos=start-1; }
    else if(start!==end){ next=v.slice(0,start)+v.slice(end); pos=start; }
    else return;
    var proto = tag==='textarea' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
    var desc = Object.getOwnPropertyDescriptor(proto,'value');
    if(desc&&desc.set) desc.set.call(el,next); else el.value=next;
    try{ el.selectionStart=el.selectionEnd=pos; }catch(e){}
    try{ el.dispatchEvent(new InputEvent('input',{bubbles:true,inputType:'deleteContentBackward'})); }
    catch(e){ el.dispatchEvent(new Event('input',{bubbles:true})); }
    el.dispatchEvent(new Event('change',{bubbles:true}));
  } else if (el.isContentEditable) { document.execCommand('delete'); }
})();");
            return;
        }
        // Backslashes are escaped first so the backslashes added for quotes and newlines are not
        // doubled again; carriage returns are dropped.
        var safe = key.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "");
        // Replaces the current selection with the text and puts the caret after it; typing "x"
        // into "abc" with the caret at 2 gives "abxc" with the caret at 3. Contenteditable
        // elements use execCommand instead.
        var script = "(function(){var el=window.__examActiveInput; if(!el||!el.isConnected) el=document.activeElement; if(!el) return;" +
                     "try{ el.focus(); }catch(e){}" +
                     "window.__examActiveInput=el;" +
                     "var tag=(el.tagName||'').toLowerCase();" +
                     "var text='" + safe + "'.replace(/\\\\n/g,'\\n');" +
                     "if(tag==='input'||tag==='textarea'){" +
                     "var start=(typeof el.selectionStart==='number')?el.selectionStart:(el.value||'').length;" +
                     "var end=(typeof el.selectionEnd==='number')?el.selectionEnd:start;" +
                     "var v=el.value||''; var next=v.slice(0,start)+text+v.slice(end);" +
                     "var proto=tag==='textarea'?HTMLTextAreaElement.prototype:HTMLInputElement.prototype;" +
                     "var desc=Object.getOwnPropertyDescriptor(proto,'value');" +
                     "if(desc&&desc.set) desc.set.call(el,next); else el.value=next;" +
                     "var pos=start+text.length; " +
                     "try{ el.selectionStart=el.selectionEnd=pos; }catch(e){}" +
                     "try{ el.dispatchEvent(new InputEvent('input',{bubbles:true,inputType:'insertText',data:text})); }catch(e){ el.dispatchEvent(new Event('input',{bubbles:true})); }" +
                     "el.dispatchEvent(new Event('change',{bubbles:true}));} " +
                     "else if(el.isContentEditable){ document.execCommand('insertText', false, text); }" +
                     "})();";
        await WebView.CoreWebView2.ExecuteScriptAsync(script);
    }

    private void BtnExit_Click(object sender, RoutedEventArgs e)
    {
        // A second request while the prompt is open is ignored.
        if (_exitPromptOpen) return;
        _exitPromptOpen = true;
        // The watchdog pauses so the exit popup can keep focus.
        _suspendWatch = true;
        ExitPopup.IsOpen = true;
        KeepPopupAbove(ExitPopup);
    }

    /// <summary>
    /// Home still passes through the NavigationStarting filter like any other navigation.
    /// </summary>
    private void BtnHome_Click(object sender, RoutedEventArgs e) => WebView.CoreWebView2?.Navigate(Prefs.GetExamUrl());
    private void BtnBack_Click(object sender, RoutedEventArgs e) { if (WebView.CoreWebView2?.CanGoBack == true) WebView.CoreWebView2.GoBack(); }
    private void BtnReload_Click(object sender, RoutedEventArgs e) => WebView.CoreWebView2?.Reload();
    private void BtnForward_Click(object sender, RoutedEventArgs e) { if (WebView.CoreWebView2?.CanGoForward == true) WebView.CoreWebView2.GoForward(); }

    // Tanpa password admin, pengaturan langsung dibuka; jika ada, minta password dulu.
    private void BtnSettings_Click(object sender, RoutedEventArgs e)
    {
        // Stops settings or the password prompt from opening on top of an already open popup.
        if (SettingsPopup.IsOpen || AdminPopup.IsOpen) return;
        // With no admin password set, settings open directly.
        if (!Prefs.HasAdminPassword())
        { _ = ShowSettingsAsync(firstSetup: false); return; }
        ShowAdminGate();
    }

    private void ShowAdminGate()
    {
        _suspendWatch = true;
        AdminError.Text = "";
        AdminCodeBox.Text = "";
        AdminPopup.IsOpen = true;
        KeepPopupAbove(AdminPopup);
        // Focus is deferred to Input priority so the text box is already in the open popup when it
        // receives focus.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            AdminCodeBox.Focus();
            Keyboard.Focus(AdminCodeBox);
        }), DispatcherPriority.Input);
    }

    private void AdminOk_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed entry is compared ordinally and case-sensitively with Prefs.GetExitCode();
        // on a mismatch the popup stays open with the text selected for retyping.
        if (!string.Equals(AdminCodeBox.Text?.Trim() ?? "", Prefs.GetExitCode(), StringComparison.Ordinal))
        {
            AdminError.Text = "Password salah.";
            AdminCodeBox.SelectAll();
            AdminCodeBox.Focus();
            return;
        }
        AdminPopup.IsOpen = false;
        // _suspendWatch stays true from ShowAdminGate through the settings popup, so the watchdog
        // stays paused for the whole admin path.
        _ = ShowSettingsAsync(firstSetup: false);
    }

    private void AdminCancel_Click(object sender, RoutedEventArgs e)
    {
        AdminPopup.IsOpen = false;
        _suspendWatch = false;
    }

    private void AdminCodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter submits the password the same way as the OK button.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        AdminOk_Click(sender, e);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Before exam mode, for example during first setup, keys are not filtered.
        if (!_examActive) return;
        // With Alt held, WPF reports the letter in SystemKey and sets Key to System, so both
        // properties are checked.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) &&
            (e.SystemKey == Key.D || e.Key == Key.D))
        {
            // Alt+D: tutup semua popup lalu keluar dari mode ujian.
            e.Handled = true;
            SettingsPopup.IsOpen = false;
            ExitPopup.IsOpen = false;
            AdminPopup.IsOpen = false;
            // A pending settings task finishes with false before the window closes.
            _settingsTcs?.TrySetResult(false);
            ExitExamModeAndClose();
            return;
        }
        // Ctrl+Shift+Q opens the same exit prompt as the exit button.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && e.Key == Key.Q)
        { e.Handled = true; BtnExit_Click(this, new RoutedEventArgs()); return; }

        // Blokir PrintScreen, tombol Windows dan tombol sistem, serta Alt+F4
        if (e.Key == Key.Snapshot || e.Key == Key.LWin || e.Key == Key.RWin || e.Key == Key.System)
            e.Handled = true;
        // Alt+F4 also arrives as Key.System and is already handled above; this check catches it on
        // its own as well.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) && e.SystemKey == Key.F4)
            e.Handled = true;
    }

    // Selama ujian, penutupan jendela hanya lewat prompt keluar.
    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Only an active exam without _allowClose blocks closing, so the window can still close
        // during first setup.
        if (!_allowClose && _examActive)
        {
            e.Cancel = true;
            // A blocked close opens the exit prompt instead of closing.
            BtnExit_Click(this, new RoutedEventArgs());
            return;
        }
        // Hook keyboard global selalu dilepas saat jendela ditutup.
        Lockdown.RemoveKeyboardHook();
    }
}
