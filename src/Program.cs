/*
 * Runs in one of three modes. With four arguments starting with --import-disc it extracts a disc
 * without any window and writes a success message or the exception text to the result file. With
 * two arguments starting with --verify it builds the launch command from the saved settings,
 * checks the files and controller, and writes a report. In every other case it opens the launcher
 * window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DefJamIconLauncher {
internal static class Program {
  [STAThread]
  static int Main(string[] args) {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // The launcher's own folder serves as the project root for builds and assets.
    string projectRoot = AppDomain.CurrentDomain.BaseDirectory;
    string settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Def Jam Icon Launcher", "Settings.xml");
    if (args.Length == 4 && args[0] == "--import-disc") {
      try {
        // The progress callback does nothing because no window shows progress here.
        DiscImport.Extract(args[1], Path.GetFullPath(args[2]), delegate(int progress) { });
        File.WriteAllText(args[3], "Disc imported successfully.");
        return 0;
      } catch (Exception exception) {
        File.WriteAllText(args[3], exception.ToString());
        return 1;
      }
    }
    if (args.Length == 2 && args[0] == "--verify") {
      string result = args[1];
      try {
        // The form is created but never shown. Only its settings and title are used.
        using (LauncherForm verifier = new LauncherForm(projectRoot, settingsPath)) {
          ProcessStartInfo start = verifier.ReadSettings().GameStartInfo(projectRoot);
          // Verification fails when either the executable or the assets/default.xex file is
          // missing.
          if (!File.Exists(start.FileName) || !File.Exists(Path.Combine(projectRoot, "assets", "default.xex"))) {
            throw new FileNotFoundException("Game executable or assets are missing");
          }
          XboxController.State ignored;
          int slot = XboxController.Read(out ignored);
          File.WriteAllLines(result, new string[] {
            verifier.Text,
            start.FileName,
            start.WorkingDirectory,
            start.Arguments,
            slot >= 0 ? "XInput controller slot " + (slot + 1) : "No XInput controller detected"
          });
        }
        return 0;
      } catch (Exception exception) {
        File.WriteAllText(result, exception.ToString());
        return 1;
      }
    }
    Application.Run(new LauncherForm(projectRoot, settingsPath));
    return 0;
  }
}
}
