/*
 * A tree node that owns a combo box, so a tree view can show a drop-down list for the node. Every
 * constructor passes its arguments unchanged to the matching TreeNode constructor, including the
 * serialization one, and each node starts with its own ComboBox.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace PHP.VisualStudio.Language.OptionPages
{
    public class DropDownTreeNode : TreeNode
    {
        /// <summary>
        /// Nodes share a combo box only when a caller assigns the same instance to several of them.
        /// </summary>
        ComboBox _comboBox = new ComboBox();

        public DropDownTreeNode()
        {
        }

        public DropDownTreeNode(string text)
            : base(text)
        {
        }

        public DropDownTreeNode(string text, TreeNode[] children)
            : base(text, children)
        {
        }

        public DropDownTreeNode(SerializationInfo serializationInfo, StreamingContext context)
            : base(serializationInfo, context)
        {
        }

        public DropDownTreeNode(string text, Int32 imageIndex, Int32 selectedImageIndex)
            : base(text, imageIndex, selectedImageIndex)
        {
        }

        public DropDownTreeNode(string text, Int32 imageIndex, Int32 selectedImageIndex, TreeNode[] children)
            : base(text, imageIndex, selectedImageIndex, children)
        {
        }

        public ComboBox ComboBox
        {
            // The style is reapplied on every read, not only on write, so the box stays a
            // non-editable list even if its style was changed in between.
            get
            {
                _comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                return _comboBox;
            }
            set
            {
                _comboBox = value;
                _comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            }
        }
    }
}
