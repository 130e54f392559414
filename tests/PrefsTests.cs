using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace Nordedex.Tests;

internal static class TestAppData
{
    // Prefs membaca LocalApplicationData sekali: arahkan ke folder sementara sebelum test pertama,
    // agar pengaturan pengguna yang asli tidak tersentuh (di Linux .NET membaca XDG_DATA_HOME).
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "nordedex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    public static string SettingsFile => Path.Combine(Root, "Nordedex", "settings.json");
}

public class PrefsTests
{
    public PrefsTests()
    {
        if (File.Exists(TestAppData.SettingsFile)) File.Delete(TestAppData.SettingsFile);
    }

    [Fact]
    public void UrlRulesOfTestAndSave()
    {
        Assert.Equal("http://sekolah.sch.id/lms", Prefs.NormalizeUrl("  sekolah.sch.id/lms/ "));
        Assert.Equal("https://sekolah.sch.id", Prefs.NormalizeUrl("https://sekolah.sch.id/"));
        Assert.True(Prefs.IsValidExamUrl("sekolah.sch.id"));
        Assert.True(Prefs.IsValidExamUrl("https://sekolah.sch.id/lms"));
        Assert.False(Prefs.IsValidExamUrl(""));
        Assert.False(Prefs.IsValidExamUrl("ftp://sekolah.sch.id"));
        Assert.False(Prefs.IsValidExamUrl("http://"));
    }

    [Fact]
    public void SaveThenStartReadsSetupBack()
    {
        Assert.False(Prefs.IsSetupDone());
        Prefs.SetExamUrl("localhost:8000/");
        Prefs.SetExitCode(" rahasia ");
        Prefs.SetUseVirtualKeyboard(true);
        Assert.False(Prefs.IsSetupDone());
        Prefs.MarkSetupDone();

        Assert.True(Prefs.IsSetupDone());
        Assert.Equal("http://localhost:8000", Prefs.GetExamUrl());
        Assert.Equal("rahasia", Prefs.GetExitCode());
        Assert.True(Prefs.HasAdminPassword());
        Assert.True(Prefs.GetUseVirtualKeyboard());

        // kosong atau kode bawaan berarti tanpa password
        Prefs.SetExitCode("");
        Assert.False(Prefs.HasAdminPassword());
        Prefs.SetExitCode(Prefs.DefaultExitCode);
        Assert.False(Prefs.HasAdminPassword());
        Assert.Equal("", Prefs.GetExitCode());
    }

    [Fact]
    public void StaleDemoUrlIsWipedOnLoad()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(TestAppData.SettingsFile)!);
        File.WriteAllText(TestAppData.SettingsFile,
            "{\"SetupDone\":true,\"SetupRev\":3,\"ExamUrl\":\"http://smkbrarenex.sch.id/lms\"}");

        Assert.Equal("", Prefs.GetExamUrl());
        Assert.False(Prefs.IsSetupDone());
        Assert.DoesNotContain("brarenex", File.ReadAllText(TestAppData.SettingsFile));
    }

    [Fact]
    public void NavigationStaysWithinExamHost()
    {
        Assert.False(Prefs.IsAllowedNavigation("http://ujian.sekolah.sch.id/"));
        Prefs.SetExamUrl("http://ujian.sekolah.sch.id/lms");

        Assert.True(Prefs.IsAllowedNavigation("http://ujian.sekolah.sch.id/lms/soal?id=2"));
        Assert.True(Prefs.IsAllowedNavigation("https://cdn.ujian.sekolah.sch.id/gambar.png"));
        Assert.False(Prefs.IsAllowedNavigation("https://sekolah-lain.sch.id/"));
        Assert.False(Prefs.IsAllowedNavigation("http://palsuujian.sekolah.sch.id/"));
        // host terjemahan ditolak walau di bawah host ujian
        Assert.False(Prefs.IsAllowedNavigation("https://translate.google.ujian.sekolah.sch.id/"));
        Assert.False(Prefs.IsAllowedNavigation("ftp://ujian.sekolah.sch.id/soal"));
        Assert.False(Prefs.IsAllowedNavigation(""));
    }
}
