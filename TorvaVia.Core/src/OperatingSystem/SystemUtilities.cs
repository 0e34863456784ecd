/*
 * Picks the sleep preventer for the running OS: Windows and macOS get an instance the caller must
 * dispose, Linux gets null, and any other platform throws.
 */
using Microsoft.Extensions.Logging;

namespace TorvaVia.Core.OperatingSystem;

internal class SystemUtilities : ISystemUtilities
{
	private readonly ILogger<SystemUtilities> _logger;

	public SystemUtilities(ILogger<SystemUtilities> logger) => _logger = logger;

	public ISleepPreventer? PreventSleep()
	{
		if (System.OperatingSystem.IsWindows())
		{
			return new WindowsSleepPreventer(_logger);
		}
		else if (System.OperatingSystem.IsMacOS())
		{
			return new MacSleepPreventer();
		}
		else if (System.OperatingSystem.IsLinux())
		{
			return null;
		}

		throw new NotImplementedException("This platform isn't supported!");
	}
}
