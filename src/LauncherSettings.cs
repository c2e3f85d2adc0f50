/*
 * Holds the launcher options as public fields that XmlSerializer writes to and reads from a
 * settings file. Load fills in defaults when the file is absent and clamps every numeric option
 * back into range. Save writes through a temporary file so the settings file is swapped in one
 * step. GameStartInfo turns the current options into the executable path, working directory and
 * command-line flags for the game.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DefJamIconLauncher {
public sealed class LauncherSettings {
  static readonly XmlSerializer Serializer = new XmlSerializer(typeof(LauncherSettings));
  public int ResolutionScale = 2;
  public int FrameRate = 60;
  public int DisplayMode;
  public int WindowSize;
  public bool Vsync = true;
  public bool UseXInput;
  public bool Vibration = true;
  public int LeftDeadzone = 24;
  public int RightDeadzone = 24;
  public bool Mute;

  public static LauncherSettings Load(string path) {
    if (!File.Exists(path)) return new LauncherSettings();
    LauncherSettings settings;
    using (FileStream stream = File.OpenRead(path)) {
      settings = (LauncherSettings)Serializer.Deserialize(stream);
    }
    // Values read from the file are forced into range before use: ResolutionScale 5 becomes 3 and
    // 0 becomes 1, and a deadzone of 80 becomes 50.
    settings.ResolutionScale = Math.Max(1, Math.Min(3, settings.ResolutionScale));
    // Any rate other than 30 falls back to 60, so 45 becomes 60.
    settings.FrameRate = settings.FrameRate == 30 ? 30 : 60;
    settings.DisplayMode = Math.Max(0, Math.Min(2, settings.DisplayMode));
    settings.WindowSize = Math.Max(0, Math.Min(3, settings.WindowSize));
    settings.LeftDeadzone = Math.Max(0, Math.Min(50, settings.LeftDeadzone));
    settings.RightDeadzone = Math.Max(0, Math.Min(50, settings.RightDeadzone));
    return settings;
  }

  public void Save(string path) {
    Directory.CreateDirectory(Path.GetDirectoryName(path));
    // The temporary file sits in the target's own directory because File.Replace and File.Move
    // need source and destination on the same volume.
    string temp = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString("N") + ".tmp");
    try {
      using (FileStream stream = File.Create(temp)) Serializer.Serialize(stream, this);
      if (File.Exists(path)) File.Replace(temp, path, null);
      else File.Move(temp, path);
    } finally {
      // This removes a leftover temporary file when serializing or replacing throws. After a
      // successful swap the file is already gone.
      if (File.Exists(temp)) File.Delete(temp);
    }
  }

  /// <summary>
  /// The two build output folders are probed in order, and the first one holding the executable
  /// wins. The game folder is used without a check.
  /// </summary>
  public ProcessStartInfo GameStartInfo(string projectRoot) {
    string workingDirectory = Path.Combine(projectRoot, "out", "build", "windows-clang");
    if (!File.Exists(Path.Combine(workingDirectory, "defjamicon-cutscene.exe"))) {
      workingDirectory = Path.Combine(projectRoot, "out", "build", "win-amd64-release");
    }
    if (!File.Exists(Path.Combine(workingDirectory, "defjamicon-cutscene.exe"))) {
      workingDirectory = Path.Combine(projectRoot, "game");
    }
    string data = Path.Combine(projectRoot, "assets");
    List<string> args = new List<string> {
      "--video_mode_refresh_rate=" + (FrameRate == 30 ? "59.94" : "120"),
      "--resolution_scale=" + ResolutionScale,
      "--gpu_plugin=xenos",
      "--input_backend=" + (UseXInput ? "xinput" : "sdl"),
      "--vsync=" + Flag(Vsync),
      "--vibration=" + Flag(Vibration),
      "--left_stick_deadzone_percentage=" + Fraction(LeftDeadzone),
      "--right_stick_deadzone_percentage=" + Fraction(RightDeadzone),
      "--audio_mute=" + Flag(Mute),
      "--game_data_root \"" + data + "\""
    };
    // DisplayMode 0 adds no flag, 1 passes --fullscreen=false, and 2 passes --fullscreen=true with
    // exclusive mode off.
    if (DisplayMode != 0) {
      args.Add("--fullscreen=" + Flag(DisplayMode == 2));
      if (DisplayMode == 2) args.Add("--fullscreen_exclusive=false");
    }
    // WindowSize picks a row of the table, so 2 gives 1600 by 900. Load keeps it within 0 to 3,
    // which keeps the index in bounds.
    if (DisplayMode == 1 && WindowSize > 0) {
      int[,] sizes = {{0, 0}, {1280, 720}, {1600, 900}, {1920, 1080}};
      args.Add("--window_width=" + sizes[WindowSize, 0]);
      args.Add("--window_height=" + sizes[WindowSize, 1]);
    }
    return new ProcessStartInfo(Path.Combine(workingDirectory, "defjamicon-cutscene.exe"), string.Join(" ", args)) {
      WorkingDirectory = workingDirectory, UseShellExecute = false
    };
  }

  /// <summary>
  /// Converts a percentage to a fraction with a dot separator in any locale, so 24 becomes "0.24"
  /// and 50 becomes "0.5".
  /// </summary>
  static string Fraction(int value) {
    return (value / 100.0).ToString("0.##", CultureInfo.InvariantCulture);
  }

  static string Flag(bool value) { return value ? "true" : "false"; }
}
}
