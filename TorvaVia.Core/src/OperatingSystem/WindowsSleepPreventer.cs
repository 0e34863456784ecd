/*
 * Keeps a Windows system and display awake through SetThreadExecutionState while the object lives.
 * The constructor sets the continuous flags and saves the state they replace. KeepAwake applies
 * them again at most every 30 seconds, and Dispose restores the saved state.
 */
using Microsoft.Extensions.Logging;
using static PInvoke.Kernel32;

namespace TorvaVia.Core.OperatingSystem;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WindowsSleepPreventer : ISleepPreventer
{
	private const EXECUTION_STATE _executionStateFlags = EXECUTION_STATE.ES_SYSTEM_REQUIRED
	                                                     | EXECUTION_STATE.ES_DISPLAY_REQUIRED
	                                                     | EXECUTION_STATE.ES_CONTINUOUS;

	private DateTimeOffset _previousKeepAwakeCall;
	private readonly EXECUTION_STATE _previousState;

	public WindowsSleepPreventer(ILogger logger)
	{
		_previousState = SetThreadExecutionState(_executionStateFlags);

		// A zero previous state means the call failed; construction still succeeds and only a
		// warning is logged.
		if (_previousState == (EXECUTION_STATE)0)
		{
			logger.LogWarning("Failed to prevent sleep");
		}

		_previousKeepAwakeCall = ObraTo.WallClock.Now;
	}

	public void KeepAwake()
	{
		DateTimeOffset nowTime = ObraTo.WallClock.Now;

		if (nowTime - _previousKeepAwakeCall > TimeSpan.FromSeconds(30))
		{
			SetThreadExecutionState(_executionStateFlags);
			_previousKeepAwakeCall = nowTime;
		}
	}

	public void Dispose() => SetThreadExecutionState(_previousState);
}
