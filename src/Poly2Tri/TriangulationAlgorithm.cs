namespace Poly2Tri
{
    /// <summary>
    /// Algorithm type.
    /// </summary>
    public enum TriangulationAlgorithm
    {
        /// <summary>
        /// Sweep-line algorithm.
        /// </summary>
        DTSweep,
    }
}
