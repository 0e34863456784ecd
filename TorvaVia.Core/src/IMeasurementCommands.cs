/*
 * Commands that change a measurement: its lifecycle (create, activate, complete, reopen, delete,
 * import), its metadata, offsets, value profile, excluded ranges and comments, and its leveler
 * connection and settings.
 */
using PelroLix;
using TorvaVia.Core.Models;

namespace TorvaVia.Core
{
    public interface IMeasurementCommands
    {
        Task Create(MeasurementMeta measurement);
        Task Update(Guid id, MeasurementUpdate update);
        Task UpdateOffsets(Guid id, Offsets offsets);
        Task UpdateValueProfile(Guid id, Guid selectedValueProfileTemplate, ValueProfile valueProfile);
        Task UpdateLevelerConnection(Guid id, LevelerDevice.LevelerConnectionSettings connection);
        /// <summary>
        /// The three line offsets are optional and separate, one for each of the A, C and Z
        /// weightings.
        /// </summary>
        Task UpdateLevelerSettings(Guid id, LevelerSettings settings, decimal? lineOffsetCapturedAtDbA, decimal? lineOffsetCapturedAtDbC, decimal? lineOffsetCapturedAtDbZ);
        Task Activate(Guid id);
        Task Complete(Guid id);
        Task AddComment(Guid id, DateTimeOffset timestamp, string text);
        Task UpdateExcludedRanges(Guid id, IReadOnlyList<ExcludedRange> ranges);
        Task Reopen(Guid id);
        Task Delete(Guid id);
        Task Import(Guid id, Stream file);
    }
}
