/*
 * Declares private value types for the partial service: sequential structs for pointer, key and
 * raw hardware input records, an Input record pairing a type code with an overlapping union of
 * those records, and small enums for display placement targets, signal modes and a key-mapping
 * mode.
 */
using System;
using System.Runtime.InteropServices;

namespace PatrolSuite.VehicleControl
{
    public sealed partial class VehicleControlService
    {
        private enum DisplayPlacementTarget
        {
            /// <summary>
            /// Being 0, None is the value an unset field of this enum holds.
            /// </summary>
            None = 0,
            VehicleStatus = 1,
            Fuel = 2,
        }

        private struct HardwareInput
        {
            public int uMsg;
            public short wParamL;
            public short wParamH;
        }

        /// <summary>
        /// The union carries no tag of its own, so dwType is what tells a reader which member of
        /// mkhi holds the data.
        /// </summary>
        private struct Input
        {
            public int dwType;
            public MouseKeyboardHardwareInput mkhi;
        }

        private struct KeyboardInput
        {
            public short wVk;
            public short wScan;
            public int dwFlags;
            public int time;
            /// <summary>
            /// IntPtr is 4 or 8 bytes depending on process bitness, so the size of this struct and
            /// of every struct that contains it differs between 32-bit and 64-bit processes.
            /// </summary>
            public IntPtr dwExtraInfo;
        }

        private enum MapVirtualKeyMapTypes : uint
        {
            MapVkVkToVsc = 0u,
        }

        private struct MouseInput
        {
            public int dx;
            public int dy;
            public int mouseData;
            public int dwFlags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        /// <summary>
        /// Every member starts at offset 0, so writing one overwrites the others, and the struct's
        /// size is that of its largest member.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct MouseKeyboardHardwareInput
        {
            [FieldOffset(0)]
            public MouseInput mi;

            [FieldOffset(0)]
            public KeyboardInput ki;

            [FieldOffset(0)]
            public HardwareInput hi;
        }

        private enum SignalMode
        {
            Off = 0,
            Left = 1,
            Right = 2,
            Hazards = 3,
        }
    }
}
