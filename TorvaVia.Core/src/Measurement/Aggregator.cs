/*
 * Keeps the last hour of sensor ticks for the current measurement. Each time a tick arrives, it
 * walks the stored ticks from newest to oldest to build energy-averaged A, C and Z levels and
 * running maxima over fixed windows from 3 seconds to one hour. Calling ForMeasurement with a
 * different id clears the stored ticks. AggeregateTick then stores the tick and returns the newest
 * tick's values together with every window.
 */
using DrabeLix.SensorInterface;

namespace TorvaVia.Core.Measurement
{
    internal class Aggregator
    {
        public Aggregator()
        {
        }

        private static readonly int[] IntegrationSeconds = [3, 5, 10, 30, 60, 3 * 60, 5 * 60, 10 * 60, 15 * 60, 30 * 60, 60 * 60];

        /// <summary>
        /// Time differences larger than this (measured against the sensor's own clock) are treated as a sensor pause.
        /// The value forces a break in integration time when no tick is received.
        /// </summary>
        private const double PauseAboveSeconds = 2.5;

        /// <summary>
        /// Keyed by each tick's TickTo, so ticks stay in time order. A second tick with the same
        /// TickTo makes Add throw.
        /// </summary>
        private readonly SortedList<DateTimeOffset, Tick> _lastTicks =
            new SortedList<DateTimeOffset, Tick>();

        private Guid? _measurementId;

        public void ForMeasurement(Guid measurementId)
        {
            if (_measurementId != measurementId)
                _lastTicks.Clear();

            _measurementId = measurementId;
        }

        public LiveValue AggeregateTick(Tick tick, DateTimeOffset recordingFrom)
        {
            RememberTick(tick);

            return CalculateLiveValue(recordingFrom);
        }

        private void RememberTick(Tick tick)
        {
            _lastTicks.Add(tick.TickTo, tick);

            // The one-hour cutoff is measured from the incoming tick's end time, which matches the
            // longest window.
            var oneHourAgo = tick.TickTo.AddHours(-1);

            var toRemove = _lastTicks.Keys.Where(k => k < oneHourAgo).ToList();

            foreach (var key in toRemove)
            {
                _lastTicks.Remove(key);
            }
        }

        private LiveValue CalculateLiveValue(DateTimeOffset recordingFrom)
        {
            var integrationValues = new Dictionary<int, LiveValueIntegration>();

            double sumA = 0;
            double sumC = 0;
            double sumZ = 0;

            decimal maxFA = 0.0m;
            decimal maxFC = 0.0m;
            decimal maxFZ = 0.0m;

            double aggregatedSeconds = 0;
            int nextIntegration = 0;

            DateTimeOffset previousTick = DateTimeOffset.MinValue;

            // At least one tick exists here, because AggeregateTick always stores a tick just
            // before this runs.
            var lastKey = _lastTicks.Keys[^1];

            //First, create all requested integrations
            foreach (var (startTime, tick) in _lastTicks.Reverse())
            {
                // Closes windows whose span, counted back from the newest tick, already lies
                // beyond this older tick. A gap in the data therefore ends them with fewer
                // aggregated seconds than their nominal length.
                while (nextIntegration < IntegrationSeconds.Length && startTime <= lastKey.AddSeconds(-IntegrationSeconds[nextIntegration]))
                {
                    integrationValues.Add(IntegrationSeconds[nextIntegration], Integration(IntegrationSeconds[nextIntegration], aggregatedSeconds, sumA, sumC, sumZ, maxFA, maxFC, maxFZ));
                    nextIntegration++;
                }

                if (nextIntegration == IntegrationSeconds.Length)
                    break;

                double tickLength = 1;

                // previousTick is the end of the newer neighbour. A gap of up to 2.5 s becomes
                // this tick's length, while the newest tick and any tick before a longer pause
                // count as 1 s.
                if (previousTick > startTime)
                {
                    if (previousTick.Subtract(startTime).TotalSeconds <= PauseAboveSeconds)
                        tickLength = previousTick.Subtract(startTime).TotalSeconds;
                }

                //Use this tick in integration
                sumA += tickLength * Math.Pow(10, (double)tick.Leq1sA / 10);
                sumC += tickLength * Math.Pow(10, (double)tick.Leq1sC / 10);
                sumZ += tickLength * Math.Pow(10, (double)tick.Leq1sZ / 10);

                maxFA = tick.MaxFA > maxFA ? tick.MaxFA : maxFA;
                maxFC = tick.MaxFC > maxFC ? tick.MaxFC : maxFC;
                maxFZ = tick.MaxFZ > maxFZ ? tick.MaxFZ : maxFZ;

                aggregatedSeconds += tickLength;
                // The 0.2 s tolerance lets jittered ticks complete a window. For example, lengths
                // 1 + 0.9 + 0.9 = 2.8 s close the 3 s window.
                while (nextIntegration < IntegrationSeconds.Length && aggregatedSeconds >= IntegrationSeconds[nextIntegration] - 0.2)
                {
                    integrationValues.Add(IntegrationSeconds[nextIntegration], Integration(IntegrationSeconds[nextIntegration], aggregatedSeconds, sumA, sumC, sumZ, maxFA, maxFC, maxFZ));
                    nextIntegration++;
                }

                previousTick = tick.TickTo;
            }

            //If we didn't reach the last integration, add an unfinished one at lower value
            for (int i = nextIntegration; i < IntegrationSeconds.Length; i++)
            {
                // Windows longer than the stored history get everything aggregated so far, and
                // their aggregated seconds show how much time is actually covered.
                integrationValues.Add(IntegrationSeconds[i], Integration(IntegrationSeconds[i], aggregatedSeconds, sumA, sumC, sumZ, maxFA, maxFC, maxFZ));
            }

            var lastRow = _lastTicks.Last();
            var lastTick = lastRow.Value;

            // The sensor time and the running-time base both come from the newest tick's TickTo.
            var currentToSensorUtcTime = lastTick.TickTo;
            var currentToLocalTime = lastTick.TickTo;
            var runningTimeOffset = currentToLocalTime.Subtract(recordingFrom);

            return new LiveValue(currentToSensorUtcTime, runningTimeOffset, lastTick.Leq1sA, lastTick.Leq1sC, lastTick.Leq1sZ, lastTick.MaxFA, lastTick.MaxFC, lastTick.MaxFZ, lastTick.State.HasFlag(StateFlags.Clip), lastTick.State.HasFlag(StateFlags.Low), integrationValues, lastTick.Leq1sSpectrum, lastTick.MaxFSpectrum);
        }

        private static LiveValueIntegration Integration(int seconds, double aggregatedSeconds, double sumA, double sumC, double sumZ, decimal maxFA, decimal maxFC, decimal maxFZ)
        {
            return new LiveValueIntegration(seconds, Math.Round(aggregatedSeconds, 1), Leq(sumA, aggregatedSeconds),
                Leq(sumC, aggregatedSeconds), Leq(sumZ, aggregatedSeconds), maxFA, maxFC, maxFZ);
        }

        /// <summary>
        /// Converts the duration-weighted sum of 10^(L/10) back to decibels. For example, two 1 s
        /// ticks at 60 dB give a sum of 2,000,000 over 2 s, hence 60.00. A zero sum returns 0
        /// instead of taking the logarithm of zero.
        /// </summary>
        private static decimal Leq(double sum, double seconds)
        {
            return sum == 0 ? 0.0m : (decimal)Math.Round(10 * Math.Log10(sum / seconds), 2, MidpointRounding.ToEven);
        }
    }

}
