/*
 * Calls XInput 1.4 through platform invoke. Read returns the first connected controller among
 * slots 0 to 3, and Rumble sets the motor speeds. A native result of 0 means success.
 */
using System.Runtime.InteropServices;

namespace DefJamIconLauncher {
internal static class XboxController {
  /// <summary>
  /// The layout matches the native vibration struct, with two 16-bit motor speeds.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct Motors { public ushort Left, Right; }

  /// <summary>
  /// Packet number and gamepad fields follow the native state layout in order, so the marshaller
  /// fills the struct directly.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct State {
    public uint PacketNumber;
    public ushort Buttons;
    public byte LeftTrigger;
    public byte RightTrigger;
    public short LeftX;
    public short LeftY;
    public short RightX;
    public short RightY;
  }

  [DllImport("xinput1_4.dll", ExactSpelling = true)]
  static extern uint XInputGetState(uint index, out State state);
  [DllImport("xinput1_4.dll", ExactSpelling = true)]
  static extern uint XInputSetState(uint index, ref Motors motors);

  /// <summary>
  /// Returns the slot index, or -1 with a zeroed state when no controller answers.
  /// </summary>
  public static int Read(out State state) {
    for (uint slot = 0; slot < 4; ++slot)
      if (XInputGetState(slot, out state) == 0) return (int)slot;
    state = new State();
    return -1;
  }

  public static bool Rumble(int index, bool enabled) {
    // When disabled, both speeds are zero, which stops the motors.
    Motors motors = enabled ? new Motors { Left = 25000, Right = 16000 } : new Motors();
    return XInputSetState((uint)index, ref motors) == 0;
  }
}
}
