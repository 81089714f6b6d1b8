/*
 * Owner-draws a tree view in which every node's background, text, state image, icon and expand box
 * are painted by the control itself. The three rectangle helpers place each graphic to the left of
 * the node's text bounds: the icon sits next to the text, the state image to the left of that, and
 * the expand button furthest left, each separated by a 2-pixel gap. OnDrawNode paints the row
 * first and then draws each graphic into the rectangle its helper returns.
 */
using System.Drawing;
using System.Windows.Forms;
using TerProAdmModule.Utils;

namespace TerProAdmModule.Controls
{
  public class BaseTreeView : TreeView
  {
    public BaseTreeView()
      : base()
    {
      // With OwnerDrawAll the base control paints nothing for nodes, so OnDrawNode must draw the
      // expand boxes and images too.
      DrawMode = TreeViewDrawMode.OwnerDrawAll;
    }

    /// <summary>
    /// Requires ImageList to be set; OnDrawNode only calls this when it is.
    /// </summary>
    internal Rectangle GetTreeItemIconRect(TreeNode node)
    {
      Rectangle rect = node.Bounds;
      rect.Width = ImageList.ImageSize.Width;
      rect.Height = ImageList.ImageSize.Height;
      // For bounds X=100 and a 16-pixel image, X becomes 100 - 18 = 82.
      rect.X = rect.X - (ImageList.ImageSize.Width + 2);
      return rect;
    }

    /// <summary>
    /// Requires StateImageList; it is shifted further left when an icon column exists.
    /// </summary>
    internal Rectangle GetTreeItemCheckBoxRect(TreeNode node)
    {
      Rectangle rect = node.Bounds;
      rect.Width = StateImageList.ImageSize.Width;
      rect.Height = StateImageList.ImageSize.Height;
      rect.X = rect.X - (StateImageList.ImageSize.Width + 2);
      if (ImageList != null)
      {
        rect.X = rect.X - (ImageList.ImageSize.Width + 2);
      }
      return rect;
    }

    internal Rectangle GetTreeItemButtonRect(TreeNode node)
    {
      Rectangle rect = node.Bounds;
      rect.Width = ItemHeight;
      rect.X -= ItemHeight;
      if (ImageList != null)
      {
        rect.X = rect.X - (ImageList.ImageSize.Width + 2);
      }
      if (StateImageList != null)
      {
        rect.X = rect.X - (StateImageList.ImageSize.Width + 2);
      }

      Rectangle r = rect;
      // Shrinks the button to its middle third: a height of 18 gives offset (int)6.5 = 6, so 6
      // pixels come off each side.
      int offset = (int)(r.Height / 3.0 + 0.5);
      r.X += offset;
      r.Y += offset;
      r.Width -= 2 * offset;
      r.Height -= 2 * offset;
      return r;
    }

    protected override void OnDrawNode(DrawTreeNodeEventArgs e)
    {
      base.OnDrawNode(e);

      Font font = e.Node.NodeFont ?? e.Node.TreeView.Font;
      Color foreColor = e.Node.ForeColor;

      if (foreColor == Color.Empty)
      {
        foreColor = e.Node.TreeView.ForeColor;
      }
      //Default tar nå utgangspunkt i at du ikke har satt en farge på noden i Update (evt admin path)
      if (e.Node == e.Node.TreeView.SelectedNode)
      {
        foreColor = SystemColors.HighlightText;
        // The selected node gets a highlight fill and a focus rectangle before its text is drawn.
        e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Node.Bounds);
        ControlPaint.DrawFocusRectangle(e.Graphics, e.Node.Bounds, foreColor, SystemColors.Highlight);
        TextRenderer.DrawText(e.Graphics, e.Node.Text, font, e.Node.Bounds, foreColor, TextFormatFlags.Default);
      }
      else
      {
        e.Graphics.FillRectangle(SystemBrushes.Window, e.Node.Bounds);
        TextRenderer.DrawText(e.Graphics, e.Node.Text, font, e.Node.Bounds, foreColor, TextFormatFlags.Default);
      }
      // If a node has StateImages and is in the StateImageList
      if (StateImageList != null)
      {
        Rectangle rect = GetTreeItemCheckBoxRect(e.Node);
        if (e.Node.StateImageIndex >= 0)
          StateImageList.Draw(e.Graphics, rect.X, rect.Y, rect.Width, rect.Height, e.Node.StateImageIndex);
      }
      // If a node has images and is in an ImageList
      if (ImageList != null)
      {
        Rectangle rect = GetTreeItemIconRect(e.Node);
        // As with state images, a negative index means no image.
        if (e.Node.ImageIndex >= 0)
          ImageList.Draw(e.Graphics, rect.X, rect.Y, rect.Width, rect.Height, e.Node.ImageIndex);
      }
      // If a node has childNodes
      if (e.Node.Nodes.Count > 0)
      {
        Rectangle rect = GetTreeItemButtonRect(e.Node);
        if (e.Node.IsExpanded)
          DrawExpandBox.DrawExpanded(e.Graphics, rect);
        else
          DrawExpandBox.DrawCollapsed(e.Graphics, rect);
      }
    }
  }
}
