/*
 * Declares only the enumerations for the no-battery model, with no logic: verdicts and causes,
 * answers, form factor, problem groups, step actions and their progress, report outcome, device
 * kinds, trace events and demo scenarios.
 */
namespace LanmeLio.NoBattery
{
    internal enum Verdict
    {
        Detected,
        DetectedAtZero,
        WindowsLag,
        PackMissing,
        DeviceDisabled,
        DriverProblem,
        FirmwareHiccup,
        ByDesign,
        VirtualMachine
    }

    internal enum Cause
    {
        Pack,
        Disabled,
        Driver,
        Firmware,
        ByDesign
    }

    /// <summary>
    /// Unknown comes first, so an Answer that was never set reads as Unknown rather than Yes or No.
    /// </summary>
    internal enum Answer { Unknown, Yes, No }

    internal enum FormFactor { Laptop, Desktop, Unclear }

    internal enum ProblemGroup { None, Disabled, Driver, Restart, Firmware }

    internal enum StepAction { None, DeviceManager, WindowsUpdate, FindBattery, FindCharger, Report }

    internal enum StepState { Open, Trying, Tried, Worked }

    internal enum ReportState { NotRun, Read, Empty, Failed }

    internal enum DeviceKind
    {
        LaptopBattery,
        AcAdapter,
        UpsBattery,
        Composite,
        Lid,
        OtherBattery
    }

    internal enum TraceKind { Seen, Gone, Problem, Device }

    /// <summary>
    /// None is the zero value and so the default for an unset DemoScenario.
    /// </summary>
    internal enum DemoScenario
    {
        None,
        Pack,
        Disabled,
        Driver,
        Ups,
        Hiccup,
        Zero,
        Back
    }
}
