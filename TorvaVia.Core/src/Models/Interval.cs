/*
 * A core-side interval record that takes over a sensor interval's values and adds level
 * offsetting, the state as an integer and an explicit ICoreInterval view. From copies each field
 * of a sensor interval into this type. CloneWithOffsets then derives adjusted copies, while the
 * interface members read straight from the base record.
 */
using System.Text;
using PelroLix;

namespace TorvaVia.Core.Models;

using StateFlags = DrabeLix.SensorInterface.StateFlags;

public record Interval(
	DateTimeOffset IntervalTo,
	int SecondsIntegrated,
	StateFlags State,
	decimal LeqA,
	decimal LeqC,
	decimal LeqZ,
	decimal MaxFA,
	decimal MaxFC,
	decimal MaxFZ,
	decimal[] LeqSpectrum,
	decimal[] MaxFSpectrum,
	int SignatureBlockNumber,
	int IntervalsInSignature,
	byte[] Signature) : DrabeLix.SensorInterface.Interval(IntervalTo,
	SecondsIntegrated,
	State,
	LeqA,
	LeqC,
	LeqZ,
	MaxFA,
	MaxFC,
	MaxFZ,
	LeqSpectrum,
	MaxFSpectrum,
	SignatureBlockNumber,
	IntervalsInSignature,
	Signature), ICoreInterval
{
	/// <summary>
	/// Passes every positional value through unchanged; the spectrum and signature arrays are the
	/// same instances as in the source, not copies.
	/// </summary>
	public static Interval From(DrabeLix.SensorInterface.Interval sensorInterval) =>
		new(
			sensorInterval.IntervalTo,
			sensorInterval.SecondsIntegrated,
			sensorInterval.State,
			sensorInterval.LeqA,
			sensorInterval.LeqC,
			sensorInterval.LeqZ,
			sensorInterval.MaxFA,
			sensorInterval.MaxFC,
			sensorInterval.MaxFZ,
			sensorInterval.LeqSpectrum,
			sensorInterval.MaxFSpectrum,
			sensorInterval.SignatureBlockNumber,
			sensorInterval.IntervalsInSignature,
			sensorInterval.Signature);

	public int StateValue => (int)State;

	/// <summary>
	/// Adds each weighting's offset to both its Leq and MaxF level, e.g. LeqA 52.3 with offsetA
	/// -1.5 gives 50.8; spectra, state and signature stay as they are, and the with-expression
	/// shares their arrays with this record.
	/// </summary>
	public ICoreInterval CloneWithOffsets(decimal offsetA, decimal offsetC, decimal offsetZ) =>
		this with
		{
			LeqA = LeqA + offsetA,
			LeqC = LeqC + offsetC,
			LeqZ = LeqZ + offsetZ,
			MaxFA = MaxFA + offsetA,
			MaxFC = MaxFC + offsetC,
			MaxFZ = MaxFZ + offsetZ
		};

	public override string ToString()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("Interval");
		sb.Append(" { ");

		if (PrintMembers(sb))
		{
			sb.Append(' ');
		}

		sb.Append('}');
		return sb.ToString();
	}

	/// <summary>
	/// Appends StateValue after the base record's members, adding the separator only when the base
	/// wrote something; it always returns true, so ToString adds the space before the closing
	/// brace.
	/// </summary>
	protected override bool PrintMembers(StringBuilder builder)
	{
		if (base.PrintMembers(builder))
		{
			builder.Append(", ");
		}

		builder.Append("StateValue = ");
		builder.Append(StateValue);
		return true;
	}

	#region Interface impl
	DateTimeOffset ICoreInterval.IntervalTo => base.IntervalTo;

	int ICoreInterval.SecondsIntegrated => base.SecondsIntegrated;


	decimal ICoreInterval.LeqA => base.LeqA;

	decimal ICoreInterval.LeqC => base.LeqC;

	decimal ICoreInterval.LeqZ => base.LeqZ;


	decimal ICoreInterval.MaxFA => base.MaxFA;

	decimal ICoreInterval.MaxFC => base.MaxFC;

	decimal ICoreInterval.MaxFZ => base.MaxFZ;

	decimal[] ICoreInterval.LeqSpectrum => base.LeqSpectrum;
	decimal[] ICoreInterval.MaxFSpectrum => base.MaxFSpectrum;


	int ICoreInterval.SignatureBlockNumber => base.SignatureBlockNumber;
	int ICoreInterval.IntervalsInSignature => base.IntervalsInSignature;
	byte[] ICoreInterval.Signature => base.Signature;

	void ICoreInterval.WriteSignedBytesTo(Span<byte> target) => base.WriteSignedBytesTo(target);
	#endregion
}
