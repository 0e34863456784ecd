/*
 * Values start at 1, so default(LevelerState), zero, matches no named state.
 */
namespace TorvaVia.Core.Leveler;

public enum LevelerState
{
    LevelerDisabled = 1,
    Active = 2,
    DisabledMissingConfiguration = 3,
}
