/*
 * Stores kiosk settings (exam URL, exit password, on-screen keyboard flag) as JSON in the user's
 * local app data folder and drives a settings panel that edits them. Prefs re-reads the file on
 * every getter and writes the whole file back on every setter, so values are never cached in
 * memory. The panel shows the stored values, checks the entered address by fetching a web
 * manifest, and saves only after that check passes. Prefs also decides whether setup is finished
 * and which navigation targets stay allowed, by matching them against the saved exam host.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;

namespace Nordedex;

public static class Prefs
{
    public const string DefaultExitCode = "nordedex2026";
    public const int CurrentSetupRev = 3;
    public const string UserAgentToken = "Nordedex/1.0";
    public const string ExampleUrlIp = "http://192.168.1.10/lms";
    public const string ExampleUrlDomain = "https://namasekolah.sch.id";

    /// <summary>
    /// The settings file lives in a folder under the per-user local application data directory.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Nordedex", "settings.json");

    private sealed class Data
    {
        public bool UseVirtualKeyboard { get; set; }
        public bool SetupDone { get; set; }
        public int SetupRev { get; set; }
        public string ExamUrl { get; set; } = "";
        public string ExitCode { get; set; } = "";
    }

    /// <summary>
    /// Any read or parse error is swallowed and a default Data is returned, so a corrupt file
    /// behaves like a missing one until the next save overwrites it.
    /// </summary>
    private static Data Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
                // A stored URL matching IsStaleDemoUrl is cleared and written back immediately, so
                // later reads see an empty URL and setup is required again.
                if (IsStaleDemoUrl(d.ExamUrl))
                {
                    d.ExamUrl = "";
                    Save(d);
                }

                return d;
            }
        }
        catch { }
        return new Data();
    }

    private static bool IsStaleDemoUrl(string? url)
    {
        var u = (url ?? "").ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(u)) return false;
        return u.Contains("smkbrarenex")
            || u.Contains("brarenex")
            || u.Contains("privovik")
            || u.Contains("ceper")
            || u.Contains("torrito")
            || u.Contains("brariren")
            || (Uri.TryCreate(NormalizeUrl(u), UriKind.Absolute, out var stale) && stale.Host == "192.168.1.1");
    }

    /// <summary>
    /// Creates the folder on first save; write errors are not caught here and reach the caller.
    /// </summary>
    private static void Save(Data data)
    {
        var dir = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
    }

    public static string GetExamUrl() => Load().ExamUrl?.Trim() ?? "";
    /// <summary>
    /// An empty stored code and one equal to DefaultExitCode both return "", which HasAdminPassword
    /// treats as no password set.
    /// </summary>
    public static string GetExitCode()
    {
        var stored = Load().ExitCode?.Trim() ?? "";
        if (stored.Length == 0 || string.Equals(stored, DefaultExitCode, StringComparison.Ordinal))
            return "";
        return stored;
    }

    public static bool HasAdminPassword() => GetExitCode().Length > 0;
    public static bool GetUseVirtualKeyboard() => Load().UseVirtualKeyboard;
    public static bool HasExamUrl() => !string.IsNullOrWhiteSpace(GetExamUrl()) && IsValidExamUrl(GetExamUrl());
    /// <summary>
    /// All three must hold: the done flag, a revision of at least CurrentSetupRev, and a valid
    /// saved URL, so raising CurrentSetupRev forces every install back through setup.
    /// </summary>
    public static bool IsSetupDone() =>
        Load().SetupDone && Load().SetupRev >= CurrentSetupRev && HasExamUrl();

    public static void MarkSetupDone()
    {
        var d = Load();
        d.SetupDone = true;
        d.SetupRev = CurrentSetupRev;
        Save(d);
    }

    public static void SetExamUrl(string url)
    {
        var d = Load();
        // The URL is saved in normalized form, which GetAllowedHost later parses without further
        // cleanup.
        d.ExamUrl = NormalizeUrl(url);
        Save(d);
    }

    public static void SetExitCode(string code)
    {
        var d = Load();
        var c = code?.Trim() ?? "";
        // Entering DefaultExitCode is stored as empty, so it never acts as a password.
        d.ExitCode = string.Equals(c, DefaultExitCode, StringComparison.Ordinal) ? "" : c;
        Save(d);
    }

    /// <summary>Cek folder web berisi aplikasi LKLAS.</summary>
    public static async Task<(bool ok, string message)> ProbeLklasAsync(string url)
    {
        // Each candidate manifest URL gets one GET with an 8-second timeout; the first response
        // whose body has all three markers succeeds, and a failed, non-success or mismatching
        // response moves on to the next candidate.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        foreach (var probe in LklasProbeUrls(url))
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, probe);
                req.Headers.TryAddWithoutValidation("User-Agent", $"Mozilla/5.0 {UserAgentToken}");
                using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                if (!resp.IsSuccessStatusCode) continue;
                await using var stream = await resp.Content.ReadAsStreamAsync();
                var buffer = new byte[8192];
                // Only the first 8192 bytes are read and lowercased, so the markers must appear
                // near the start of the manifest.
                var read = await stream.ReadAtLeastAsync(buffer.AsMemory(), buffer.Length, throwOnEndOfStream: false);
                var body = System.Text.Encoding.UTF8.GetString(buffer, 0, read).ToLowerInvariant();
                if (body.Contains("\"short_name\"") && body.Contains("lklas") && body.Contains("start_url"))
                    return (true, "LKLAS terdeteksi. Alamat ini bisa dipakai.");
            }
            catch { }
        }

        return (false, "Bukan aplikasi LKLAS. Isi alamat folder LMS sekolah (harus ada manifest LKLAS).");
    }

    private static IEnumerable<string> LklasProbeUrls(string url)
    {
        if (!Uri.TryCreate(NormalizeUrl(url), UriKind.Absolute, out var uri)) yield break;
        var path = uri.AbsolutePath;
        if (path.EndsWith("/index.php", StringComparison.OrdinalIgnoreCase))
            path = path[..^"/index.php".Length];
        path = path.TrimEnd('/');
        var origin = uri.GetLeftPart(UriPartial.Authority);
        yield return origin + path + "/manifest.webmanifest";
        var slash = path.LastIndexOf('/');
        if (slash > 0)
            yield return origin + path.Substring(0, slash) + "/manifest.webmanifest";
    }

    public static void SetUseVirtualKeyboard(bool enabled)
    {
        var d = Load();
        d.UseVirtualKeyboard = enabled;
        Save(d);
    }

    public static string NormalizeUrl(string url)
    {
        var u = (url ?? "").Trim();
        if (u.Length == 0) return u;
        if (!u.Contains("://", StringComparison.Ordinal))
            u = "http://" + u;
        return u.TrimEnd('/');
    }

    public static bool IsValidExamUrl(string url)
    {
        var u = NormalizeUrl(url);
        if (u.Length < 8) return false;
        if (!Uri.TryCreate(u, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        return !string.IsNullOrWhiteSpace(uri.Host);
    }

    [Obsolete("Gunakan IsValidExamUrl")]
    public static bool IsValidHttpsUrl(string url) => IsValidExamUrl(url);

    public static string? GetAllowedHost()
    {
        // Returns null when no valid exam URL is stored; the host is lowercased with surrounding
        // dots removed to match IsAllowedNavigation's comparison.
        if (!Uri.TryCreate(GetExamUrl(), UriKind.Absolute, out var uri)) return null;
        return uri.Host?.Trim('.').ToLowerInvariant();
    }

    /// <summary>
    /// Only http and https to the exam host or its subdomains pass; port and path are ignored.
    /// </summary>
    public static bool IsAllowedNavigation(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;

        var host = uri.Host?.Trim('.').ToLowerInvariant() ?? "";
        if (host.Length == 0) return false;
        // Translation proxy hosts are refused before the host match is checked.
        if (host.Contains("translate.google", StringComparison.Ordinal) ||
            host.Contains("translate.googleapis", StringComparison.Ordinal))
            return false;

        var examHost = GetAllowedHost();
        // With no saved exam URL every navigation is refused.
        if (string.IsNullOrEmpty(examHost)) return false;
        // The leading dot keeps "xsekolah.id" from matching exam host "sekolah.id" while
        // "lms.sekolah.id" still matches.
        return host == examHost || host.EndsWith("." + examHost, StringComparison.Ordinal);
    }
}

/// <summary>Pengaturan awal: URL server + kode admin.</summary>
public partial class SettingsWindow : UserControl
{
    public bool FirstSetup { get; private set; }
    /// <summary>
    /// Set when the user chose to quit; the listener reads it after Completed fires with false.
    /// </summary>
    public bool RequestCloseApp { get; private set; }
    /// <summary>
    /// Raised with true only after a successful probe and save, and with false on cancel or close.
    /// </summary>
    public event Action<bool>? Completed;

    public SettingsWindow() => InitializeComponent();

    public void FocusUrl()
    {
        InputUrl.Focus();
        InputUrl.CaretIndex = InputUrl.Text?.Length ?? 0;
    }

    /// <summary>
    /// Resets the panel from the stored settings each time it is shown, so edits abandoned earlier
    /// do not persist on screen.
    /// </summary>
    public void Prepare(bool firstSetup)
    {
        FirstSetup = firstSetup;
        RequestCloseApp = false;

        var saved = Prefs.GetExamUrl();
        // An invalid saved URL is shown as an empty field rather than prefilled.
        InputUrl.Text = Prefs.IsValidExamUrl(saved) ? saved : "";
        InputExitCode.Text = Prefs.GetExitCode();
        ExitCodeHint.Text = Prefs.HasAdminPassword()
            ? "Password tersimpan ditampilkan di sini. Kosongkan lalu simpan jika pengaturan boleh dibuka tanpa password."
            : "Kosong = pengaturan terbuka langsung. Isi hanya jika ingin mengunci pengaturan.";

        TestResult.Text = "";
        ChkVirtualKeyboard.IsChecked = Prefs.GetUseVirtualKeyboard();
        TitleText.Text = firstSetup ? "Setup pertama" : "Pengaturan URL";
        SubtitleText.Text = firstSetup
            ? "Belum ada URL — isi alamat LKLAS sebelum ujian"
            : "Isi alamat server LKLAS sekolah Anda";
        BtnSave.Content = firstSetup ? "Simpan & Mulai" : "Simpan";
        // First setup has no cancel button, since there is no usable configuration to return to.
        BtnCancel.Visibility = firstSetup ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ChipIp_Click(object sender, MouseButtonEventArgs e)
    {
        InputUrl.Text = Prefs.ExampleUrlIp;
        InputUrl.CaretIndex = InputUrl.Text.Length;
    }

    private void ChipDomain_Click(object sender, MouseButtonEventArgs e)
    {
        InputUrl.Text = Prefs.ExampleUrlDomain;
        InputUrl.CaretIndex = InputUrl.Text.Length;
    }

    private async void BtnTestUrl_Click(object sender, RoutedEventArgs e)
    {
        var url = Prefs.NormalizeUrl(InputUrl.Text?.Trim() ?? "");
        if (!Prefs.IsValidExamUrl(url))
        {
            SetTestResult("URL belum valid. Isi http/https + IP/domain.", false);
            return;
        }

        // The button stays disabled while probing so clicks cannot start overlapping requests; the
        // finally block re-enables it even after an exception.
        BtnTestUrl.IsEnabled = false;
        SetTestResult("Memeriksa aplikasi LKLAS…", null);
        try
        {
            var (ok, message) = await Prefs.ProbeLklasAsync(url);
            SetTestResult(message, ok);
        }
        catch (Exception ex)
        {
            SetTestResult("Gagal terhubung: " + ex.Message, false);
        }
        finally
        {
            BtnTestUrl.IsEnabled = true;
        }
    }

    /// <summary>
    /// A null ok shows the neutral in-progress color; true and false show success and error colors.
    /// </summary>
    private void SetTestResult(string text, bool? ok)
    {
        TestResult.Text = text;
        TestResult.Foreground = ok switch
        {
            true => new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32)),
            false => new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)),
            _ => new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B))
        };
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling during first setup also requests closing the app, since no exam URL has been
        // saved yet.
        if (FirstSetup) RequestCloseApp = true;
        Completed?.Invoke(false);
    }

    private void BtnCloseApp_Click(object sender, RoutedEventArgs e)
    {
        RequestCloseApp = true;
        Completed?.Invoke(false);
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var url = InputUrl.Text?.Trim() ?? "";
        if (!Prefs.IsValidExamUrl(url))
        {
            MessageBox.Show(
                "Isi alamat valid: http:// atau https:// + IP/domain LKLAS.\nContoh: http://192.168.1.10/lms",
                "Nordedex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        BtnSave.IsEnabled = false;
        SetTestResult("Memeriksa aplikasi LKLAS…", null);
        // The probe must pass before anything is persisted; a failed probe leaves all stored
        // settings unchanged.
        var (ok, probeMessage) = await Prefs.ProbeLklasAsync(url);
        BtnSave.IsEnabled = true;
        if (!ok)
        {
            SetTestResult(probeMessage, false);
            return;
        }

        // Each setter loads and rewrites the file on its own; MarkSetupDone comes last, after the
        // URL it depends on is stored.
        Prefs.SetExamUrl(url);
        Prefs.SetExitCode(InputExitCode.Text?.Trim() ?? "");
        Prefs.SetUseVirtualKeyboard(ChkVirtualKeyboard.IsChecked ?? false);
        Prefs.MarkSetupDone();
        Completed?.Invoke(true);
    }
}
