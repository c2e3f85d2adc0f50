/*
 * Draws a pale marble texture pixel by pixel. Hashed lattice noise at two scales gives the grain,
 * and further noise warps a diagonal sine band to form darker veins. The finished grey values are
 * copied into a 32-bit bitmap in one block.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DefJamIconLauncher {
internal static class Marble {
  public static Bitmap Create(int width, int height) {
    Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
    int[] pixels = new int[width * height];
    for (int y = 0; y < height; ++y) {
      for (int x = 0; x < width; ++x) {
        // One noise cell spans 180 pixels.
        double nx = x / 180.0, ny = y / 180.0;
        double grain = Noise(nx, ny) + 0.35 * Noise(nx * 3, ny * 3);
        double warp = 2.4 * Noise(nx * 1.25 + 17.0, ny * 0.82) + 0.48 * Noise(nx * 4, ny * 4);
        // Vein nears 0 where the warped sine crosses zero, and those spots darken most. There
        // streak peaks at 29 + 19 = 48, so value stays between roughly 180 and 252.
        double vein = Math.Abs(Math.Sin(1.46 * nx + 0.82 * ny + warp));
        double streak = 29 * Math.Exp(-vein * 16) + 19 * Math.Exp(-vein * 5);
        int value = (int)(252 - 18 * grain - streak);
        // Blue is raised by 2 for a faint cool tint, reaching at most 254.
        pixels[y * width + x] = Color.FromArgb(value, value, value + 2).ToArgb();
      }
    }
    // Rows of a 32-bit format need no padding, so the flat array lines up with the locked memory
    // row for row.
    BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
    try { Marshal.Copy(pixels, 0, data.Scan0, pixels.Length); }
    finally { bitmap.UnlockBits(data); }
    return bitmap;
  }

  static double Noise(double x, double y) {
    int cellX = (int)Math.Floor(x), cellY = (int)Math.Floor(y);
    double fx = Fade(x - cellX), fy = Fade(y - cellY);
    double a = Mix(Sample(cellX, cellY), Sample(cellX + 1, cellY), fx);
    double b = Mix(Sample(cellX, cellY + 1), Sample(cellX + 1, cellY + 1), fx);
    return Mix(a, b, fy);
  }

  /// <summary>
  /// Smoothstep, 3t² − 2t³, maps 0, 0.5 and 1 to themselves with zero slope at both ends, so
  /// neighbouring cells meet without creases.
  /// </summary>
  static double Fade(double value) { return value * value * (3 - 2 * value); }
  static double Mix(double a, double b, double amount) { return a + (b - a) * amount; }

  /// <summary>
  /// Gives each lattice point a fixed value in 0..1, so every call yields the same texture.
  /// </summary>
  static double Sample(int x, int y) {
    unchecked { uint hash = (uint)(x * 198491317 ^ y * 6542989); hash ^= hash >> 16; hash *= 0x7feb352du; hash ^= hash >> 15; return (hash & 0xffff) / 65535.0; }
  }
}
}
