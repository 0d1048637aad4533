/*
 * Tests the StartPure launcher through its private Main (called by reflection), RunNode and the
 * missing-Chrome dialog. Each test fakes Chrome with a shell script in its own temp folder and
 * registers the script's path under the current user's App Paths key for chrome.exe. Exit codes
 * checked here are 2 when the named mutex is already held, 3 when no usable chrome.exe is
 * registered, and 0 on a smoke start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// One class, so the tests that write the shared registry key never run side by side.
public class StartPureTests : IDisposable {
  private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
  /// <summary>
  /// xUnit builds a new instance for every test, so each test gets a fresh folder.
  /// </summary>
  private readonly string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

  /// <summary>
  /// Clearing the key first, without throwing if it is absent, stops a registration left by an
  /// earlier run from reaching this test.
  /// </summary>
  public StartPureTests() { Directory.CreateDirectory(temp); Registry.CurrentUser.DeleteSubKeyTree(AppPaths, false); }

  public void Dispose() { Registry.CurrentUser.DeleteSubKeyTree(AppPaths, false); Directory.Delete(temp, true); }

  // Main never releases its mutex, and Mono frees an owned mutex only when its thread ends, so each
  // call runs on a thread of its own.
  private static int Main(params string[] args) {
    MethodInfo main = typeof(StartPure).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
    int exitCode = -1;
    Thread thread = new Thread(() => exitCode = (int)main.Invoke(null, new object[] { args }));
    thread.Start(); thread.Join();
    return exitCode;
  }

  // Writes an executable script under the given name in the temp folder and registers it as Chrome.
  private void RegisterChrome(string name, string body, string format = "{0}") {
    string path = Path.Combine(temp, name);
    File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
    // Waiting for chmod makes sure the script is executable before any test launches it.
    Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
    // The path is stored as the key's default value. For example, format "  \"{0}\"  " stores a
    // quoted, space-padded path that Main must still accept.
    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppPaths)) key.SetValue("", string.Format(format, path));
  }

  [Fact]
  public void SecondLaunchReturns2AndStartsNothing() {
    string marker = Path.Combine(temp, "started");
    RegisterChrome("chrome.exe", "touch \"" + marker + "\"");
    // The test thread owns the mutex here, so Main cannot acquire it and returns 2.
    using (Mutex held = new Mutex(true, "Local\\PokeCatchPureDesktop")) {
      Assert.Equal(2, Main("--smoke"));
      held.ReleaseMutex();
    }
    // The marker file is missing, which shows the script never ran.
    Assert.False(File.Exists(marker));
  }

  /// <summary>
  /// A null format registers nothing. A script named chromium is registered but still gives 3.
  /// </summary>
  [Theory]
  [InlineData(null, "chrome.exe", 3)]
  [InlineData("{0}", "chrome.exe", 0)]
  [InlineData("  \"{0}\"  ", "chrome.exe", 0)]
  [InlineData("{0}", "chromium", 3)]
  public void SmokeStartFindsOnlyARegisteredChromeExe(string format, string name, int expected) {
    if (format != null) RegisterChrome(name, "exit 0", format);
    Assert.Equal(expected, Main("--smoke"));
  }

  [Fact]
  public void RunNodeWithoutBattleAppThrows() {
    Exception ex = Assert.Throws<Exception>(() => StartPure.RunNode(temp, true));
    Assert.Equal("启动文件不完整，请保留 battle-app 文件夹。", ex.Message);
  }

  [Theory]
  [InlineData("echo 'Chrome 崩溃' >&2; exit 1", "Chrome 崩溃")]
  [InlineData("exit 1", "战斗统计启动失败。")]
  public void FailingChromeThrowsItsStderrOrTheFallback(string body, string message) {
    RegisterChrome("chrome.exe", body);
    // The script's stderr text becomes the exception message. With empty stderr, the fixed
    // fallback message is used instead.
    Exception ex = Assert.Throws<Exception>(() => StartPure.RunNode(AppDomain.CurrentDomain.BaseDirectory, true));
    Assert.Equal(message, ex.Message);
  }

  [Fact]
  public void DownloadWithoutUrlOpenerShowsTheAddress() {
    using (Form dialog = StartPure.CreateChromeMissingDialog()) {
      dialog.Show();
      Control layout = dialog.Controls[0];
      // Controls[2] holds the buttons. With no URL opener available, the click leaves the download
      // address in Controls[1]'s text.
      layout.Controls[2].Controls.OfType<Button>().Single(b => b.Text == "打开 Chrome 下载页").PerformClick();
      Assert.Contains("www.google.com/chrome/", layout.Controls[1].Text);
    }
  }
}
