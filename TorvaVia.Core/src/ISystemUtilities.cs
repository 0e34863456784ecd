/*
 * Returns a sleep-preventer handle from the operating-system layer.
 */
using TorvaVia.Core.OperatingSystem;

namespace TorvaVia.Core;

internal interface ISystemUtilities
{
    ISleepPreventer PreventSleep();
}
