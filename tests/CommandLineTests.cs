/*
 * Runs the built launcher as its own process in its --import-disc and --verify modes, then checks
 * the result Run returns and the text file that each mode writes its outcome into. A refused run
 * returns 1 and writes the exception's type followed by its message. A good --verify returns 0 and
 * writes five lines that end with the controller slot.
 */
using System.IO;
using Xunit;
using static DefJamIconLauncher.Tests.Support;

namespace DefJamIconLauncher.Tests {
/// <summary>Runs the built DefJamIconLauncher.exe under Mono with its command-line modes.</summary>
public class CommandLineTests {
  [Fact]
  public void ImportDiscWritesWhyTheDiscIsRefused() {
    string folder = Folder();
    // A disc that holds only a 4-byte default.xex has a partition but is not the game, so the
    // import must fail before any assets folder appears.
    string iso = DiscImportTests.Disc(folder, "default.xex", 4);
    string result = Path.Combine(folder, "result.txt");
    Assert.Equal(1, Run(Built("DefJamIconLauncher.exe"), folder, null, "--import-disc", iso, Path.Combine(folder, "assets"), result));
    Assert.StartsWith("System.IO.InvalidDataException: This disc does not match", File.ReadAllText(result));
    Assert.False(Directory.Exists(Path.Combine(folder, "assets")));
  }

  [Theory]
  [InlineData("2 0 0 0 0 0 0 0", "XInput controller slot 3")]
  [InlineData(null, "No XInput controller detected")]
  public void VerifyWritesTheLaunchAndTheControllerSlot(string pad, string slot) {
    string root = Folder();
    File.Copy(Built("DefJamIconLauncher.exe"), Path.Combine(root, "DefJamIconLauncher.exe"));
    File.Copy(Built("libxinput1_4.so"), Path.Combine(root, "libxinput1_4.so"));
    Install(root);
    string padFile = Path.Combine(root, "pad");
    // With no pad data the file is never written, which reads as no controller; pad field 2 shows
    // as slot 3.
    if (pad != null) File.WriteAllText(padFile, pad);
    string result = Path.Combine(root, "result.txt");
    Assert.Equal(0, Run(Path.Combine(root, "DefJamIconLauncher.exe"), root, padFile, "--verify", result));
    Assert.Equal(new[] {
      "Def Jam Icon Launcher",
      Path.Combine(root, "game", Game + ".exe"),
      Path.Combine(root, "game"),
      new LauncherSettings().GameStartInfo(root).Arguments,
      slot
    }, File.ReadAllLines(result));

    // Removing a single asset is enough to turn --verify into a failure, with result 1 and the
    // missing-files message.
    File.Delete(Path.Combine(root, "assets", "default.xex"));
    Assert.Equal(1, Run(Path.Combine(root, "DefJamIconLauncher.exe"), root, padFile, "--verify", result));
    Assert.StartsWith("System.IO.FileNotFoundException: Game executable or assets are missing", File.ReadAllText(result));
  }
}
}
