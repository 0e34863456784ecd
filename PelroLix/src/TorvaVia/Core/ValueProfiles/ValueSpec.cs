namespace TorvaVia.Core.ValueProfiles
{
    /// <summary>
    /// Specification of how to compute a single value from data, including integration type,
    /// weighting strategy, and the integration time window.
    /// </summary>
    public class ValueSpec
    {
        /// <summary>
        /// Gets or sets the integration type used to aggregate measurements over the integration period.
        /// </summary>
        public IntegrationTypes IntegrationType { get; set; }

        /// <summary>
        /// Gets or sets the weighting strategy applied when integrating measurements.
        /// </summary>
        public Weightings Weighting { get; set; }

        /// <summary>
        /// Gets or sets the integration time window in minutes over which measurements are aggregated
        /// to produce the value.
        /// </summary>
        public int IntegrationMinutes { get; set; }

        /// <summary>
        /// Parses a string representation of a value specification into a <see cref="ValueSpec"/> instance.
        /// Expected format: "IntegrationType_Weighting_IntegrationMinutes" (e.g., "EquivalentConcentration_Linear_15").
        /// </summary>
        /// <param name="serializedValueSpec">The serialized value specification string.</param>
        /// <returns>A <see cref="ValueSpec"/> instance populated from the parsed string.</returns>
        public static ValueSpec FromString(string serializedValueSpec)
        {
            // Splitting on every underscore means an enum member name containing an underscore
            // produces more than three parts and is rejected, so names used here must not contain
            // one.
            var valueSpecParts = serializedValueSpec.Split('_');
            // Exactly three parts are required; "EquivalentConcentration_Linear" (two parts) or an
            // empty string (one part) both fail here.
            if (valueSpecParts.Length != 3)
            {
                throw new ArgumentException("Invalid value spec " + serializedValueSpec, nameof(serializedValueSpec));
            }

            // Enum.TryParse also accepts numeric text, so "0_Linear_15" parses to whatever member
            // has value zero, and undefined numbers parse without error as well.
            if (!Enum.TryParse(valueSpecParts[0], out IntegrationTypes integrationType))
            {
                throw new ArgumentException("Failed to parse integration type " + valueSpecParts[0],
                    nameof(serializedValueSpec));
            }

            if (!Enum.TryParse(valueSpecParts[1], out Weightings weighting))
            {
                throw new ArgumentException("Failed to parse weighting " + valueSpecParts[1],
                    nameof(serializedValueSpec));
            }

            // Any int is accepted, including zero and negatives;
            // "EquivalentConcentration_Linear_-5" yields IntegrationMinutes of -5.
            if (!int.TryParse(valueSpecParts[2], out int integrationMinutes))
            {
                throw new ArgumentException("Failed to parse integration minutes " + valueSpecParts[2],
                    nameof(serializedValueSpec));
            }

            return new ValueSpec
            {
                IntegrationType = integrationType,
                Weighting = weighting,
                IntegrationMinutes = integrationMinutes
            };
        }

        /// <summary>
        /// Converts the value specification into its string representation.
        /// Format: "IntegrationType_Weighting_IntegrationMinutes" (e.g., "EquivalentConcentration_Linear_15").
        /// </summary>
        /// <returns>A string representation of this value specification.</returns>
        public override string ToString()
        {
            // Must stay the inverse of FromString, since enum names are written as text and read
            // back with Enum.TryParse.
            return $"{IntegrationType}_{Weighting}_{IntegrationMinutes}";
        }
    }
}
