/*
 * A TreeView that ignores double clicks, greys out and blocks clicks while disabled, and lets
 * DropDownTreeNode values be edited in place. Clicking such a node adds its ComboBox as a child
 * control over the node's bounds and opens the list. Choosing a value, closing the list, a mouse
 * wheel or another node click hides the combo, copies its text into the node label and removes the
 * control. Only one combo is hosted at a time, tracked in m_CurrentNode.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PHP.VisualStudio.Language.OptionPages
{
    public class TreeViewNoDblClick : TreeView
    {
        private DropDownTreeNode m_CurrentNode;
        private bool _disabled;

        public bool Disabled
        {
            get { return _disabled; }
            set
            {
                _disabled = value;
                ForeColor = _disabled ? SystemColors.GrayText : SystemColors.WindowText;
            }
        }

        public TreeViewNoDblClick()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void WndProc(ref Message m)
        {
            // Suppress a double click because otherwise a checkbox will toggle and also an list options will change as the list drops down/up

            if (m.Msg == 0x0203 || (Disabled && m.Msg == 0x201)) // WM_LBUTTONDBLCLK
            {
                m.Result = IntPtr.Zero;
                return;
            }

            base.WndProc(ref m);
        }

        protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
        {
            HideComboBox(); // Hide any combo which is already being shown

            if (e.Node is DropDownTreeNode)
            {
                m_CurrentNode = (DropDownTreeNode)e.Node;

                Controls.Add(m_CurrentNode.ComboBox);
                // The combo sits one pixel left and two up and is 25 pixels wider than the node;
                // for example, a node at (40, 18) that is 100 wide gives a combo at (39, 16) that
                // is 125 wide.
                m_CurrentNode.ComboBox.SetBounds(m_CurrentNode.Bounds.X - 1, m_CurrentNode.Bounds.Y - 2, m_CurrentNode.Bounds.Width + 25, m_CurrentNode.Bounds.Height);
                // Handlers are added on each show and removed in HideComboBox, which always runs
                // first, so a combo never holds more than one subscription.
                m_CurrentNode.ComboBox.SelectedValueChanged += new EventHandler(ComboBox_SelectedValueChanged);
                m_CurrentNode.ComboBox.DropDownClosed += new EventHandler(ComboBox_DropDownClosed);
                m_CurrentNode.ComboBox.Show();
                m_CurrentNode.ComboBox.DroppedDown = true;
            }

            base.OnNodeMouseClick(e);
        }

        void ComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            HideComboBox();
        }

        void ComboBox_DropDownClosed(object sender, EventArgs e)
        {
            HideComboBox();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            HideComboBox();

            base.OnMouseWheel(e);
        }

        void HideComboBox()
        {
            if (m_CurrentNode != null)
            {
                // Removing with a new delegate instance works because delegate equality compares
                // the target and the method.
                m_CurrentNode.ComboBox.SelectedValueChanged -= new EventHandler(ComboBox_SelectedValueChanged);
                m_CurrentNode.ComboBox.DropDownClosed -= new EventHandler(ComboBox_DropDownClosed);

                // The combo's displayed text is copied into the node label before the control is
                // removed.
                m_CurrentNode.Text = m_CurrentNode.ComboBox.Text;
                m_CurrentNode.ComboBox.Hide();
                m_CurrentNode.ComboBox.DroppedDown = false;
                Controls.Remove(m_CurrentNode.ComboBox);
                m_CurrentNode = null;
            }
        }        
    }
}
