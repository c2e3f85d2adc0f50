/*
 * Checks LauncherSettings directly: how Load clamps stored values into the ranges the form offers,
 * and how GameStartInfo turns settings into the game's executable, working folder and command
 * line. Defaults is the argument string a fresh LauncherSettings produces before the data root and
 * display arguments are added.
 */
using System.Diagnostics;
using System.IO;
using Xunit;
using static DefJamIconLauncher.Tests.Support;

namespace DefJamIconLauncher.Tests {
public class LauncherSettingsTests {
  const string Defaults = "--video_mode_refresh_rate=120 --resolution_scale=2 --gpu_plugin=xenos --input_backend=sdl --vsync=true --vibration=true --left_stick_deadzone_percentage=0.24 --right_stick_deadzone_percentage=0.24 --audio_mute=false";

  /// <summary>
  /// The clamping shown here keeps resolution scale at 1 to 3, display mode at 0 to 2, window size
  /// at 0 to 3 and dead zones at 0 to 50; frame rate 45 becomes 60 while 30 stays.
  /// </summary>
  [Theory]
  [InlineData(9, 45, 5, 9, 99, 51, 3, 60, 2, 3, 50, 50)]
  [InlineData(-4, 30, -1, -2, -7, -1, 1, 30, 0, 0, 0, 0)]
  public void LoadClampsWhatTheGameAndFormCannotTake(int scale, int rate, int mode, int size, int left, int right,
      int wantScale, int wantRate, int wantMode, int wantSize, int wantLeft, int wantRight) {
    string path = Path.Combine(Folder(), "Settings.xml");
    File.WriteAllText(path, "<LauncherSettings><ResolutionScale>" + scale + "</ResolutionScale><FrameRate>" + rate +
      "</FrameRate><DisplayMode>" + mode + "</DisplayMode><WindowSize>" + size + "</WindowSize><LeftDeadzone>" + left +
      "</LeftDeadzone><RightDeadzone>" + right + "</RightDeadzone></LauncherSettings>");
    LauncherSettings settings = LauncherSettings.Load(path);
    Assert.Equal(new[] { wantScale, wantRate, wantMode, wantSize, wantLeft, wantRight }, new[] {
      settings.ResolutionScale, settings.FrameRate, settings.DisplayMode, settings.WindowSize,
      settings.LeftDeadzone, settings.RightDeadzone
    });
  }

  /// <summary>
  /// Display mode 0 adds nothing even when a window size is set, and mode 2 asks for non-exclusive
  /// fullscreen. Mode 1 adds fullscreen=false, with no dimensions for size 0 and 1920 by 1080 for
  /// size 3.
  /// </summary>
  [Theory]
  [InlineData(0, 3, "")]
  [InlineData(1, 0, " --fullscreen=false")]
  [InlineData(1, 3, " --fullscreen=false --window_width=1920 --window_height=1080")]
  [InlineData(2, 3, " --fullscreen=true --fullscreen_exclusive=false")]
  public void GameStartInfoAddsDisplayArguments(int mode, int size, string tail) {
    string root = Folder();
    ProcessStartInfo start = new LauncherSettings { DisplayMode = mode, WindowSize = size }.GameStartInfo(root);
    // In the single argument string, the data root path is quoted.
    Assert.Equal(Defaults + " --game_data_root \"" + Path.Combine(root, "assets") + "\"" + tail, start.Arguments);
  }

  [Fact]
  public void GameStartInfoMapsEachSetting() {
    LauncherSettings settings = new LauncherSettings {
      ResolutionScale = 3, FrameRate = 30, UseXInput = true, Vsync = false, Vibration = false,
      LeftDeadzone = 5, RightDeadzone = 50, Mute = true
    };
    // Dead zone percentages are divided by 100, so 5 gives 0.05 and 50 gives 0.5; a frame rate of
    // 30 gives a refresh rate of 59.94.
    Assert.StartsWith("--video_mode_refresh_rate=59.94 --resolution_scale=3 --gpu_plugin=xenos --input_backend=xinput --vsync=false --vibration=false --left_stick_deadzone_percentage=0.05 --right_stick_deadzone_percentage=0.5 --audio_mute=true --game_data_root",
      settings.GameStartInfo(Folder()).Arguments);
  }

  [Fact]
  public void GameStartInfoTakesTheFirstBuildFolderThatHoldsTheGame() {
    string root = Folder();
    string[] folders = {
      Path.Combine(root, "game"), Path.Combine(root, "out", "build", "win-amd64-release"),
      Path.Combine(root, "out", "build", "windows-clang")
    };
    // The game folder is the answer even when it does not exist.
    Assert.Equal(folders[0], new LauncherSettings().GameStartInfo(root).WorkingDirectory);
    foreach (string folder in new[] { folders[2], folders[1], folders[0] }) {
      Directory.CreateDirectory(folder);
      File.WriteAllText(Path.Combine(folder, Game + ".exe"), "");
    }
    // With all three present windows-clang wins; each deletion then hands the choice to
    // win-amd64-release and finally to the game folder.
    for (int index = 2; index >= 0; index--) {
      ProcessStartInfo start = new LauncherSettings().GameStartInfo(root);
      Assert.Equal(folders[index], start.WorkingDirectory);
      Assert.Equal(Path.Combine(folders[index], Game + ".exe"), start.FileName);
      File.Delete(start.FileName);
    }
  }
}
}
