/*
 * Mutable settings and state of a measurement, with completion tracked only through
 * CompletionDate: Complete stamps it, Reopen clears it, and IsCompleted reads whether it is set.
 * New instances start with zero offsets, a midnight day boundary, leveler mode Off and empty
 * recording and exclusion lists.
 */
using PelroLix;
using TorvaVia.Core.LevelerDevice;

namespace TorvaVia.Core.Models;

public class MeasurementMeta : ICoreMeasurement
{
	#region ICoreInterface impl
	public Guid Id { get; set; }
	public string Name { get; set; }

	public List<Recording> Recordings { get; set; } = [];

	public IEnumerable<ICoreRecording> CoreRecordings => Recordings;

	public DateTimeOffset? CompletionDate { get; set; }

	public bool IsCompleted => CompletionDate != null;

	public Guid SelectedValueProfileTemplate { get; set; }

	public ValueProfile? ValueProfile { get; set; }

	public TimeOnly DayBoundary { get; set; } = new TimeOnly(0, 0);

	public bool EnableCloudUplink { get; set; }
	#endregion

	public Offsets Offsets { get; set; } = new(0, 0, 0);

	public LevelerSettings? LevelerSettings { get; set; } = new(null, null, null, null, null, null, LevelerModes.Off);
	public LevelerConnectionSettings? LevelerConnection { get; set; } = LevelerConnectionSettings.Default;

	public List<ExcludedRange> ExcludedRanges { get; set; } = [];
	/// <summary>
	/// The interface view returns the same list, so changes made to that list show through it.
	/// </summary>
	IReadOnlyList<ExcludedRange> ICoreMeasurement.ExcludedRanges => ExcludedRanges;

	public string? LiveScreenExitPin { get; set; }

	public void Complete(DateTimeOffset completionDate) => CompletionDate = completionDate;

	public void Reopen() => CompletionDate = null;
}
