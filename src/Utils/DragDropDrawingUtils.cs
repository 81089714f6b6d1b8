/*
 * Paints drag-and-drop feedback for a cell: a one-pixel line on the top or bottom edge marking the
 * drop position, and a two-pixel highlight frame around a hovered cell.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TerProAdmModule.Utils
{
    public static class DragDropDrawingUtils
    {
        public static void DrawDropIndicator(Graphics g, Rectangle rect, CellEdge edge)
        {
            using (Pen p = new Pen(SystemColors.WindowFrame, 1.0f))
            {
                // Any edge other than Top draws at the bottom. Bottom is one past the last row, so
                // Y=10 with Height=20 draws at 29.
                int edgeY = edge == CellEdge.Top ? rect.Top : (rect.Bottom - 1);
                var left = new Point(rect.X, edgeY);
                var right = new Point(rect.X + rect.Width, edgeY);

                g.DrawLine(p, left, right);
            }
        }

        public static void DrawHoverRect(Graphics g, Rectangle rect)
        {
            using (Pen p = new Pen(SystemColors.Highlight, 2.0f))
            {
                // Rectangle is a value type, so this shrinks only the local copy. For (0,0,100,20)
                // it draws at (1,1,98,18), keeping the thick pen inside the cell.
                rect.X += 1;
                rect.Y += 1;
                rect.Width -= 2;
                rect.Height -= 2;
                g.DrawRectangle(p, rect);
            }
        }
    }
}
