/*
 * xUnit tests for DownLoadManager and Form1. The constructor makes a fresh temporary folder the
 * current one, and Dispose restores the old folder and deletes the new one. Relative names such as
 * config.ini therefore resolve inside each test's own folder. The program-start test calls chmod
 * and /bin/sh, so it needs a Unix-like host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using QQLanderApplication;
using Xunit;

// The tests change the working folder, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class DownLoadManagerTests : IDisposable
{
    /// <summary>
    /// Lowercase hex MD5 of the text abc; a file holding abc counts as current against it.
    /// </summary>
    private const string abc_md5 = "900150983cd24fb0d6963f7d28e17f72";
    private readonly string m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string m_old_dir = Directory.GetCurrentDirectory();

    public DownLoadManagerTests()
    {
        Directory.CreateDirectory(m_dir);
        Directory.SetCurrentDirectory(m_dir);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(m_old_dir);
        Directory.Delete(m_dir, true);
    }

    private string Write(string name, string text)
    {
        string path = Path.Combine(m_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ListFileSkipsCurrentFilesAndAddsTheSizesOfTheOthers()
    {
        Write("same.txt", "abc");
        Write("changed.txt", "new");
        // Each list line is name=md5=size. same.txt matches its hash and is skipped, changed.txt
        // holds other text, and missing.txt does not exist.
        string list = Write("list.txt", "same.txt=" + abc_md5 + "=3\nchanged.txt=" + abc_md5 + "=20\nmissing.txt=0123=1000\n");
        long all_size = 5;
        List<DownloadFileInfo> files = DownLoadManager.GetDownLoadList(list, m_dir + "/", ref all_size);
        Assert.Equal(new[] { "changed.txt", "missing.txt" }, files.Select(f => f.m_file_name));
        Assert.Equal(abc_md5, files[0].m_md5);
        Assert.Equal(1000, files[1].m_size);
        // 5 + 20 + 1000 = 1025; the 3 bytes of the skipped same.txt are not added.
        Assert.Equal(1025, all_size);
        // The size c is not a number, so parsing throws; the next assert shows new.txt's 7 was not
        // added before the throw.
        Assert.Throws<FormatException>(() => DownLoadManager.GetDownLoadList(Write("bad.txt", "new.txt=00=7\na=b=c\n"), m_dir + "/", ref all_size));
        Assert.Equal(1025, all_size);
    }

    [Fact]
    public void ListJobWritesItsDebugLog()
    {
        // Console.Out is swapped for a StringWriter to capture the log line, then put back before
        // asserting.
        StringWriter log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        long all_size = 0;
        DownLoadManager.GetDownLoadList(Write("list.txt", "x.txt=00=1\n"), m_dir + "/", ref all_size);
        Console.SetOut(console);
        Assert.Contains("GetDownLoadList diff Md5: x.txt", log.ToString());
    }

    [Fact]
    public void Form1ChecksTheFixedPackageAgainstTheCachedHash()
    {
        Write("config.ini", "[info]\nzip_md5=" + abc_md5 + "\n");
        using (Form1 form = new Form1())
        {
            Assert.Same(form, Form1.Instance);
            Assert.Equal(abc_md5, form.m_cache_md5);
            long all_size = 10;
            DownloadFileInfo package = DownLoadManager.GetDownLoadList(ref all_size).Single();
            // The fixed package is winFlash.zip, carrying the hash read from config.ini and a size
            // of 55136256 bytes.
            Assert.Equal(new object[] { "winFlash.zip", abc_md5, 55136256L }, new object[] { package.m_file_name, package.m_md5, package.m_size });
            Assert.Equal(10 + DownLoadManager.GetDownAllSize(), all_size);
        }
    }

    [Fact]
    public void MD5OfAFileIsLowercaseHexAndEmptyWhenMissing()
    {
        string path = Write("abc.txt", "abc");
        Assert.Equal(abc_md5, DownLoadManager.GetMD5FromFile(path));
        // Hashing must still work while another reader holds the file open with read sharing.
        using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            Assert.Equal(abc_md5, DownLoadManager.GetMD5FromFile(path));
        }
        Assert.Equal("", DownLoadManager.GetMD5FromFile(Path.Combine(m_dir, "none.txt")));
    }

    [Fact]
    public void SettingsKeepThePackageHashAndEveryOtherLine()
    {
        string path = Path.Combine(m_dir, "config.ini");
        // A missing settings file yields null rather than an exception.
        Assert.Null(DownLoadManager.GetIniInfo(path));
        DownLoadManager.SetIniInfo(path, new SystemInfo("first"));
        Assert.Equal("first", DownLoadManager.GetIniInfo(path).m_zip_md5);
        // zip_md5 under a different section must stay untouched, and the info section starts
        // without that key.
        Write("config.ini", "[other]\nzip_md5=keep\n[info]\nversion=1\n");
        DownLoadManager.SetIniInfo(path, new SystemInfo("first"));
        DownLoadManager.SetIniInfo(path, new SystemInfo("second"));
        Assert.Equal("second", DownLoadManager.GetIniInfo(path).m_zip_md5);
        // Only the info key changes. It is added once at the end of its section, and the second
        // set replaces it instead of adding a line.
        Assert.Equal(new[] { "[other]", "zip_md5=keep", "[info]", "version=1", "zip_md5=second" }, File.ReadAllLines(path));
    }

    [Fact]
    public void TryOpenExeStartsTheProgramInItsOwnFolder()
    {
        string app_dir = Directory.CreateDirectory(Path.Combine(m_dir, "app")).FullName;
        string started = Path.Combine(app_dir, "started.txt");
        // The script writes a large burst of output first and only then creates started.txt
        // relative to its working folder. The marker can only appear in app_dir if the program was
        // started there.
        Process.Start("chmod", "+x " + Write("app/run.sh", "#!/bin/sh\nhead -c 200000 /dev/zero && echo ok > started.txt\n")).WaitForExit();
        Assert.True(DownLoadManager.TryOpenExe(app_dir, "run.sh"));
        // Polls for up to 50 × 100 ms, about five seconds, because the start call returns before
        // the script finishes.
        for (int i = 0; i < 50 && !File.Exists(started); i++)
        {
            Thread.Sleep(100);
        }
        Assert.True(File.Exists(started));
        Assert.False(DownLoadManager.TryOpenExe(app_dir, "none.sh"));
    }

    [Fact]
    public void CreatePathMakesTheFoldersButNotTheFile()
    {
        // The last part of the path is taken as a file name, so only a and a/b are created.
        DownLoadManager.CreatePath("a/b/c.txt");
        Assert.True(Directory.Exists("a/b"));
        Assert.False(File.Exists("a/b/c.txt") || Directory.Exists("a/b/c.txt"));
    }

    [Fact]
    public void SizeTextRoundsDownOnEachSideOfTheUnits()
    {
        // Each value one byte below a unit boundary shows the smaller unit rounded down; for
        // example, 1048575 bytes gives 1023KB.
        long kb = 1024, mb = kb * 1024, gb = mb * 1024, tb = gb * 1024;
        Assert.Equal(new[] { "1023B", "1KB", "1023KB", "1MB", "1023MB", "1GB", "1023GB", "1TB" },
            new[] { kb - 1, kb, mb - 1, mb, gb - 1, gb, tb - 1, tb }.Select(DownLoadManager.GetAutoSizeString));
    }

    [Fact]
    public void TimeStampsAreNowAndTodaysUtcMidnightPlusOneSecond()
    {
        // Seconds from the Unix epoch to today's UTC midnight, plus one.
        DateTime epoch = new DateTime(1970, 1, 1);
        Assert.Equal(((long)(DateTime.UtcNow.Date - epoch).TotalSeconds + 1).ToString(), DownLoadManager.GetMidnightTimestampUtc());
        string time_zone = Environment.GetEnvironmentVariable("TZ");
        // A non-UTC zone is set and the cache cleared, so the stamp must not depend on the local
        // zone. The zone is restored before asserting, and two seconds of slack cover the timing
        // gap.
        Environment.SetEnvironmentVariable("TZ", "Asia/Shanghai");
        TimeZoneInfo.ClearCachedData();
        string stamp = DownLoadManager.GetTimeStamp();
        Environment.SetEnvironmentVariable("TZ", time_zone);
        TimeZoneInfo.ClearCachedData();
        double now = (DateTime.UtcNow - epoch).TotalSeconds;
        Assert.InRange(long.Parse(stamp), now - 2, now + 2);
    }
}
