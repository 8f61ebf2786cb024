/*
 * Builds the Wrapi dialog in code: a check-box tree that fills the form, a header box with six
 * count labels, and a bottom panel with a region check box, a prefix combo box and OK and Cancel
 * buttons. The caller fills Items with one root node per type and child nodes for members, and
 * sets the counts. It then shows the form and reads back the checked nodes, Prefix and
 * SurroundWithRegion. Each count property stores its value and rewrites its label at once.
 * SelectedCount is also changed by the tree's AfterCheck handler, so it follows every check,
 * whether made by code or by the user.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Wrapi
{
    /// <summary>
    /// The dialog Connect.Exec fills with the members of the variable's type, one node per owning
    /// type. The members left checked when OK is pressed are the ones wrapped.
    /// </summary>
    public class FuncSelector : Form
    {
        #region Private Variables
        /// <summary>
        /// Root nodes are types and their children are members; only the children take part in the
        /// selected count.
        /// </summary>
        private TreeView _FunctionsBox;
        /// <summary>
        /// The header shows Header as its caption, a 32 by 32 blank image, and the count labels.
        /// </summary>
        private GLib.ImageGroupBox _HeaderBox;
        private Label _VariableTypeLabel;
        private Label _TotalCountLabel;
        private Label _PublicsCountLabel;
        private Label _SelectedCountLabel;
        private Label _BasesCountLabel;
        private Label _InterfacesCountLabel;
        private CheckBox _SurroundWithRegion;
        /// <summary>
        /// The text is free to edit, so Prefix may hold a value that is not in PrefixList.
        /// </summary>
        private ComboBox _Prefix;

        /// <summary>
        /// The backing fields keep the numbers the labels only show as text.
        /// </summary>
        private String _VariableType;
        private int _TotalCount;
        private int _PublicsCount;
        private int _SelectedCount;
        private int _BasesCount;
        private int _InterfacesCount;
        #endregion

        public FuncSelector()
        {
            Text = "Wrapi";
            ClientSize = new Size(420, 520);
            StartPosition = FormStartPosition.CenterScreen;

            // The tree and header art is missing, so each key gets a blank placeholder image.
            ImageList images = new ImageList();
            // Type nodes use "class", "interface" or "struct". Member nodes use "method", "propr"
            // or "event" followed by "pub", "pro" or "priv" for their access.
            foreach (String key in new String[] { "class", "interface", "struct", "methodpub", "methodpro", "methodpriv",
                                                  "proprpub", "proprpro", "proprpriv", "eventpub", "eventpro", "eventpriv" }) {
                images.Images.Add(key, new Bitmap(16, 16));
            }
            _FunctionsBox = new TreeView();
            _FunctionsBox.Dock = DockStyle.Fill;
            // With CheckBoxes on, every change of a node's Checked raises AfterCheck, including
            // changes made in code.
            _FunctionsBox.CheckBoxes = true;
            _FunctionsBox.ShowNodeToolTips = true;
            _FunctionsBox.ImageList = images;
            // The handler is attached before any node exists, so nodes checked while the tree is
            // filled are counted too.
            _FunctionsBox.AfterCheck += new TreeViewEventHandler(FunctionsBox_AfterCheck);

            _HeaderBox = new GLib.ImageGroupBox();
            _HeaderBox.Dock = DockStyle.Top;
            _HeaderBox.Height = 90;
            _HeaderBox.Image = new Bitmap(32, 32);
            // The labels sit in three columns at x 10, 140 and 270 and in rows at y 20, 42 and 64.
            // Type is alone on the first row, Total, Public and Selected share the second, and
            // Bases and Interfaces share the third.
            _VariableTypeLabel = AddLabel(_HeaderBox, 10, 20);
            _TotalCountLabel = AddLabel(_HeaderBox, 10, 42);
            _PublicsCountLabel = AddLabel(_HeaderBox, 140, 42);
            _SelectedCountLabel = AddLabel(_HeaderBox, 270, 42);
            _BasesCountLabel = AddLabel(_HeaderBox, 10, 64);
            _InterfacesCountLabel = AddLabel(_HeaderBox, 140, 64);

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 70;
            _SurroundWithRegion = new CheckBox();
            _SurroundWithRegion.Text = "Surround with region";
            _SurroundWithRegion.SetBounds(10, 8, 200, 22);
            Label prefixLabel = AddLabel(bottom, 220, 11);
            prefixLabel.Text = "Prefix:";
            _Prefix = new ComboBox();
            _Prefix.SetBounds(270, 8, 140, 22);
            Button ok = new Button();
            ok.Text = "OK";
            // A button with a DialogResult closes a modal form with that result. AcceptButton and
            // CancelButton below tie OK to Enter and Cancel to Escape.
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(250, 38, 75, 25);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(335, 38, 75, 25);
            bottom.Controls.AddRange(new Control[] { _SurroundWithRegion, _Prefix, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;

            // The filled tree is added first, so it takes the room the header and buttons leave.
            Controls.AddRange(new Control[] { _FunctionsBox, _HeaderBox, bottom });
        }

        /// <summary>
        /// Gives every label the same 130 by 18 box at the given point inside parent, and returns
        /// it so its text can be set later.
        /// </summary>
        private static Label AddLabel(Control parent, int x, int y) {
            Label label = new Label();
            label.SetBounds(x, y, 130, 18);
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Keeps SelectedCount in step with the check boxes. Only member nodes, which always sit
        /// under a type node, are counted, and Connect checks them while filling the tree, before
        /// their Tag is set.
        /// </summary>
        private void FunctionsBox_AfterCheck(object sender, TreeViewEventArgs e) {
            // Root type nodes have no parent and are never counted. For example, four checked
            // members give 4, and unchecking one of them brings it to 3.
            if (e.Node.Parent != null) {
                SelectedCount += e.Node.Checked ? 1 : -1;
            }
        }

        public TreeView FunctionsBox {
            get { return _FunctionsBox; }
        }

        /// <summary>
        /// Root nodes can be looked up by key, as Items["N.Widget"] does.
        /// </summary>
        public TreeNodeCollection Items {
            get { return _FunctionsBox.Nodes; }
        }

        public String Header {
            get { return _HeaderBox.Text; }
            set { _HeaderBox.Text = value; }
        }

        public String VariableType {
            get { return _VariableType; }
            set { _VariableType = value; _VariableTypeLabel.Text = "Type: " + value; }
        }

        public int TotalCount {
            get { return _TotalCount; }
            set { _TotalCount = value; _TotalCountLabel.Text = "Total: " + value; }
        }

        public int PublicsCount {
            get { return _PublicsCount; }
            set { _PublicsCount = value; _PublicsCountLabel.Text = "Public: " + value; }
        }

        /// <summary>
        /// The setter is also called by the AfterCheck handler, so the label stays in step with
        /// checks made in the tree.
        /// </summary>
        public int SelectedCount {
            get { return _SelectedCount; }
            set { _SelectedCount = value; _SelectedCountLabel.Text = "Selected: " + value; }
        }

        public int BasesCount {
            get { return _BasesCount; }
            set { _BasesCount = value; _BasesCountLabel.Text = "Bases: " + value; }
        }

        public int InterfacesCount {
            get { return _InterfacesCount; }
            set { _InterfacesCount = value; _InterfacesCountLabel.Text = "Interfaces: " + value; }
        }

        /// <summary>
        /// Reads and writes the check box directly, with no copy kept in the form.
        /// </summary>
        public bool SurroundWithRegion {
            get { return _SurroundWithRegion.Checked; }
            set { _SurroundWithRegion.Checked = value; }
        }

        public String Prefix {
            get { return _Prefix.Text; }
            set { _Prefix.Text = value; }
        }

        /// <summary>
        /// These are only the listed choices; the value used is whatever Prefix returns.
        /// </summary>
        public ComboBox.ObjectCollection PrefixList {
            get { return _Prefix.Items; }
        }
    }
}
