/*
 * Caches the latest live value raised by a sound level meter and exposes it, together with the
 * meter's current state, as an API snapshot. AttachToEvent must be called before the cached value
 * can ever be set. Until the first event arrives, the snapshot carries the state and a null live
 * value.
 */
using TorvaVia.Core;

namespace TorvaVia.API
{
    internal class LiveDataProvider
    {
        private readonly ISoundLevelMeter _slm;

        public LiveDataProvider(ISoundLevelMeter slm)
        {
            _slm = slm;
        }

        /// <summary>
        /// This field is written by the event handler and read by GetLiveValue, and each event
        /// replaces the whole reference.
        /// </summary>
        private LiveValue? _lastKnownLiveValue = null;

        /// <summary>
        /// Each call adds another handler and never removes an earlier one.
        /// </summary>
        public void AttachToEvent()
        {
            _slm.LiveValueReady += (_, lv) =>
            {
                _lastKnownLiveValue = lv;
            };
        }

        public ApiLiveValues GetLiveValue()
        {
            return new ApiLiveValues(
                _slm.State.ToString(),
                ApiLiveValueFromLiveValue(_lastKnownLiveValue));
        }

        private static ApiLiveValue? ApiLiveValueFromLiveValue(LiveValue? lv)
        {
            return lv != null ? new ApiLiveValue(
                lv.TickDt,
                lv.LeqA,
                lv.LeqC,
                lv.LeqZ,
                lv.MaxFA,
                lv.MaxFC,
                lv.MaxFZ,
                lv.Clip,
                lv.Low,
                [.. lv.Integrations.Values],
                lv.LeqSpectrum,
                lv.MaxFSpectrum) : null;
        }

        public record ApiLiveValues(
            string State,
            ApiLiveValue? LastLiveValue);
        public record ApiLiveValue(
            DateTimeOffset TickDt,
            decimal Leq1sA,
            decimal Leq1sC,
            decimal Leq1sZ,
            decimal MaxFA,
            decimal MaxFC,
            decimal MaxFZ,
            bool Clip,
            bool Low,
            LiveValueIntegration[] Integrations,
            decimal[] Leq1sSpectrum,
            decimal[] MaxFSpectrum);
    }
}
