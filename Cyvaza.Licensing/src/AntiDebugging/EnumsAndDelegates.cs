/*
 * Declares the shared enums and delegate signatures for the anti-debugging code: two-state
 * switches, a three-state activation outcome, bit-flag sets, priority and edition levels, and the
 * shapes of event handlers. None of it has behavior, and unless a value is given, members number
 * upward from zero in declaration order.
 */
using System;

namespace AntiDebugging
{
    /// <summary>
    /// Pending is 0, so a field of this type that was never assigned reads as Pending.
    /// </summary>
    internal enum ActivationStatus
    {
        Pending,
        Succeeded,
        Failed,
    }

    /// <summary>
    /// It takes a pointer-sized context value and an int flag, which lets it be marshalled as a
    /// native function pointer.
    /// </summary>
    internal delegate void WaitTimerCallback(IntPtr lpParameter, int TimerOrWaitFired);

    public enum EnabledState
    {
        Disabled,
        Enabled,
    }

    public enum SwitchState
    {
        Off,
        On,
    }

    /// <summary>
    /// The uint base lets Bit31 (1u &lt;&lt; 31) fit without turning negative, and [Flags] makes
    /// OR-ed values print as lists of member names.
    /// </summary>
    [Flags]
    internal enum ProtectionFlags : uint
    {
        None = 0,
        Bit0 = 1u << 0,
        Bit1 = 1u << 1,
        Bit2 = 1u << 2,
        /// <summary>
        /// Bits1And2 is 2 | 4 = 6.
        /// </summary>
        Bits1And2 = Bit1 | Bit2,
        Bit3 = 1u << 3,
        Bit4 = 1u << 4,
        Bit5 = 1u << 5,
        Bit6 = 1u << 6,
        Bit7 = 1u << 7,
        Bit8 = 1u << 8,
        Bit9 = 1u << 9,
        Bit10 = 1u << 10,
        Bit11 = 1u << 11,
        Bit12 = 1u << 12,
        Bit13 = 1u << 13,
        Bit14 = 1u << 14,
        Bit15 = 1u << 15,
        Bit16 = 1u << 16,
        Bit17 = 1u << 17,
        Bit18 = 1u << 18,
        Bit19 = 1u << 19,
        Bit20 = 1u << 20,
        Bit21 = 1u << 21,
        Bit22 = 1u << 22,
        Bit23 = 1u << 23,
        Bit24 = 1u << 24,
        Bit25 = 1u << 25,
        Bit26 = 1u << 26,
        Bit27 = 1u << 27,
        Bit28 = 1u << 28,
        Bit29 = 1u << 29,
        Bit30 = 1u << 30,
        Bit31 = 1u << 31,
        /// <summary>
        /// These masks are raw composite values rather than ORs of named members, so a combined
        /// value equal to one of them prints as that mask's name.
        /// </summary>
        MaskA = 0x8E00,
        MaskB = 0x48E00,
        MaskC = 0x1202F140,
        MaskD = 0x26400000,
        MaskE = 0x2020100,
    }

    public enum RetryMode
    {
        Never,
        Once,
        Always,
    }

    public delegate void CredentialChangedHandler(object sender, ResponseEventArgs e);

    [Flags]
    internal enum FileAccessFlags
    {
        None = 0,
        Read = 1 << 0,
        Write = 1 << 1,
        Execute = 1 << 2,
        Delete = 1 << 3,
        Create = 1 << 4,
        Modify = 1 << 5,
        Admin = 1 << 6,
        /// <summary>
        /// All is 1 + 2 + 4 + 8 + 16 + 32 + 64 = 127, so a new bit is left out of All unless it is
        /// added here.
        /// </summary>
        All = Read | Write | Execute | Delete | Create | Modify | Admin,
    }

    public enum ChoiceKind
    {
        Default,
        Alternate,
        None,
    }

    public delegate void ValidationFailedHandler(object sender, ValidationFailureArgs e);

    internal enum ReservedOption
    {
        None,
    }

    internal enum Priority
    {
        Low,
        Medium,
        High,
    }

    public delegate void StatusChangedHandler(object sender, FailureEventArgs e);

    internal enum ActivityState
    {
        Inactive,
        Active,
    }

    /// <summary>
    /// Values rise from None = 0 to Enterprise = 4 in declaration order.
    /// </summary>
    public enum EditionLevel
    {
        None,
        Basic,
        Standard,
        Premium,
        Enterprise,
    }
}
