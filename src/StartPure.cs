/*
 * Starts the bundled Node app and stops a second copy from running at the same time. A named mutex
 * lets only one instance run; the second one exits with code 2. RunNode starts battle-app\node.exe
 * with launch.cjs and passes any Chrome path found in the registry through an environment
 * variable. Child exit code 3 opens a dialog that offers the Chrome download page. Any other
 * nonzero code becomes an exception whose message comes from the child's stderr. Smoke mode hides
 * every UI element and writes errors to stderr.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

class StartPure {
  /// <summary>
  /// RunNode returns this child exit code instead of throwing, so Main can show the Chrome dialog.
  /// </summary>
  private const int ChromeMissingExitCode = 3;
  private const string ChromeDownloadUrl = "https://www.google.com/chrome/";

  [STAThread]
  static int Main(string[] args) {
    // Only an exact first argument "--smoke" turns this on; it is also forwarded to launch.cjs.
    bool smoke = args.Length > 0 && args[0] == "--smoke";
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    bool created;
    // created is false when another process in this session already owns the name, and Main then
    // returns 2.
    using (new Mutex(true, "Local\\PokeCatchPureDesktop", out created)) {
      if (!created) {
        if (!smoke) MessageBox.Show("战斗统计已经打开，请使用现有窗口。", "Catch 战斗统计");
        return 2;
      }
      try {
        int exitCode = RunNode(AppDomain.CurrentDomain.BaseDirectory, smoke);
        if (!smoke && exitCode == ChromeMissingExitCode) {
          using (Form dialog = CreateChromeMissingDialog()) {
            dialog.ShowDialog();
          }
        }
        return exitCode;
      } catch (Exception ex) {
        if (smoke) {
          byte[] message = Encoding.UTF8.GetBytes(ex.Message + Environment.NewLine);
          using (Stream stream = Console.OpenStandardError()) {
            stream.Write(message, 0, message.Length);
          }
        } else {
          MessageBox.Show(ex.Message, "Catch 战斗统计", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        return 1;
      }
    }
  }

  internal static int RunNode(string root, bool smoke) {
    string node = Path.Combine(root, "battle-app", "node.exe");
    string entry = Path.Combine(root, "battle-app", "launch.cjs");
    if (!File.Exists(node) || !File.Exists(entry)) throw new Exception("启动文件不完整，请保留 battle-app 文件夹。");
    // The entry path is quoted so a root folder that contains spaces stays a single argument.
    ProcessStartInfo info = new ProcessStartInfo(node, "\"" + entry + "\"" + (smoke ? " --smoke" : ""));
    info.UseShellExecute = false; info.CreateNoWindow = true; info.WindowStyle = ProcessWindowStyle.Hidden;
    info.RedirectStandardError = true; info.StandardErrorEncoding = Encoding.UTF8; info.WorkingDirectory = root;
    // When no registered Chrome is found, the variable is still set but is empty.
    info.EnvironmentVariables["CATCH_BATTLE_CHROME"] = FindRegisteredChrome() ?? "";
    Process process = Process.Start(info);
    string stderr;
    try {
      // Stderr is read to the end before WaitForExit, so a child that fills the redirected pipe
      // cannot block both processes.
      stderr = process.StandardError.ReadToEnd().Trim();
      process.WaitForExit();
      // Codes 0 and 3 are returned; for example, code 1 with empty stderr throws the generic
      // failure message.
      if (process.ExitCode != 0 && process.ExitCode != ChromeMissingExitCode) throw new Exception(stderr.Length > 0 ? stderr : "战斗统计启动失败。");
      return process.ExitCode;
    } finally { process.Dispose(); }
  }

  private static string FindRegisteredChrome() {
    // Current user is checked before local machine, and the 64-bit view before the 32-bit one; the
    // first valid path wins.
    foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) {
      foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }) {
        // If a hive or view can't be read because of access or IO errors, the search moves on to
        // the next combination.
        try {
          using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
          using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe")) {
            string value = key == null ? null : key.GetValue("") as string;
            // Surrounding whitespace and quotes are removed, because App Paths values may be
            // stored quoted.
            string path = value == null ? null : value.Trim().Trim('"');
            // File.Exists returns false for null, so a missing key or value falls through.
            if (File.Exists(path) && string.Equals(Path.GetFileName(path), "chrome.exe", StringComparison.OrdinalIgnoreCase)) return path;
          }
        } catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { } catch (IOException) { }
      }
    }
    return null;
  }

  /// <summary>
  /// The caller owns the returned form and must show it and dispose of it.
  /// </summary>
  internal static Form CreateChromeMissingDialog() {
    Form dialog = new Form {
      Text = "Catch 战斗统计", ClientSize = new System.Drawing.Size(458, 175), StartPosition = FormStartPosition.CenterScreen,
      FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
      Font = new System.Drawing.Font("Microsoft YaHei UI", 10), AutoScaleMode = AutoScaleMode.Font,
      BackColor = System.Drawing.Color.White, ForeColor = System.Drawing.Color.FromArgb(26, 36, 55)
    };
    TableLayoutPanel layout = new TableLayoutPanel {
      Dock = DockStyle.Fill, Padding = new Padding(22, 17, 22, 14), ColumnCount = 1, RowCount = 3
    };
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
    // The last row takes all remaining height, so the docked button row sits at the bottom.
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    Label heading = new Label {
      Text = "未找到 Google Chrome", AutoSize = true,
      Font = new System.Drawing.Font(dialog.Font.FontFamily, 17, System.Drawing.FontStyle.Bold), Margin = new Padding(0, 0, 0, 9)
    };
    Label instructions = new Label {
      Text = "安装 Chrome 后，请重新打开「战斗统计」。", AutoSize = true,
      MaximumSize = new System.Drawing.Size(405, 0), Margin = new Padding(0)
    };
    FlowLayoutPanel buttons = new FlowLayoutPanel {
      Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
      WrapContents = false, Margin = new Padding(0)
    };
    Button close = new Button { Text = "关闭", DialogResult = DialogResult.Cancel, Size = new System.Drawing.Size(88, 35), Margin = new Padding(8, 0, 0, 0) };
    Button download = new Button {
      Text = "打开 Chrome 下载页", Size = new System.Drawing.Size(162, 35), Margin = new Padding(0),
      FlatStyle = FlatStyle.Flat, BackColor = System.Drawing.Color.FromArgb(46, 77, 150), ForeColor = System.Drawing.Color.White
    };
    download.FlatAppearance.BorderSize = 0;
    download.Click += delegate {
      try { Process.Start(new ProcessStartInfo(ChromeDownloadUrl) { UseShellExecute = true }); }
      catch { instructions.Text = "请在浏览器中打开 www.google.com/chrome/ 下载安装。"; }
    };
    buttons.Controls.Add(close); buttons.Controls.Add(download);
    layout.Controls.Add(heading, 0, 0); layout.Controls.Add(instructions, 0, 1); layout.Controls.Add(buttons, 0, 2);
    // Because of CancelButton, Esc closes the dialog, and close's Cancel result ends ShowDialog.
    dialog.Controls.Add(layout); dialog.CancelButton = close; dialog.ActiveControl = close;
    return dialog;
  }
}
