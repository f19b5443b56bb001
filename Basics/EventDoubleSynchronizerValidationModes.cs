namespace Basics {

    /// <summary>
    /// How an <see cref="EventDoubleSynchronizer"/> answers invalidations.
    /// </summary>
    public enum EventDoubleSynchronizerValidationModes {
        /// <summary>No timed validation.</summary>
        Manual = 0,
        /// <summary>Validation once the invalidations have come to rest.</summary>
        Automatic = 1,
        /// <summary>Validation at rest, but at the latest a fixed time after the first invalidation.</summary>
        AutomaticSmooth = 2,
        /// <summary>Same as <see cref="Manual"/>.</summary>
        Permanent = Manual,
        /// <summary>Same as <see cref="Automatic"/>.</summary>
        Idle = Automatic,
        /// <summary>Same as <see cref="AutomaticSmooth"/>.</summary>
        Integrator = AutomaticSmooth,
    }
}
