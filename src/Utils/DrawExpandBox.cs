/*
 * Draws tree-node expand glyphs in the window text colour inside a given rectangle. The expanded
 * glyph is a filled right-angled triangle, and the collapsed glyph is an outlined triangle
 * pointing right.
 */
using System.Drawing;

namespace TerProAdmModule.Utils
{
    public static class DrawExpandBox
    {
        public static void DrawExpanded(Graphics g, Rectangle drawRectangle)
        {
            using (SolidBrush brush = new SolidBrush(SystemColors.WindowText))
            {
                Point[] points = new Point[3];
                points[0].X = drawRectangle.Left - 1;
                // With Top=0 and Height=10 this gives 0+1+5+2=8. The triangle has its right angle
                // at the lower right, and it extends one pixel past the left, right and top edges.
                points[0].Y = drawRectangle.Top + 1 + drawRectangle.Height / 2 + (int) (drawRectangle.Height * 0.2);
                points[1].X = drawRectangle.Right + 1;
                points[1].Y = points[0].Y;
                points[2].X = points[1].X;
                points[2].Y = drawRectangle.Top - 1;
                g.FillPolygon(brush, points);
            }
        }

        public static void DrawCollapsed(Graphics g, Rectangle drawRectangle)
        {
            // A pen width of 0 draws lines one pixel wide whatever the graphics transform.
            using (Pen p = new Pen(SystemColors.WindowText, 0f))
            {
                Point[] points = new Point[4];
                // The points run bottom-left, middle of the right edge, top-left, and the last
                // point repeats the first.
                points[0].X = drawRectangle.Left;
                points[0].Y = drawRectangle.Bottom;
                points[1].X = drawRectangle.Right;
                points[1].Y = drawRectangle.Top + drawRectangle.Height / 2;
                points[2].X = drawRectangle.Left;
                points[2].Y = drawRectangle.Top;
                points[3] = points[0];
                g.DrawPolygon(p, points);
            }
        }
    }
}
