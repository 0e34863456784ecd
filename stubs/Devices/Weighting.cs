// A and C frequency weighting in dB (the analytic form of IEC 61672), shared by the stand-in sensor
// and the stand-in leveler (linked into both projects).
namespace StandIn.Devices;

internal static class Weighting
{
    public static double A(double f)
    {
        double f2 = f * f, r = 12194.0 * 12194 * f2 * f2 / ((f2 + 20.6 * 20.6) * Math.Sqrt((f2 + 107.7 * 107.7) * (f2 + 737.9 * 737.9)) * (f2 + 12194.0 * 12194));
        return 20 * Math.Log10(r) + 2.0;
    }

    public static double C(double f)
    {
        var f2 = f * f;
        return 20 * Math.Log10(12194.0 * 12194 * f2 / ((f2 + 20.6 * 20.6) * (f2 + 12194.0 * 12194))) + 0.06;
    }
}
