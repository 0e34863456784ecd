/*
 * Converts sensor intervals and events into gateway upload records by copying each field into a
 * new model. Intervals keep their levels and spectra unchanged, and events keep their full object
 * as payload.
 */
using PelroLix;
using MelriNex.SenseGateway.Models;
using Event = PelroLix.Event;

namespace TorvaVia.Core.Uplink;

public static class GatewayModelConverterExtensions
{
	/// <summary>
	/// Nanoseconds are stripped from the interval's end time, which becomes the upload timestamp.
	/// </summary>
	public static UploadedInterval ToSenseGatewayModel(this DrabeLix.SensorInterface.Interval interval)
	{
		// State is cast by numeric value into StateFlags, so both enums must use the same values,
		// and the raw signature bytes are sent as a Base64 string.
		return new UploadedInterval(
			IntervalTo: interval.IntervalTo.RemoveNanoseconds(),
			SecondsIntegrated: interval.SecondsIntegrated,
			State: (StateFlags)interval.State,
			LeqA: interval.LeqA,
			LeqC: interval.LeqC,
			LeqZ: interval.LeqZ,
			MaxFA: interval.MaxFA,
			MaxFC: interval.MaxFC,
			MaxFZ: interval.MaxFZ,
			LeqSpectrum: interval.LeqSpectrum,
			MaxFSpectrum: interval.MaxFSpectrum,
			SignatureBlockNumber: interval.SignatureBlockNumber,
			IntervalsInSignature: interval.IntervalsInSignature,
			SignatureBase64: Convert.ToBase64String(interval.Signature)
		);
	}

	public static UploadedEvent ToSenseGatewayModel(this Event e)
	{
		// The event type goes out as its integer value, and the whole event object is also
		// attached as EventData.
		return new UploadedEvent(
			Timestamp: e.Timestamp,
			MeasurementEventId: e.MeasurementEventId,
			EventType: (int)e.EventType,
			EventData: e
		);
	}
}
