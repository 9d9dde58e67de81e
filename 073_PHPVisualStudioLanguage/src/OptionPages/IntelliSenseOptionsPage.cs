/*
 * Binds a WinForms options page to an IntelliSenseOptions.GeneralPage object. The constructor
 * fills the completion-action combo box, and the Load handler copies stored values into the
 * controls. Each change handler writes its control's value straight back, so edits reach the
 * options object with no separate apply step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PHP.VisualStudio.Language.Editor;

namespace PHP.VisualStudio.Language.OptionPages
{
    /// <summary>
    /// General IntelliSense options.
    /// </summary>
    partial class IntelliSenseOptionsPage : UserControl
    {
        /// <summary>
        /// Read by the Load handler and written by every change handler; never null, as the
        /// constructor rejects null.
        /// </summary>
        private readonly IntelliSenseOptions.GeneralPage options;

        /// <summary>
        /// Initialize form controls.
        /// </summary>
        public IntelliSenseOptionsPage(IntelliSenseOptions.GeneralPage options)
        {
            if (options == null) { throw new ArgumentNullException(nameof(options)); }

            this.options = options;

            InitializeComponent();

            // list auto complete options
            var menuItems = System.Enum.GetValues(typeof(NamespaceCompletionAction))
                .Cast<NamespaceCompletionAction>()
                  .Select(value => new ComboItemInaccessibleAction(value))
                  .ToArray();

            // Added in Enum.GetValues order; the Load handler maps the stored action to an index
            // by its position in this list.
            cbAutoImportCompletionAction.Items.AddRange(menuItems);
        }

        /// <summary>
        /// Shows an enum value's localized text through ToString while SelectedItem keeps the raw
        /// value.
        /// </summary>
        private class ComboItemInaccessibleAction
        {
            public NamespaceCompletionAction Value { get; }

            public ComboItemInaccessibleAction(NamespaceCompletionAction value)
            {
                Value = value;
            }

            public override string ToString()
            {
                return IntelliSenseOptions.NamespaceCompletionActionConvertor.GetLocalizedText(Value);
            }
        }

        /// <summary>
        /// If the stored action matches the third combo item, TakeWhile counts two earlier items
        /// and the selected index becomes 2.
        /// </summary>
        private void IntelliSenseOptionsPage_Load(object sender, EventArgs e)
        {
            txtCommitCharacters.Text = this.options.CommitCharacters;
            checkSpacebarCommits.Checked = this.options.SpacebarCommits;
            checkPreselectVariable.Checked = this.options.PreselectVariables;
            checkRecentMember.Checked = this.options.PreselectRecentMember;

            // load auto complete settings / initialize combobox
            cbAutoImportCompletionAction.SelectedIndex = cbAutoImportCompletionAction.Items.Cast<ComboItemInaccessibleAction>()
                .TakeWhile(item => item.Value != this.options.AutoImportCompletionAction).Count();
        }

        private void txtCommitCharacters_TextChanged(object sender, EventArgs e)
        {
            // Keeps only the first occurrence of each character by searching the text before
            // position i, so "..;.(" becomes ".;(" while the text box keeps what was typed.
            var commitCharacters = this.txtCommitCharacters.Text;
            var pureCommitCharacters = new List<Char>(commitCharacters.Length);
            for (var i = 0; i < commitCharacters.Length; i++)
            {
                if (commitCharacters.IndexOf(commitCharacters[i], 0, i) == -1)
                {
                    pureCommitCharacters.Add(commitCharacters[i]);
                }
            }
            this.options.CommitCharacters = new string(pureCommitCharacters.ToArray());
        }

        private void checkSpacebarCommits_CheckedChanged(object sender, EventArgs e)
        {
            this.options.SpacebarCommits = this.checkSpacebarCommits.Checked;
        }

        private void checkPreselectVariable_CheckedChanged(object sender, EventArgs e)
        {
            this.options.PreselectVariables = this.checkPreselectVariable.Checked;
        }

        private void checkRecentMember_CheckedChanged(object sender, EventArgs e)
        {
            this.options.PreselectRecentMember = this.checkRecentMember.Checked;
        }

        private void cbCompleteInaccessibleAction_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, and the stored action is then left
            // unchanged.
            if (cbAutoImportCompletionAction.SelectedItem is ComboItemInaccessibleAction selected)
            {
                options.AutoImportCompletionAction = selected.Value;
            }
        }
    }
}
