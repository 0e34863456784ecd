/*
 * Handles an API request to change a measurement's leveler mode and dB limits. It looks up the
 * measurement and rejects one that is unknown or completed. It then builds a copy of the current
 * leveler settings with the request's four fields swapped in, validates that copy, and only then
 * stores it and echoes it back. All of this runs inside an event-origin scope of kind Api.
 */
using PelroLix;
using TorvaVia.Core;
using TorvaVia.Core.Leveler;

namespace TorvaVia.API
{
    internal class LevelerSettingsHandler
    {
        private readonly IMeasurementStore          _measurementStore;
        private readonly IMeasurementCommands       _measurementCommands;



        public LevelerSettingsHandler(
            IMeasurementStore       measurementStore,
            IMeasurementCommands    measurementCommands)
        {
            _measurementStore       = measurementStore;
            _measurementCommands    = measurementCommands;
        }

        public async Task<IResult> Handle(LevelerSettingsRequest request)
        {
            // The using declaration disposes the scope when Handle exits, on every return path or
            // exception.
            using var origin = EventOriginScope.Begin(new EventOrigin(EventOriginKind.Api, null, null));

            try
            {

                TorvaVia.Core.Models.MeasurementMeta? m;
                try
                {
                    m = await _measurementStore.GetMeasurement(request.MeasurementId);
                }
                // The store throws for an unknown id instead of returning null.
                catch (InvalidOperationException)
                {
                    m = null;
                }

                // An unknown id gives 404 whether the store returned null or threw
                // InvalidOperationException.
                if (m == default) 
                {
                    return Results.NotFound();
                }

                if (m.IsCompleted)
                {
                    return Results.Problem("The measurement is closed.", statusCode: 409);
                }

                // The with expression copies the stored settings and overwrites only these
                // members, so a null limit in the request clears a stored limit.
                var newLevelerSettings = m.LevelerSettings with
                {
                    Mode            = request.Mode,
                    LimitValueDbA   = request.LimitValueDbA,
                    LimitValueDbC   = request.LimitValueDbC,
                    LimitValueDbZ   = request.LimitValueDbZ,
                };

                // Null means valid; otherwise the tuple supplies the field name and the message
                // for the validation problem response.
                var validation = LevelerSettingsRules.Validate(newLevelerSettings);
                if (validation != null)
                {
                    return Results.ValidationProblem(
                        new Dictionary<string, string[]>
                        {
                            { validation.Value.Item1, [validation.Value.Item2] }
                        });
                }

                // The response returns the settings that were sent, not a value reread from the
                // store.
                await _measurementCommands.UpdateLevelerSettings(m.Id, newLevelerSettings, null, null, null);

                return Results.Ok(new LevelerSettingsResponse(newLevelerSettings));

            }
            finally
            {

            }
        }

        public record LevelerSettingsRequest(
            Guid MeasurementId,
            LevelerModes Mode,
            decimal? LimitValueDbA,
            decimal? LimitValueDbC,
            decimal? LimitValueDbZ);

        public record LevelerSettingsResponse(LevelerSettings Settings);

    }
}
