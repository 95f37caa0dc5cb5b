using System.Collections;
using System.Windows.Forms;

namespace torneTec.Common.Automation.Events.Dialog
{
  /// <summary>
  /// Derived <see cref="TreeView"/> that allows fast keyboard navigation similar to the Windows Explorer TreeView.
  /// <para> Multiply '*' will recursively expand the selected node, Add '+' the direct children only. </para>
  /// <para>In addition, tree views used to display events always sort nodes with a linked tag before other nodes.</para>
  /// </summary>
  internal class EventsTreeView : TreeView
  {
    /// <summary>
    /// Only key-down messages are handled, so key-up and repeat variants of other messages reach
    /// the base class unchanged.
    /// </summary>
    private const int WM_KEYDOWN = 0x0100;

    internal EventsTreeView()
    {
      TreeViewNodeSorter = new NodeSorter();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      bool processed = false;
      if (WM_KEYDOWN == msg.Msg)
      {
        switch (keyData)
        {
          // Multiply and Add are numeric keypad keys; with no selection the key is still consumed
          // so the base tree view does not act on it.
          case Keys.Multiply:
            processed = true;
            if (null != SelectedNode)
            {
              SelectedNode.ExpandAll();
            }
            break;
          case Keys.Add:
            processed = true;
            if (null != SelectedNode)
            {
              SelectedNode.Expand();
            }
            break;
          default:
            break;
        }
      }

      if (!processed)
      {
        processed = base.ProcessCmdKey(ref msg, keyData);
      }

      return processed;
    }

    private class NodeSorter : IComparer
    {
      public int Compare(object left, object right)
      {
        int result = 0;
        // Both arguments are assumed to be TreeNode; any other object makes the Tag access throw.
        TreeNode nodeLeft = left as TreeNode;
        TreeNode nodeRight = right as TreeNode;

        // Nodes whose tag is an event source sort before all others; within each group nodes sort
        // by text using the current culture.
        if (!(nodeLeft.Tag is IEventSourceInformation) && nodeRight.Tag is IEventSourceInformation)
        {
          result = 1;
        }
        else if (nodeLeft.Tag is IEventSourceInformation && !(nodeRight.Tag is IEventSourceInformation))
        {
          result = -1;
        }
        else
        {
          result = string.Compare(nodeLeft.Text, nodeRight.Text);
        }
        return result;
      }
    }
  }
}
