namespace Poly2Tri 
{
    /// <summary>
    /// Each mode adds more constraint edges than the one before, from the boundary alone up to
    /// explicitly added edges.
    /// </summary>
    public enum TriangulationMode
    {
        /// <summary>
        /// Only the (outer) boundary polyline
        /// </summary>
        Unconstrained,
        /// <summary>
        /// Only the (outer) boundary polyline
        /// and boundaries of added holes
        /// </summary>
        Constrained,
        /// <summary>
        /// The outer boundary, the boundaries of added holes
        /// and all edges added with <see cref="Poly2Tri.ConstrainedPointSet.AddEdge"/>
        /// </summary>
        Polygon,
    }
}
