/*
 * Builds minimal disc images in a scratch folder and checks that DiscImport.Extract refuses images
 * with no game partition, images that are not the expected game and images with unsafe names,
 * leaving no output behind. Disc lays out a volume header and a root directory of chained entries,
 * with all file contents left as zeros.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using static DefJamIconLauncher.Tests.Support;

namespace DefJamIconLauncher.Tests {
public class DiscImportTests {
  /// <summary>
  /// Writes a disc image with its game partition at 0: the volume header in sector 32, the root
  /// directory in sector 33 and each file, all zeros, from sector 34 on. The root's entries are
  /// chained through their right links. With no file names the image has no partition at all.
  /// </summary>
  public static string Disc(string folder, params object[] files) {
    const int sector = 2048;
    int count = files.Length / 2;
    long size = 34L * sector;
    // Each file takes whole sectors: a length of 1 adds 2048 bytes, a length of 2049 adds 4096,
    // and a length of 0 adds nothing.
    for (int index = 0; index < count; index++) size += ((int)files[2 * index + 1] + sector - 1) / sector * sector;
    byte[] image = new byte[size];
    if (count > 0) {
      Encoding.ASCII.GetBytes("MICROSOFT*XBOX*MEDIA").CopyTo(image, 32 * sector);
      // The header fields at offsets 20 and 24 give the root directory's sector and its size in
      // bytes.
      BitConverter.GetBytes(33).CopyTo(image, 32 * sector + 20);
      BitConverter.GetBytes(sector).CopyTo(image, 32 * sector + 24);
    }
    int entry = 0, data = 34;
    for (int index = 0; index < count; index++) {
      string name = (string)files[2 * index];
      int length = (int)files[2 * index + 1];
      int at = 33 * sector + entry;
      // Each entry is 14 bytes plus the name, padded to a multiple of 4, so "media" takes 20
      // bytes; the next entry starts at 20 and the right link stores 20 / 4 = 5, while the last
      // entry keeps link 0.
      entry += (14 + name.Length + 3) / 4 * 4;
      if (index + 1 < count) BitConverter.GetBytes((ushort)(entry / 4)).CopyTo(image, at + 2);
      BitConverter.GetBytes(data).CopyTo(image, at + 4);
      BitConverter.GetBytes(length).CopyTo(image, at + 8);
      image[at + 13] = (byte)name.Length;
      Encoding.ASCII.GetBytes(name).CopyTo(image, at + 14);
      data += (length + sector - 1) / sector;
    }
    string path = Path.Combine(folder, "disc.iso");
    File.WriteAllBytes(path, image);
    return path;
  }

  [Theory]
  [InlineData(null, 0, "No Xbox 360 game partition was found in this ISO.")]
  [InlineData("readme.txt", 4, "This disc does not match")]
  [InlineData("default.xex", 4, "This disc does not match")]
  [InlineData("default.xex", 8105984, "This disc does not match")]
  [InlineData("..", 4, "Unsafe filename in disc image.")]
  public void ExtractRefusesOtherDiscsAndLeavesNothingBehind(string name, int size, string message) {
    string folder = Folder();
    string iso = name == null ? Disc(folder) : Disc(folder, "media", 1, name, size);
    string destination = Path.Combine(folder, "install", "assets");
    InvalidDataException refusal = Assert.Throws<InvalidDataException>(() => DiscImport.Extract(iso, destination, delegate { }));
    Assert.StartsWith(message, refusal.Message);
    // The install folder must exist afterward, since GetFileSystemEntries would otherwise throw,
    // yet it must be empty.
    Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "install")));
  }

  [Fact]
  public void ExtractRefusesAnExistingDestination() {
    string folder = Folder();
    string destination = Directory.CreateDirectory(Path.Combine(folder, "assets")).FullName;
    // This disc has no partition at all, so the refusal shows that the destination is checked
    // before the image is read.
    IOException refusal = Assert.Throws<IOException>(() => DiscImport.Extract(Disc(folder), destination, delegate { }));
    Assert.Equal("The destination already exists. Choose a fresh folder.", refusal.Message);
  }
}
}
