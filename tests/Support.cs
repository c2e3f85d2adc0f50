using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The forms share one display and the stand-in game is found by its name, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DefJamIconLauncher.Tests {
static class Support {
  public const string Game = "defjamicon-cutscene";

  public static string Folder() {
    string path = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(path);
    return path;
  }

  /// <summary>A file that the build put beside the tests: the launcher or a stand-in.</summary>
  public static string Built(string name) {
    return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
  }

  public static string SettingsPath(string root) {
    return Path.Combine(root, "Def Jam Icon Launcher", "Settings.xml");
  }

  /// <summary>Puts the stand-in game in root/game and a placeholder assets/default.xex.</summary>
  public static void Install(string root) {
    Directory.CreateDirectory(Path.Combine(root, "game"));
    File.Copy(Built(Game + ".exe"), Path.Combine(root, "game", Game + ".exe"));
    Directory.CreateDirectory(Path.Combine(root, "assets"));
    File.WriteAllText(Path.Combine(root, "assets", "default.xex"), "");
  }

  public static LauncherForm Open(string root) {
    LauncherForm form = new LauncherForm(root, SettingsPath(root));
    form.Show();
    return form;
  }

  public static IEnumerable<T> All<T>(Control parent) where T : Control {
    foreach (Control child in parent.Controls) {
      if (child is T) yield return (T)child;
      foreach (T inner in All<T>(child)) yield return inner;
    }
  }

  /// <summary>The control with this text, or with this accessible name.</summary>
  public static T Find<T>(Control form, string name) where T : Control {
    return All<T>(form).Single(control => control.Text == name || control.AccessibleName == name);
  }

  public static void Click(Control form, string button) {
    Find<Button>(form, button).PerformClick();
  }

  /// <summary>The status line is the first label of the footer that holds Restore defaults.</summary>
  public static string Status(Control form) {
    return Find<Button>(form, "Restore defaults").Parent.Controls.OfType<Label>().First().Text;
  }

  /// <summary>Runs the window's messages, timers included, until the condition holds or time runs out.</summary>
  public static bool Pump(Func<bool> until, int milliseconds) {
    Stopwatch clock = Stopwatch.StartNew();
    while (!until() && clock.ElapsedMilliseconds < milliseconds) {
      Application.DoEvents();
      Thread.Sleep(10);
    }
    return until();
  }

  /// <summary>Runs action while a timer closes the first modal box it opens; says whether one opened.</summary>
  public static bool ClosingMessageBox(Action action) {
    bool shown = false;
    using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 }) {
      timer.Tick += delegate {
        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(open => open.Modal);
        if (box != null) {
          shown = true;
          box.Close();
        }
      };
      timer.Start();
      action();
    }
    return shown;
  }

  public static void EndGames() {
    foreach (Process game in Process.GetProcessesByName(Game)) {
      game.Kill();
      game.WaitForExit();
      game.Dispose();
    }
  }

  /// <summary>Runs the built launcher under Mono, as its users do, with its settings under home.</summary>
  public static int Run(string exe, string home, string pad, params string[] args) {
    ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(arg => "\"" + arg + "\""))) {
      UseShellExecute = false
    };
    start.EnvironmentVariables["XDG_DATA_HOME"] = home;
    if (pad != null) start.EnvironmentVariables["XINPUT_STUB_PAD"] = pad;
    using (Process process = Process.Start(start)) {
      Assert.True(process.WaitForExit(60000));
      return process.ExitCode;
    }
  }
}
}
