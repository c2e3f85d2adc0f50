/*
 * Drives the Controls page of an open launcher window while the XInput library reads the pad state
 * from the file named by XINPUT_STUB_PAD. The library also appends each rumble request to that
 * path plus .motors. Tests rewrite the pad file and pump messages until the page's polling shows
 * the new state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static DefJamIconLauncher.Tests.Support;

namespace DefJamIconLauncher.Tests {
/// <summary>Runs the Controls page against the XInput stand-in, whose pad is described in a file.</summary>
public class ControllerTests : IDisposable {
  /// <summary>
  /// xUnit builds a new instance for each test, so each test gets its own pad path in a fresh
  /// folder, and no file exists there until the test writes one.
  /// </summary>
  readonly string pad = Path.Combine(Folder(), "pad");

  public ControllerTests() {
    Environment.SetEnvironmentVariable("XINPUT_STUB_PAD", pad);
  }

  public void Dispose() {
    Environment.SetEnvironmentVariable("XINPUT_STUB_PAD", null);
  }

  /// <summary>
  /// Index 0 is the connection line, 1 the pressed buttons, and 2 the sticks and triggers.
  /// </summary>
  static string Line(Control form, int index) {
    return All<Label>(Find<Button>(form, "Test rumble").Parent).ElementAt(index).Text;
  }

  [Fact]
  public void ControlsPagePollsThePad() {
    using (LauncherForm form = Open(Folder())) {
      Click(form, "Controls");
      Assert.Equal("No XInput controller detected", Line(form, 0));
      Assert.False(Find<Button>(form, "Test rumble").Enabled);
      // Slot 1 with Up, the unnamed bit 10 and A pressed, LT full, the sticks at the edges and halfway.
      File.WriteAllText(pad, "1 5121 255 0 16384 -32768 0 32767");
      Assert.True(Pump(() => Line(form, 0) == "Xbox controller 2 connected", 2000));
      Assert.True(Find<Button>(form, "Test rumble").Enabled);
      Assert.Equal("Buttons  Up  A", Line(form, 1));
      Assert.Equal("Left   50%, -100%     Right    0%,  100%     LT 100%   RT   0%", Line(form, 2));
    }
  }

  [Fact]
  public void RumbleStopsAfterItsTimeOnLeavingThePageAndOnClosing() {
    File.WriteAllText(pad, "0 0 0 0 0 0 0 0");
    string motors = pad + ".motors";
    using (LauncherForm form = Open(Folder())) {
      Click(form, "Controls");
      Click(form, "Test rumble");
      Assert.Equal(new[] { "25000 16000" }, File.ReadAllLines(motors));
      // The second line is the stop written when the rumble's own time runs out; the two later
      // stops come from leaving for Audio and from disposing the form.
      Assert.True(Pump(() => File.ReadAllLines(motors).Length == 2, 2000));
      Click(form, "Test rumble");
      Click(form, "Audio");
      Click(form, "Controls");
      Click(form, "Test rumble");
    }
    Assert.Equal(new[] { "25000 16000", "0 0", "25000 16000", "0 0", "25000 16000", "0 0" }, File.ReadAllLines(motors));
  }
}
}
