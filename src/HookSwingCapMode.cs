namespace Maui
{
    /// <summary>How speed gained by steering while hooked is limited.
    ///
    /// <para><see cref="Legacy"/> applies acceleration along the input with no upper
    /// bound while hooked.</para>
    ///
    /// <para><see cref="PumpOnly"/> caps hook steering at a maximum hooked speed.</para>
    /// </summary>
    public enum HookSwingCapMode
    {
        /// <summary>
        /// Legacy lets hooked steering keep accelerating, so swing speed can grow without limit.
        /// </summary>
        Legacy = 0,
        PumpOnly = 1,
        /// <summary>
        /// Absolute holds the whole hooked speed to hookSwingMaxSpeed, applied every frame.
        /// </summary>
        Absolute = 2,
    }
}
