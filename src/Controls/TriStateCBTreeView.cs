using System.Windows.Forms;

namespace TerProAdmModule.Controls
{
  /// <summary>
  /// Tree whose state images are tri-state check boxes: state 0 off, 1 on, 2 mixed, in the order of
  /// the StateImageList. A click on a node's state image toggles the node and its children; a parent
  /// without a Tag shows mixed when its children differ, while a parent that carries its own item in
  /// Tag keeps its own state. node.Checked is on for states 1 and 2.
  /// </summary>
  public class TriStateCBTreeView : BaseTreeView
  {
    public const int StateOff = 0;
    public const int StateOn = 1;
    public const int StateMixed = 2;

    public void SetState(TreeNode node, int state)
    {
      node.Checked = state != StateOff;
      node.StateImageIndex = state;
    }

    protected override void OnBeforeCheck(TreeViewCancelEventArgs e)
    {
      // Only SetState changes a check; the tree's own check box handling is left out.
      if (e.Action != TreeViewAction.Unknown)
        e.Cancel = true;
      base.OnBeforeCheck(e);
    }

    protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
    {
      if (e.Node != null && StateImageList != null && GetTreeItemCheckBoxRect(e.Node).Contains(e.X, e.Y))
      {
        SetStateRecursive(e.Node, e.Node.StateImageIndex == StateOn ? StateOff : StateOn);
        for (TreeNode parent = e.Node.Parent; parent != null; parent = parent.Parent)
          if (parent.Tag == null)
            SetState(parent, GetChildrenState(parent));
        Invalidate();
      }
      base.OnNodeMouseClick(e);
    }

    private void SetStateRecursive(TreeNode node, int state)
    {
      SetState(node, state);
      foreach (TreeNode child in node.Nodes)
        SetStateRecursive(child, state);
    }

    private static int GetChildrenState(TreeNode parent)
    {
      int state = parent.Nodes[0].StateImageIndex;
      foreach (TreeNode child in parent.Nodes)
      {
        if (child.StateImageIndex != state)
          return StateMixed;
      }
      return state;
    }
  }
}
