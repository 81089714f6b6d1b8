namespace TerProAdmModule.Utils
{
    /// <summary>
    /// Enumerates the process code standards that we know some details about.
    /// </summary>
    public enum ProcessCodeStandard
    {
        /// <summary>
        /// Unknown is last, so default(ProcessCodeStandard) is Prosess2001, not Unknown.
        /// </summary>
        Prosess2001,
        Prosess2007,
        Prosess2012,
        Unknown,
    }
}
