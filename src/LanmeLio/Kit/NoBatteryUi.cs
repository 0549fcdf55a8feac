/*
 * Declares the shared vocabulary of the UI kit and holds no logic: enumerations for button style,
 * mark, chart type and tone, plus a static class of named string constants that callers use as
 * icon text.
 */
namespace LanmeLio.Kit
{
    /// <summary>
    /// Primary is the first member and so the default value, which any unset ButtonKind field
    /// holds.
    /// </summary>
    internal enum ButtonKind { Primary, Secondary, Link, Subtle }

    /// <summary>
    /// Each constant is one character from the Unicode private use area, so it shows as an icon
    /// only when drawn with a font that maps these code points; in other fonts it shows as a
    /// placeholder box or nothing.
    /// </summary>
    internal static class Glyphs
    {
        public const string Refresh = "\uE72C";
        public const string Play = "\uE768";
        public const string Stop = "\uE71A";
        public const string Globe = "\uE774";
        public const string More = "\uE712";
        public const string Save = "\uE74E";
        public const string Share = "\uE72D";
        public const string Copy = "\uE8C8";
        public const string Open = "\uE8E5";
        public const string Computer = "\uE7F8";
        public const string Battery = "\uE850";
        public const string Keyboard = "\uE765";
        public const string Camera = "\uE714";
        public const string Microphone = "\uE720";
        public const string Speaker = "\uE767";
        public const string Display = "\uE7F4";
        public const string Wifi = "\uE701";
        public const string Bluetooth = "\uE702";
        public const string Usb = "\uE88E";
        public const string HardDrive = "\uEDA2";
        public const string Memory = "\uE964";
        public const string Processor = "\uE950";
        public const string Settings = "\uE713";
        public const string Shield = "\uEA18";
        public const string Warning = "\uE7BA";
        public const string Info = "\uE946";
        public const string CheckMark = "\uE73E";
        public const string Cancel = "\uE711";
        public const string Cart = "\uE7BF";
        public const string Link = "\uE71B";
        public const string Plug = "\uE83E";
        public const string Lightning = "\uE945";
        public const string Fan = "\uE9CA";
        public const string Temperature = "\uE9CA";
        public const string Chart = "\uE9D2";
        public const string Clock = "\uE823";
        public const string Mouse = "\uE962";
        public const string Touchpad = "\uEFA5";
        public const string Upload = "\uE898";
        public const string Download = "\uE896";
        public const string Help = "\uE897";
        public const string Star = "\uE734";
    }

    /// <summary>
    /// Members are numbered from zero in the order they are declared, so inserting or reordering a
    /// member shifts the numbers of every later one, and any stored or cast integer would then
    /// select a different mark.
    /// </summary>
    internal enum MarkGlyph
    {
        Bolt, Magnifier, ArrowUp, Disk, Plug, Thermo, Usb, Wifi, Display,
        Info, Gauge, Pie, Chip, Alert, Keys, Scan, Bell, Pulse, Moon,
        Calibrate, BatteryCheck, Fleet, Clock, Stopwatch, BtBattery,
        Swap, Hourglass, NoBattery, Stylus, Leaf
    }

    internal enum ChartKind { Line, Bars }

    /// <summary>
    /// Neutral is the zero value, so a Tone field or array element that was never set reads as
    /// Neutral.
    /// </summary>
    internal enum Tone { Neutral, Good, Warn, Bad, Info, Missing }
}
