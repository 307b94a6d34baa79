/*
 * Reads one game controller into a PadState snapshot. XInput slots are tried first, then the WinMM
 * joystick slots, and if neither finds a device the result is an empty, disconnected PadState.
 * Both readers fill the same 16 button slots (face buttons, shoulders, triggers, back/start, stick
 * clicks, then the d-pad) and scale the axes to -1..1. The joystick reader keeps the chosen device
 * id and its caps between calls and rescans at most once per second. XInput is switched off for
 * the rest of the run once its DLL or entry point is missing.
 */
using System;
using System.Runtime.InteropServices;

namespace FENDANIX
{
    /// <summary>
    /// Defaults describe no controller: disconnected, unsupported, all buttons false, axes zero,
    /// Xbox labels.
    /// </summary>
    public class PadState
    {
        public bool Connected, Supported;
        public string Name = "", Kind = "other";
        /// <summary>
        /// Labels[i] names Buttons[i], so both arrays share one index order.
        /// </summary>
        public string[] Labels = Pads.XboxLabels;
        public bool[] Buttons = new bool[16];
        public double LX, LY, RX, RY;   // -1..1, up is -1
    }

    // Finds the first controller Windows knows about, in whatever shape it takes.
    public static class Pads
    {
        /// <summary>
        /// Indices 6 and 7 are the triggers and 12 to 15 the d-pad, in the order the readers fill
        /// Buttons.
        /// </summary>
        public static readonly string[] XboxLabels =
            { "A", "B", "X", "Y", "LB", "RB", "LT", "RT", "Back", "Start", "LS", "RS", "Up", "Down", "Left", "Right" };
        static readonly string[] PsLabels =
            { "Square", "Cross", "Circle", "Tri", "L1", "R1", "L2", "R2", "Share", "Opt", "L3", "R3", "Up", "Down", "Left", "Right" };
        static readonly string[] PlainLabels =
            { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "11", "12", "Up", "Down", "Left", "Right" };

        // --- XInput ----------------------------------------------------------
        [StructLayout(LayoutKind.Sequential)]
        struct XINPUT_STATE
        {
            public uint Packet;
            /// <summary>
            /// Bit mask of digital buttons; the triggers are separate 0-255 bytes and the sticks
            /// signed 16-bit values.
            /// </summary>
            public ushort Buttons;
            public byte LT, RT;
            public short LX, LY, RX, RY;
        }

        [DllImport("xinput1_4.dll")]
        static extern int XInputGetState(int index, out XINPUT_STATE state);

        /// <summary>
        /// Latched on the first failed load so later reads skip XInput without throwing again.
        /// </summary>
        static bool xinputMissing;
        static PadState ReadXInput()
        {
            if (xinputMissing) return null;
            try
            {
                // The first of slots 0 to 3 that returns 0 (success) wins; any other pads are
                // ignored.
                for (int i = 0; i < 4; i++)
                    if (XInputGetState(i, out XINPUT_STATE s) == 0)
                    {
                        // Stick clicks use 0x0040 and 0x0080 inline, and a trigger counts as
                        // pressed above 30 of 255.
                        const ushort Back = 0x0020, Start = 0x0010, A = 0x1000, B = 0x2000,
                            X = 0x4000, Y = 0x8000, L = 0x0100, R = 0x0200, U = 0x0001, D = 0x0002, Le = 0x0004, Ri = 0x0008;
                        // Y is negated so up is -1: a raw LY of -32768 gives 1.0 and 32767 gives
                        // about -0.99997.
                        return new PadState
                        {
                            Connected = true, Name = "Xbox controller", Kind = "xbox", Supported = true,
                            Buttons = new bool[]
                            {
                                (s.Buttons & A) != 0, (s.Buttons & B) != 0, (s.Buttons & X) != 0, (s.Buttons & Y) != 0,
                                (s.Buttons & L) != 0, (s.Buttons & R) != 0, s.LT > 30, s.RT > 30,
                                (s.Buttons & Back) != 0, (s.Buttons & Start) != 0, (s.Buttons & 0x0040) != 0, (s.Buttons & 0x0080) != 0,
                                (s.Buttons & U) != 0, (s.Buttons & D) != 0, (s.Buttons & Le) != 0, (s.Buttons & Ri) != 0
                            },
                            LX = s.LX / 32768.0, LY = -s.LY / 32768.0, RX = s.RX / 32768.0, RY = -s.RY / 32768.0
                        };
                    }
            }
            catch (DllNotFoundException) { xinputMissing = true; }
            catch (EntryPointNotFoundException) { xinputMissing = true; }
            return null;
        }

        // --- joystick --------------------------------------------------------
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct JOYCAPS
        {
            public ushort Mid, Pid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
            public uint Xmin, Xmax, Ymin, Ymax, Zmin, Zmax, NumButtons, PeriodMin, PeriodMax;
            public uint Rmin, Rmax, Umin, Umax, Vmin, Vmax, Caps, MaxAxes, NumAxes, MaxButtons;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string RegKey;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string OemVxD;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct JOYINFOEX
        {
            /// <summary>
            /// Size must be set before each call, which Poll does.
            /// </summary>
            public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
        }

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        static extern uint joyGetDevCapsW(UIntPtr id, out JOYCAPS caps, uint size);
        [DllImport("winmm.dll")] static extern uint joyGetPosEx(uint id, ref JOYINFOEX info);
        [DllImport("winmm.dll")] static extern uint joyGetNumDevs();

        /// <summary>
        /// -1 means no cached device; joyCaps belongs to joyId and is overwritten on each rescan.
        /// </summary>
        static int joyId = -1;
        static JOYCAPS joyCaps;
        static DateTime nextScan = DateTime.MinValue;

        // Used only when XInput sees nothing. The WinMM slots are scanned at
        // most once a second, and no more than the first 16 of them.
        static PadState ReadJoystick()
        {
            // A cached device that still answers skips the scan and passes its reading on in info.
            if (joyId >= 0 && Poll(joyId, out JOYINFOEX info))
            { }
            else
            {
                // A lost device is dropped at once, even when the throttle then returns null.
                joyId = -1;
                if (DateTime.UtcNow < nextScan) return null;
                nextScan = DateTime.UtcNow.AddSeconds(1);
                uint n = Math.Min(joyGetNumDevs(), 16u);
                info = default(JOYINFOEX);
                // A slot is chosen only if both the position read and the caps query succeed, and
                // the loop stops at the first.
                for (uint i = 0; i < n && joyId < 0; i++)
                    if (Poll((int)i, out info) && joyGetDevCapsW((UIntPtr)i, out joyCaps, (uint)Marshal.SizeOf(typeof(JOYCAPS))) == 0)
                        joyId = (int)i;
                if (joyId < 0) return null;
            }

            var s = new PadState { Connected = true };
            // The manufacturer id picks the kind and labels; only the first three branches set
            // Supported.
            if (joyCaps.Mid == 0x054C && (joyCaps.Pid == 0x0CE6 || joyCaps.Pid == 0x0DF2))
            {
                s.Kind = "ps5"; s.Name = "PS5 DualSense controller"; s.Supported = true;
                s.Labels = PsLabels;
            }
            else if (joyCaps.Mid == 0x054C)
            {
                s.Kind = "ps4"; s.Name = "PS4 DualShock 4 controller"; s.Supported = true;
                s.Labels = PsLabels;
            }
            else if (joyCaps.Mid == 0x045E)
            {
                s.Kind = "xbox"; s.Name = "Xbox controller"; s.Supported = true;
                // Xbox pads seen through WinMM get numbered labels, not XboxLabels.
                s.Labels = PlainLabels;
            }
            else if (joyCaps.Mid == 0x057E)
            {
                s.Name = "Nintendo Switch controller"; s.Labels = PlainLabels;
            }
            else
            {
                s.Name = string.IsNullOrEmpty(joyCaps.Name) ? "Controller" : joyCaps.Name;
                s.Labels = PlainLabels;
            }

            // Only the low 12 bits of the mask are read; higher buttons are dropped.
            for (int i = 0; i < 12; i++) s.Buttons[i] = ((int)info.Buttons & (1 << i)) != 0;
            // POV is in hundredths of a degree with 0xFFFF meaning centred; bounds are inclusive,
            // so 4500 sets both Up and Right while 9000 sets only Right (index 15).
            uint pov = info.Pov & 0xFFFF;
            if (pov != 0xFFFF)
            {
                s.Buttons[12] = pov >= 31500 || pov <= 4500;
                s.Buttons[15] = pov >= 4500 && pov <= 13500;
                s.Buttons[13] = pov >= 13500 && pov <= 22500;
                s.Buttons[14] = pov >= 22500 && pov <= 31500;
            }
            s.LX = Axis(info.X);
            s.LY = Axis(info.Y);
            // Z and R are taken as the right stick's X and Y.
            s.RX = Axis(info.Z);
            s.RY = Axis(info.R);
            return s;
        }

        static bool Poll(int id, out JOYINFOEX info)
        {
            info = default(JOYINFOEX);
            info.Size = (uint)Marshal.SizeOf(typeof(JOYINFOEX));
            // 0xFF asks joyGetPosEx to return every field.
            info.Flags = 0xFF;
            return joyGetPosEx((uint)id, ref info) == 0;
        }

        /// <summary>
        /// Maps 0..65535 to -1..1: 0 gives -1, 65535 gives 1, and the clamp holds anything else in
        /// range.
        /// </summary>
        static double Axis(uint v) => Math.Max(-1.0, Math.Min(1.0, (v - 32767.5) / 32767.5));

        /// <summary>
        /// XInput takes priority, so the joystick scan runs only when no XInput pad answers.
        /// </summary>
        public static PadState Read() => ReadXInput() ?? ReadJoystick() ?? new PadState();
    }
}
