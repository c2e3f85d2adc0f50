/*
 * A fixed-size WinForms window for editing the launcher settings, importing a disc image, testing
 * an XInput controller and starting the game. The constructor lays out every control with the
 * static helpers at the end, wires their events, and then loads saved settings into the controls.
 * ApplySettings and ReadSettings convert between a LauncherSettings object and the control states.
 * SaveSettings writes that object to disk and, when Play was pressed, starts the game and closes
 * the form. The controller tester polls only while the Controls page is shown, and rumblingPad
 * tracks which pad must be stopped by the rumble timer, a page change or disposal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DefJamIconLauncher {
  sealed class LauncherForm : Form {
    static readonly Color Ink = Color.FromArgb(25, 28, 36);
    static readonly Color Muted = Color.FromArgb(84, 89, 99);
    static readonly Color Accent = Color.FromArgb(23, 70, 176);
    static readonly Color Line = Color.FromArgb(214, 218, 226);
    static readonly Color Pale = Color.FromArgb(236, 241, 254);
    static readonly Color White = Color.White;

    readonly string projectRoot;
    readonly string settingsPath;
    /// <summary>
    /// pages and navigation are parallel arrays indexed 0 Graphics, 1 Controls, 2 Audio; ShowPage
    /// relies on the same index meaning the same page in both.
    /// </summary>
    readonly Panel[] pages = new Panel[3];
    readonly Button[] navigation = new Button[3];
    readonly Bitmap marble;
    readonly ComboBox renderScale;
    readonly ComboBox frameRate;
    readonly ComboBox displayMode;
    readonly ComboBox windowSize;
    readonly ComboBox backend;
    readonly CheckBox vsync;
    readonly CheckBox vibration;
    readonly CheckBox mute;
    readonly NumericUpDown leftDeadzone;
    readonly NumericUpDown rightDeadzone;
    readonly Label feedback;
    readonly Label padStatus;
    readonly Label buttonStatus;
    readonly Label stickStatus;
    readonly Button rumbleButton;
    /// <summary>
    /// Polls the controller every 80 ms, but ShowPage enables it only while the Controls page is
    /// visible.
    /// </summary>
    readonly Timer controllerTimer = new Timer { Interval = 80 };
    /// <summary>
    /// Sets how long a test rumble lasts before EndRumble turns it off.
    /// </summary>
    readonly Timer rumbleTimer = new Timer { Interval = 350 };
    /// <summary>
    /// -1 means no pad is rumbling; otherwise it holds the pad index that EndRumble must stop.
    /// </summary>
    int rumblingPad = -1;

    public LauncherForm(string projectRoot, string settingsPath) {
      this.projectRoot = projectRoot;
      this.settingsPath = settingsPath;
      Text = "Def Jam Icon Launcher";
      ClientSize = new Size(896, 626);
      AutoScaleDimensions = new SizeF(96F, 96F);
      AutoScaleMode = AutoScaleMode.Dpi;
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      Font = new Font("Segoe UI", 10F);
      ForeColor = Ink;
      // The bitmap matches the client size and belongs to this form, which frees it in Dispose.
      marble = Marble.Create(896, 626);
      BackgroundImage = marble;
      BackgroundImageLayout = ImageLayout.Stretch;

      Label title = Caption(this, "DEF JAM ICON", 31, 19, 600, 57, 33, true);
      title.Font = new Font("Bahnschrift", 33F, FontStyle.Bold);
      Caption(this, "RECOMPILED   /   WINDOWS LAUNCHER", 35, 79, 540, 23, 11, true).ForeColor = Accent;
      Button play = Action(this, "Play", 708, 36, 152, 53, true);
      // Play saves and then launches; as AcceptButton it also responds to Enter.
      play.Click += delegate { SaveSettings(true); };
      AcceptButton = play;

      Panel sidebar = PanelAt(this, 36, 138, 185, 384);
      Caption(sidebar, "SETTINGS", 17, 18, 150, 24, 10, true).ForeColor = Muted;
      Button import = Action(sidebar, "Import disc ISO", 12, 325, 159, 41, false);
      import.Click += async delegate { await ImportDisc(play, import); };
      string[] pageNames = { "Graphics", "Controls", "Audio" };
      for (int index = 0; index < pageNames.Length; index++) {
        // The loop variable is copied so that each Click handler keeps its own page number instead
        // of the loop's final value.
        int page = index;
        // Buttons stack 50 px apart, at y = 58, 108 and 158.
        navigation[index] = Action(sidebar, pageNames[index], 12, 58 + 50 * index, 159, 41, false);
        navigation[index].TextAlign = ContentAlignment.MiddleLeft;
        navigation[index].Padding = new Padding(10, 0, 0, 0);
        navigation[index].Click += delegate { ShowPage(page); };
        // All three pages share the same bounds, so only visibility decides which one is seen.
        pages[index] = PanelAt(this, 241, 138, 619, 384);
      }

      Panel graphics = pages[0];
      Heading(graphics, "Graphics", "Set rendering resolution and gameplay frame rate.");
      renderScale = Pick(graphics, "Internal resolution", 100,
        "1×  Native", "2×  Enhanced", "3×  High GPU load");
      frameRate = Pick(graphics, "Gameplay frame rate", 143, "30 FPS", "60 FPS");
      displayMode = Pick(graphics, "Display mode", 186,
        "Game default", "Windowed", "Borderless fullscreen");
      windowSize = Pick(graphics, "Window size", 229,
        "Game default", "1280 × 720", "1600 × 900", "1920 × 1080");
      // Window size applies only in Windowed mode (index 1). Setting SelectedIndex from
      // ApplySettings also raises this event, so the enabled state follows the loaded settings.
      displayMode.SelectedIndexChanged += delegate {
        windowSize.Enabled = displayMode.SelectedIndex == 1;
      };
      vsync = Toggle(graphics, "Vertical sync", 275);
      Caption(graphics, "Story cutscenes target 29.97 FPS.", 24, 330, 560, 28, 10, false).ForeColor = Muted;

      Panel controls = pages[1];
      Heading(controls, "Controls", "Choose controller input, rumble, and stick dead zones.");
      backend = Pick(controls, "Controller backend", 100,
        "SDL  (recommended)", "Windows XInput");
      leftDeadzone = Deadzone(controls, "Left stick dead zone", 143);
      rightDeadzone = Deadzone(controls, "Right stick dead zone", 184);
      vibration = Toggle(controls, "Controller vibration", 220);
      Panel tester = PanelAt(controls, 24, 261, 569, 100);
      tester.BackColor = Pale;
      padStatus = Caption(tester, "Xbox controller test", 12, 8, 423, 24, 11, true);
      buttonStatus = Caption(tester, "", 12, 36, 535, 21, 10, false);
      stickStatus = Caption(tester, "", 12, 62, 535, 24, 10, false);
      rumbleButton = Action(tester, "Test rumble", 438, 8, 117, 29, false);
      rumbleButton.Enabled = false;
      rumbleButton.Click += delegate { TestRumble(); };
      controllerTimer.Tick += delegate { RefreshController(); };
      rumbleTimer.Tick += delegate { EndRumble(); };

      Panel audio = pages[2];
      Heading(audio, "Audio", "Control game audio output.");
      mute = Toggle(audio, "Mute game audio", 101);

      Panel footer = PanelAt(this, 36, 542, 824, 62);
      feedback = Caption(footer, "", 13, 17, 490, 26, 10, false);
      Button reset = Action(footer, "Restore defaults", 503, 12, 143, 38, false);
      // Only the controls change here; nothing is written until Save or Play.
      reset.Click += delegate {
        ApplySettings(new LauncherSettings());
        SetStatus("Defaults restored. Save or play to apply.", false);
      };
      Button save = Action(footer, "Save settings", 659, 12, 153, 38, false);
      save.Click += delegate { SaveSettings(false); };

      // Only these exception types fall back to defaults; any other exception escapes the
      // constructor.
      try {
        ApplySettings(LauncherSettings.Load(settingsPath));
      } catch (Exception error) when (
        error is IOException || error is UnauthorizedAccessException || error is InvalidOperationException) {
        ApplySettings(new LauncherSettings());
        SetStatus("Settings could not be loaded. Using defaults.", true);
      }
      // Starting on page 0 also leaves the controller timer off.
      ShowPage(0);
      // When this message is shown, it replaces any load-failure message set above.
      if (!File.Exists(Path.Combine(projectRoot, "assets", "default.xex"))) {
        SetStatus("Import your Def Jam: Icon disc to finish setup.", false);
      }
    }

    /// <summary>
    /// Extracts the chosen ISO into projectRoot/assets on a worker thread. It refuses whenever an
    /// assets folder already exists, even a partly filled one. Progress&lt;int&gt; is created on
    /// the UI thread, so its callbacks run there and may update the label. Play and Import stay
    /// disabled, and closing the form is cancelled until the finally block runs.
    /// </summary>
    async Task ImportDisc(Button play, Button import) {
      string assets = Path.Combine(projectRoot, "assets");
      if (Directory.Exists(assets)) {
        SetStatus("An assets folder already exists in this installation.", false);
        return;
      }
      using (OpenFileDialog picker = new OpenFileDialog()) {
        picker.Title = "Select your Xbox 360 disc image";
        picker.Filter = "Xbox 360 disc image (*.iso)|*.iso";
        if (picker.ShowDialog(this) != DialogResult.OK) {
          return;
        }
        string iso = picker.FileName;
        play.Enabled = import.Enabled = false;
        SetStatus("Checking the disc image…", false);
        IProgress<int> progress = new Progress<int>(amount => {
          SetStatus("Extracting game files… " + amount + "%", false);
        });
        FormClosingEventHandler blockClosing = (sender, closing) => {
          closing.Cancel = true;
        };
        FormClosing += blockClosing;
        try {
          // progress.Report is passed as a plain callback, so Extract reports percentages without
          // knowing about the form.
          await Task.Run(() => DiscImport.Extract(iso, assets, progress.Report));
          SetStatus("Game data ready.", false);
        } catch (Exception error) when (
          error is IOException || error is UnauthorizedAccessException || error is InvalidDataException) {
          SetStatus("Disc import failed.", true);
          MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        } finally {
          FormClosing -= blockClosing;
          play.Enabled = import.Enabled = true;
        }
      }
    }

    void ShowPage(int index) {
      for (int page = 0; page < pages.Length; page++) {
        bool active = index == page;
        pages[page].Visible = active;
        navigation[page].BackColor = active ? Pale : White;
        navigation[page].ForeColor = active ? Accent : Ink;
      }
      // Refreshes straight away so the tester is not stale until the first 80 ms tick; any other
      // page stops a test rumble in progress.
      if (index == 1) {
        RefreshController();
      } else {
        EndRumble();
      }
      controllerTimer.Enabled = index == 1;
    }

    void ApplySettings(LauncherSettings settings) {
      // The stored values must fall within each list, and the dead zones within 0 to 50, or the
      // setters throw ArgumentOutOfRangeException. ResolutionScale 1 to 3 maps to indexes 0 to 2.
      // A FrameRate of 30 selects index 0 and any other value selects 60 FPS. DisplayMode and
      // WindowSize are stored as indexes.
      renderScale.SelectedIndex = settings.ResolutionScale - 1;
      frameRate.SelectedIndex = settings.FrameRate == 30 ? 0 : 1;
      displayMode.SelectedIndex = settings.DisplayMode;
      windowSize.SelectedIndex = settings.WindowSize;
      vsync.Checked = settings.Vsync;
      backend.SelectedIndex = settings.UseXInput ? 1 : 0;
      leftDeadzone.Value = settings.LeftDeadzone;
      rightDeadzone.Value = settings.RightDeadzone;
      vibration.Checked = settings.Vibration;
      mute.Checked = settings.Mute;
    }

    /// <summary>
    /// Inverse of ApplySettings: index 2 gives ResolutionScale 3, and frame-rate index 0 gives 30,
    /// otherwise 60.
    /// </summary>
    internal LauncherSettings ReadSettings() {
      return new LauncherSettings {
        ResolutionScale = renderScale.SelectedIndex + 1,
        FrameRate = frameRate.SelectedIndex == 0 ? 30 : 60,
        DisplayMode = displayMode.SelectedIndex,
        WindowSize = windowSize.SelectedIndex,
        Vsync = vsync.Checked,
        UseXInput = backend.SelectedIndex == 1,
        LeftDeadzone = (int)leftDeadzone.Value,
        RightDeadzone = (int)rightDeadzone.Value,
        Vibration = vibration.Checked,
        Mute = mute.Checked
      };
    }

    /// <summary>
    /// Settings are saved before any launch check, so they are kept even when the game is already
    /// running or missing. The running-process lookup only counts matches, and each Process object
    /// is disposed at once. Checks then run in order: executable exists, default.xex exists, start,
    /// close the launcher.
    /// </summary>
    void SaveSettings(bool launch) {
      try {
        LauncherSettings settings = ReadSettings();
        settings.Save(settingsPath);
        if (launch) {
          ProcessStartInfo start = settings.GameStartInfo(projectRoot);
          string processName = Path.GetFileNameWithoutExtension(start.FileName);
          Process[] running = Process.GetProcessesByName(processName);
          foreach (Process process in running) {
            process.Dispose();
          }
          if (running.Length != 0) {
            SetStatus("Settings saved. Close the running game to apply them.", false);
            return;
          }
          if (!File.Exists(start.FileName)) {
            throw new FileNotFoundException("The game build could not be found.", start.FileName);
          }
          string defaultXex = Path.Combine(projectRoot, "assets", "default.xex");
          if (!File.Exists(defaultXex)) {
            throw new FileNotFoundException("Import your Def Jam: Icon disc to finish setup.");
          }
          // The Process handle is released right away; the launcher does not wait for the game.
          using (Process.Start(start)) { }
          Close();
        } else {
          SetStatus("Settings saved.", false);
        }
      } catch (Exception error) when (
        error is IOException || error is UnauthorizedAccessException || error is InvalidOperationException || error is Win32Exception) {
        SetStatus(launch ? "Could not start the game." : "Could not save settings.", true);
        MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    void RefreshController() {
      XboxController.State state;
      // Returns the index of the pad read, or a negative value when none is connected.
      int pad = XboxController.Read(out state);
      rumbleButton.Enabled = pad >= 0;
      padStatus.Text = pad >= 0
        ? "Xbox controller " + (pad + 1) + " connected"
        : "No XInput controller detected";
      buttonStatus.Text = pad >= 0 ? "Buttons  " + PressedButtons(state.Buttons) : "Connect an Xbox controller to test input here.";
      stickStatus.Text = pad >= 0
        ? string.Format(
          "Left {0,4}%, {1,4}%     Right {2,4}%, {3,4}%     LT {4,3}%   RT {5,3}%",
          Axis(state.LeftX), Axis(state.LeftY), Axis(state.RightX), Axis(state.RightY),
          state.LeftTrigger * 100 / 255, state.RightTrigger * 100 / 255)
        : "SDL can also use compatible non-XInput controllers in the game.";
    }

    /// <summary>
    /// Scales a signed stick value to a percentage: 32767 → 99.997 → 100, -32768 → -100, 16384 →
    /// 50.
    /// </summary>
    static int Axis(short value) {
      return (int)Math.Round(value * 100.0 / 32768);
    }

    /// <summary>
    /// Bit i of the mask maps to names[i]; null entries for bits 10 and 11 are never listed.
    /// Example: 0x1001 sets bits 0 and 12, giving "Up  A". With no buttons pressed, a dash is
    /// shown.
    /// </summary>
    static string PressedButtons(ushort buttons) {
      string[] names = {
        "Up", "Down", "Left", "Right", "Menu", "View", "LS", "RS",
        "LB", "RB", null, null, "A", "B", "X", "Y"
      };
      List<string> pressed = new List<string>();
      for (int bit = 0; bit < names.Length; bit++) {
        if (names[bit] != null && (buttons & (1 << bit)) != 0) {
          pressed.Add(names[bit]);
        }
      }
      return pressed.Count == 0 ? "—" : string.Join("  ", pressed.ToArray());
    }

    /// <summary>
    /// Stops any earlier rumble first, so at most one pad is tracked. The pad is read again so the
    /// currently connected one is used. If Rumble reports failure, nothing is tracked and the timer
    /// does not start.
    /// </summary>
    void TestRumble() {
      EndRumble();
      XboxController.State state;
      int pad = XboxController.Read(out state);
      if (pad < 0 || !XboxController.Rumble(pad, true)) {
        return;
      }
      rumblingPad = pad;
      rumbleTimer.Start();
    }

    /// <summary>
    /// Can be called repeatedly; the stop command goes out only when a pad is tracked.
    /// </summary>
    void EndRumble() {
      rumbleTimer.Stop();
      if (rumblingPad >= 0) {
        XboxController.Rumble(rumblingPad, false);
      }
      rumblingPad = -1;
    }

    /// <summary>
    /// Errors are shown in red; normal messages use the muted colour.
    /// </summary>
    void SetStatus(string text, bool error) {
      feedback.Text = text;
      feedback.ForeColor = error ? Color.Firebrick : Muted;
    }

    /// <summary>
    /// Stops any rumble before the timers are disposed, so a controller is not left vibrating after
    /// the form closes.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing) {
        EndRumble();
        controllerTimer.Dispose();
        rumbleTimer.Dispose();
        marble.Dispose();
      }
      base.Dispose(disposing);
    }

    static void Heading(Control page, string title, string description) {
      Caption(page, title, 24, 16, 570, 41, 23, true);
      Caption(page, description, 24, 61, 570, 24, 10, false).ForeColor = Muted;
    }

    /// <summary>
    /// Coordinates are 96-DPI pixels, and AutoScaleMode.Dpi scales them on other displays.
    /// </summary>
    static Panel PanelAt(Control parent, int x, int y, int width, int height) {
      Panel panel = new Panel {
        Bounds = new Rectangle(x, y, width, height),
        BackColor = White,
        BorderStyle = BorderStyle.FixedSingle
      };
      parent.Controls.Add(panel);
      return panel;
    }

    /// <summary>
    /// Labels are transparent so the marble background or panel colour shows through, and
    /// AutoEllipsis trims text that does not fit the fixed width.
    /// </summary>
    static Label Caption(Control parent, string text, int x, int y, int width, int height, int size, bool bold) {
      Label label = new Label {
        Text = text,
        Bounds = new Rectangle(x, y, width, height),
        TextAlign = ContentAlignment.MiddleLeft,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
        AutoEllipsis = true
      };
      parent.Controls.Add(label);
      return label;
    }

    /// <summary>
    /// A primary button is filled with the accent colour; the others are white with a light border.
    /// </summary>
    static Button Action(Control parent, string text, int x, int y, int width, int height, bool primary) {
      Button button = new Button {
        Text = text,
        Bounds = new Rectangle(x, y, width, height),
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Accent : White,
        ForeColor = primary ? White : Ink,
        UseVisualStyleBackColor = false
      };
      button.FlatAppearance.BorderColor = primary ? Accent : Line;
      parent.Controls.Add(button);
      return button;
    }

    /// <summary>
    /// Places a bold caption at x 24 and the list at x 315 on the same row. DropDownList blocks
    /// typed text, so SelectedIndex always refers to one of the options.
    /// </summary>
    static ComboBox Pick(Control parent, string title, int y, params string[] options) {
      Caption(parent, title, 24, y, 260, 30, 10, true);
      ComboBox box = new ComboBox {
        Bounds = new Rectangle(315, y, 278, 30),
        DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = title
      };
      box.Items.AddRange(options);
      parent.Controls.Add(box);
      return box;
    }

    static CheckBox Toggle(Control parent, string title, int y) {
      CheckBox check = new CheckBox {
        Text = title,
        Bounds = new Rectangle(24, y, 400, 29)
      };
      parent.Controls.Add(check);
      return check;
    }

    static NumericUpDown Deadzone(Control parent, string title, int y) {
      Caption(parent, title, 24, y, 260, 29, 10, true);
      // Minimum keeps its default of 0 and no decimal places are set, so values are whole numbers
      // from 0 to 50, matching the (int) casts in ReadSettings.
      NumericUpDown value = new NumericUpDown {
        Bounds = new Rectangle(315, y, 110, 29),
        Maximum = 50,
        AccessibleName = title + " percentage"
      };
      parent.Controls.Add(value);
      // A separate label shows the percent sign to the right of the number box.
      Caption(parent, "%", 433, y, 35, 29, 10, false);
      return value;
    }
  }
}
