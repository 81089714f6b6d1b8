namespace TerProAdmModule.Utils
{
    /// <summary>
    /// Enumerates which edge on a Lidar/Quad cell that we are currently
    /// considering.
    /// </summary>
    public enum CellEdge
    {
        /// <summary>
        /// Top comes first, so it is the default value of CellEdge.
        /// </summary>
        Top,
        Bottom,
    }
}
