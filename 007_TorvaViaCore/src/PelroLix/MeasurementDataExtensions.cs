using System.Diagnostics.CodeAnalysis;
using PelroLix;

namespace PelroLix;

public static class MeasurementDataExtensions
{
    public static bool HasWarningState(this ICoreInterval interval)
    {
        // Any one of the four flag bits is enough; a zero StateValue gives false.
        return ((interval.StateValue & (int)PelroLix.IState.ModeType.Warning) > 0)
            || ((interval.StateValue & (int)PelroLix.IState.ModeType.Running) > 0)
            || ((interval.StateValue & (int)PelroLix.IState.ModeType.Stale) > 0)
            || ((interval.StateValue & (int)PelroLix.IState.ModeType.Measuring) > 0);
    }
}
