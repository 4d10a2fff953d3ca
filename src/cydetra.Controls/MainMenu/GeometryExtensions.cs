/*
 * Tests whether a geometry has no visible extent, treating null, Geometry.Empty and empty render
 * bounds alike.
 */
using System.Windows.Media;

namespace cydetra.Controls.MainMenu
{
    internal static class GeometryExtensions
    {
        public static bool DrawsNothing(this Geometry geometry)
            => geometry == null || geometry == Geometry.Empty || geometry.GetRenderBounds(new Pen(Brushes.Transparent, 0)).IsEmpty;
    }
}
