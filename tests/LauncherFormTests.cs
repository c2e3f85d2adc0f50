/*
 * Opens the launcher window on a scratch installation folder and drives it through its controls.
 * The tests check what each page shows, and what Save, Restore defaults, Import and Play do to the
 * settings file, the status line and the game process. Play tests start a real game process from
 * an installed copy, so they end any running game in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static DefJamIconLauncher.Tests.Support;

namespace DefJamIconLauncher.Tests {
public class LauncherFormTests {
  [Fact]
  public void StartShowsDefaultsGraphicsAndAsksForTheDisc() {
    using (LauncherForm form = Open(Folder())) {
      Assert.NotNull(form.BackgroundImage);
      Assert.True(Find<ComboBox>(form, "Internal resolution").Parent.Visible);
      Assert.False(Find<ComboBox>(form, "Controller backend").Parent.Visible);
      // Index 1 is resolution scale 2, the same default the argument tests expect, and 24 is the
      // default dead zone percentage.
      Assert.Equal(1, Find<ComboBox>(form, "Internal resolution").SelectedIndex);
      Assert.Equal(24, Find<NumericUpDown>(form, "Left stick dead zone percentage").Value);
      Assert.Equal("Import your Def Jam: Icon disc to finish setup.", Status(form));
    }
  }

  [Fact]
  public void UnreadableSettingsGiveDefaults() {
    string root = Folder();
    Install(root);
    // The settings file is made unparseable to check that loading falls back to defaults and
    // reports this in the status line.
    Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath(root)));
    File.WriteAllText(SettingsPath(root), "not settings");
    using (LauncherForm form = Open(root)) {
      Assert.Equal(1, Find<ComboBox>(form, "Internal resolution").SelectedIndex);
      Assert.Equal("Settings could not be loaded. Using defaults.", Status(form));
    }
  }

  [Fact]
  public void SidebarShowsOnePageAndWindowSizeFollowsDisplayMode() {
    using (LauncherForm form = Open(Folder())) {
      Control[] onPages = {
        Find<ComboBox>(form, "Internal resolution"), Find<ComboBox>(form, "Controller backend"),
        Find<CheckBox>(form, "Mute game audio")
      };
      foreach (string shown in new[] { "Controls", "Audio", "Graphics" }) {
        Click(form, shown);
        // A page's first label is its heading.
        Assert.Equal(new[] { shown }, onPages.Where(control => control.Parent.Visible)
          .Select(control => control.Parent.Controls.OfType<Label>().First().Text));
      }
      ComboBox mode = Find<ComboBox>(form, "Display mode");
      ComboBox size = Find<ComboBox>(form, "Window size");
      // Window size is enabled only in display mode 1; the order 1, 2, 0 checks that it turns on
      // and then off again from each of the other modes.
      foreach (int index in new[] { 1, 2, 0 }) {
        mode.SelectedIndex = index;
        Assert.Equal(index == 1, size.Enabled);
      }
    }
  }

  [Fact]
  public void SaveWritesReplacesAndLoadsBackClamped() {
    string root = Folder();
    using (LauncherForm form = Open(root)) {
      Find<ComboBox>(form, "Gameplay frame rate").SelectedIndex = 0;
      Click(form, "Save settings");
      Assert.Equal("Settings saved.", Status(form));
      Assert.Contains("<FrameRate>30</FrameRate>", File.ReadAllText(SettingsPath(root)));
      Find<CheckBox>(form, "Mute game audio").Checked = true;
      Click(form, "Save settings");
    }
    // After two saves the settings folder holds only the settings file, so replacing it leaves no
    // other file behind.
    Assert.Equal(new[] { SettingsPath(root) }, Directory.GetFiles(Path.GetDirectoryName(SettingsPath(root))));
    string saved = File.ReadAllText(SettingsPath(root));
    Assert.Contains("<Mute>true</Mute>", saved);
    using (LauncherForm form = Open(root)) {
      Assert.Equal(0, Find<ComboBox>(form, "Gameplay frame rate").SelectedIndex);
      Assert.True(Find<CheckBox>(form, "Mute game audio").Checked);
    }
    // A stored window size of 7 is out of range and loads as index 3, the largest size.
    File.WriteAllText(SettingsPath(root), saved.Replace("<WindowSize>0</WindowSize>", "<WindowSize>7</WindowSize>"));
    using (LauncherForm form = Open(root)) {
      Assert.Equal(3, Find<ComboBox>(form, "Window size").SelectedIndex);
    }
  }

  [Fact]
  public void RestoreDefaultsResetsTheControlsAndWritesNothing() {
    string root = Folder();
    using (LauncherForm form = Open(root)) {
      Find<ComboBox>(form, "Display mode").SelectedIndex = 2;
      Find<NumericUpDown>(form, "Right stick dead zone percentage").Value = 40;
      Click(form, "Restore defaults");
      Assert.Equal(0, Find<ComboBox>(form, "Display mode").SelectedIndex);
      Assert.Equal(24, Find<NumericUpDown>(form, "Right stick dead zone percentage").Value);
      Assert.Equal("Defaults restored. Save or play to apply.", Status(form));
    }
    // Restoring defaults changes only the form; nothing is written until Save or Play.
    Assert.False(File.Exists(SettingsPath(root)));
  }

  [Fact]
  public void ImportRefusesAnExistingAssetsFolder() {
    string root = Folder();
    Directory.CreateDirectory(Path.Combine(root, "assets"));
    using (LauncherForm form = Open(root)) {
      Click(form, "Import disc ISO");
      Assert.Equal("An assets folder already exists in this installation.", Status(form));
      // The refusal comes before any file dialog opens, so the launcher stays the only open form.
      Assert.Single(Application.OpenForms.Cast<Form>());
    }
  }

  [Fact]
  public void PlaySavesStartsTheGameWithTheSettingsOnScreenAndCloses() {
    string root = Folder();
    Install(root);
    try {
      LauncherForm form = Open(root);
      Find<ComboBox>(form, "Gameplay frame rate").SelectedIndex = 0;
      Find<ComboBox>(form, "Display mode").SelectedIndex = 1;
      Find<ComboBox>(form, "Window size").SelectedIndex = 2;
      Find<ComboBox>(form, "Controller backend").SelectedIndex = 1;
      Find<NumericUpDown>(form, "Left stick dead zone percentage").Value = 50;
      // Frame rate index 0 is 30, which maps to a 59.94 refresh rate; display mode 1 with window
      // size 2 adds 1600 by 900; backend 1 is xinput; and a dead zone of 50 becomes 0.5.
      Click(form, "Play");
      Assert.True(form.IsDisposed);
      Assert.True(File.Exists(SettingsPath(root)));
      string arguments = Path.Combine(root, "game", "arguments.txt");
      // The started game records its arguments one per line, so the data root path appears here
      // without the quotes it carries in the argument string.
      Assert.True(Pump(() => File.Exists(arguments), 10000));
      Assert.Equal(new[] {
        "--video_mode_refresh_rate=59.94", "--resolution_scale=2", "--gpu_plugin=xenos",
        "--input_backend=xinput", "--vsync=true", "--vibration=true",
        "--left_stick_deadzone_percentage=0.5", "--right_stick_deadzone_percentage=0.24",
        "--audio_mute=false", "--game_data_root", Path.Combine(root, "assets"),
        "--fullscreen=false", "--window_width=1600", "--window_height=900"
      }, File.ReadAllLines(arguments));

      using (LauncherForm second = Open(root)) {
        Click(second, "Play");
        // While the game is still running, a second Play saves the settings but neither closes the
        // form nor starts another process.
        Assert.False(second.IsDisposed);
        Assert.Equal("Settings saved. Close the running game to apply them.", Status(second));
        Assert.Single(System.Diagnostics.Process.GetProcessesByName(Game));
      }
    } finally {
      EndGames();
    }
  }

  [Theory]
  [InlineData("game")]
  [InlineData("assets")]
  public void PlayWithoutTheGameOrAssetsCannotStart(string missing) {
    string root = Folder();
    Install(root);
    Directory.Delete(Path.Combine(root, missing), true);
    using (LauncherForm form = Open(root)) {
      // Starting fails with a message box, but the settings were already saved before the start
      // was tried, and no game process is left running.
      Assert.True(ClosingMessageBox(() => Click(form, "Play")));
      Assert.False(form.IsDisposed);
      Assert.Equal("Could not start the game.", Status(form));
      Assert.True(File.Exists(SettingsPath(root)));
      Assert.Empty(System.Diagnostics.Process.GetProcessesByName(Game));
    }
  }
}
}
