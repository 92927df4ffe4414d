/*
 * Integer enumerations for installer settings and results; those marked Flags can be combined
 * bitwise, with the zero member meaning no bit set.
 */
using System;

namespace Fenriren.MSI
{
    [Flags]
    public enum AdvertiseFlags
    {
        MachineAssign = 0,
        UserAssign = 1,
    }

    [Flags]
    public enum AdvertiseOptionFlags
    {
        None = 0,
        Instance = 1,
    }

    /// <summary>
    /// Combinations are sums of bits: X86 | AMD64 is 5, and Current, being 0, is the value when no
    /// architecture is chosen.
    /// </summary>
    [Flags]
    public enum ArchitectureFlags
    {
        Current = 0,
        X86 = 1,
        IA64 = 2,
        AMD64 = 4,
    }

    public enum Condition
    {
        False = 0,
        True = 1,
        None = 2,
        Error = 3,
    }

    public enum CostTree
    {
        SelfOnly = 0,
        Children = 1,
        Parents = 2,
        Reserved = 3,
    }
}

namespace Fenriren.MSI
{
    public enum MSIError
    {
        Success = 0,
        InstallFailure = 1603,
    }

    public enum MsiResult
    {
        OK = 0,
    }

    public enum InstallState
    {
        Unknown = -1,
        Absent = 2,
        Local = 3,
        Source = 4,
    }
}
