namespace Basics {

    /// <summary>
    /// How an <see cref="EventDoubleSynchronizer"/> answers invalidations.
    /// </summary>
    public enum EventDoubleSynchronizerValidationModes {
        /// <summary>No timed validation.</summary>
        Permanent,
        /// <summary>Validation once the invalidations have come to rest.</summary>
        Idle,
        /// <summary>Validation at rest, but at the latest a fixed time after the first invalidation.</summary>
        Integrator,
    }
}
