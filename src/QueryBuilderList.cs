/*
 * A ListBox that edits a query as a flat list of Node rows, each holding a field spec, an
 * operator, a value and a depth. Depth alone encodes the tree: a row's children are the rows right
 * after it that are deeper. The last row is a placeholder, and selecting it turns it into a new
 * row. Editing happens in child controls laid over the selected row: the field combo, the operator
 * combo, and one value editor picked by the field's spec type, whose handlers write straight into
 * the Node. Code often changes the selection or editor contents, and _ignoreEvents is set around
 * those changes so the handlers stand aside.
 */
using QueryBuilder.Properties;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QueryBuilder
{
    /// <summary>
    /// This is the box in the middle of the user control that has the block and the dropdown controls
    /// </summary>
    public class QueryBuilderList : ListBox
    {
        #region Constants
        /// <summary>
        /// NoWrap keeps each row's text on a single line.
        /// </summary>
        private static readonly StringFormat CRITERIA_STRING_FORMAT = new StringFormat(StringFormatFlags.NoWrap);
        private static readonly int DEFAULT_COMBOBOX_WIDTH = 150;
        private static readonly int DEFAULT_VALUE_CONTROL_WIDTH = 150;
        private static readonly int DEFAULT_MS_LIST_HEIGHT = 70;
        private static readonly int DEFAULT_VALUE_CONTROL_HEIGHT = 21;
        /// <summary>
        /// The highlight colour with its alpha lowered by 100, so an opaque highlight at alpha 255
        /// becomes 155. It marks the selected row while the list lacks the focus.
        /// </summary>
        private static readonly Color UNFOCUSED_HIGHLIGHT_COLOR = Color.FromArgb(
        SystemColors.Highlight.A - 100,
        SystemColors.Highlight.R,
        SystemColors.Highlight.G,
        SystemColors.Highlight.B);
        private static readonly SolidBrush UNFOCUSED_HIGHLIGHT_BRUSH = new SolidBrush(UNFOCUSED_HIGHLIGHT_COLOR);
        /// <summary>
        /// Pixels of indent per depth level, so depth 2 starts 40 pixels in.
        /// </summary>
        private static readonly int DEFAULT_INDENT = 20;
        #endregion Constants

        #region Fields
        private MenuItem _deleteMenuItem;
        private DateTimePicker _dateTimePicker = new DateTimePicker();
        /// <summary>
        /// The row that was selected last; RecordCriteriaSelection commits it once the selection
        /// moves on.
        /// </summary>
        private int _previousSelectedIndex = 0;
        private NumericUpDown _numericUpDown = new NumericUpDown();
        private QueryBuilder _queryBuilder;
        private TextBox _textBox = new TextBox();
        private MutliSelectionListBox _multiSelectionListBox = new MutliSelectionListBox();
        private ImageComboBox _fieldNameComboBox = new ImageComboBox();
        private ComboBox _operatorComboBox = new ComboBox();
        private ImageComboBox _valueComboBox = new ImageComboBox();
        /// <summary>
        /// Set while code changes the selection or an editor. The change handlers then return
        /// early, and OnSelectedValueChanged only tracks the index and repaints.
        /// </summary>
        private bool _ignoreEvents = false;
        /// <summary>
        /// Number of FixScreen calls still waiting. It is changed only through Interlocked, because
        /// those calls run on worker threads.
        /// </summary>
        private int callCount = 0;
        /// <summary>
        /// The value editor last chosen by ShowHideValueEditor, or null for a field without one.
        /// While it is visible, drawing skips the selected row's text.
        /// </summary>
        private Control valueControl = null;
        private ContextMenu _contextMenu = new ContextMenu();
        #endregion Fields

        #region Constructors
        /// <summary>
        /// Builds each editor once, hidden, as a child control of the list, adds the placeholder
        /// row, and subscribes to the owner's toolbar buttons. The owner must therefore create
        /// those buttons before calling this.
        /// </summary>
        public QueryBuilderList(QueryBuilder queryBuilder)
        {
            _queryBuilder = queryBuilder;
            this.SuspendLayout();
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 23;

            this.ResumeLayout(false);
            HorizontalScrollbar = true;

            _fieldNameComboBox.Size = new Size(DEFAULT_COMBOBOX_WIDTH, DEFAULT_VALUE_CONTROL_HEIGHT);
            _fieldNameComboBox.Visible = false;
            _fieldNameComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _fieldNameComboBox.DisplayMember = "FieldName";

            _operatorComboBox.Size = new Size(DEFAULT_COMBOBOX_WIDTH, DEFAULT_VALUE_CONTROL_HEIGHT);
            _operatorComboBox.Visible = false;
            _operatorComboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            _valueComboBox.Size = new Size(DEFAULT_VALUE_CONTROL_WIDTH, DEFAULT_VALUE_CONTROL_HEIGHT);
            _valueComboBox.Visible = false;

            _textBox.Size = new Size(DEFAULT_VALUE_CONTROL_WIDTH, DEFAULT_VALUE_CONTROL_HEIGHT);
            _textBox.Visible = false;

            _dateTimePicker.Size = new Size(DEFAULT_VALUE_CONTROL_WIDTH, DEFAULT_VALUE_CONTROL_HEIGHT);
            _dateTimePicker.Visible = false;

            _numericUpDown.Size = new Size(DEFAULT_VALUE_CONTROL_WIDTH, DEFAULT_VALUE_CONTROL_HEIGHT);
            _numericUpDown.Visible = false;
            // The full int range for now; ShowHideValueEditor narrows it to the chosen field's
            // minimum and maximum.
            _numericUpDown.Minimum = int.MinValue;
            _numericUpDown.Maximum = int.MaxValue;

            _multiSelectionListBox.Size = new Size(DEFAULT_VALUE_CONTROL_WIDTH, DEFAULT_MS_LIST_HEIGHT);
            _multiSelectionListBox.Visible = false;
            // A single click toggles a check box instead of first selecting the entry.
            _multiSelectionListBox.CheckOnClick = true;
            _multiSelectionListBox.ScrollAlwaysVisible = true;

            //Configure the context menu for the list
            _deleteMenuItem = new MenuItem(Resources.DeleteMenuItem);
            _deleteMenuItem.Click += new EventHandler(deleteMenuItem_Click);
            _contextMenu.MenuItems.Add(_deleteMenuItem);
            _contextMenu.Popup += new EventHandler(contextMenu_Popup);

            this.ContextMenu = _contextMenu;
            Controls.Add(_fieldNameComboBox);
            Controls.Add(_operatorComboBox);
            Controls.Add(_valueComboBox);
            Controls.Add(_textBox); // value
            Controls.Add(_dateTimePicker); // value
            Controls.Add(_numericUpDown); // value
            Controls.Add(_multiSelectionListBox); // value

            _fieldNameComboBox.BringToFront();
            _operatorComboBox.BringToFront();
            _valueComboBox.BringToFront();
            _fieldNameComboBox.BringToFront();
            _textBox.BringToFront();
            _dateTimePicker.BringToFront();
            _numericUpDown.BringToFront();
            _multiSelectionListBox.BringToFront();

            // Force valueComboBox to sort keycodes
            _valueComboBox.Sorted = true;
            Items.Add(Node.CreatePlaceholderNode());

            // These four entries must stay first and in this order. AddAndRow, AddOrRow, AddNotRow
            // and EnsureRootComposite read indexes 0, 1 and 2, and new rows take index 4, the
            // first field after the separator.
            _fieldNameComboBox.Items.Add(new CompositeCriteriaSpec(CompositeCriteriaSpec.Type.And));
            _fieldNameComboBox.Items.Add(new CompositeCriteriaSpec(CompositeCriteriaSpec.Type.Or));
            _fieldNameComboBox.Items.Add(new CompositeCriteriaSpec(CompositeCriteriaSpec.Type.Not));
            // The separator keeps And, Or and Not apart from the fields, and
            // AddItemToFieldComboBox always places fields after the last separator.
            _fieldNameComboBox.Items.Add(new ImageComboBox.Separator());

            _fieldNameComboBox.SelectedValueChanged +=
                new EventHandler(fieldNameComboBox_SelectedValueChanged);
            _fieldNameComboBox.KeyDown +=
                new KeyEventHandler(allCriteriaFieldKeyDown);

            _operatorComboBox.SelectedValueChanged +=
                new EventHandler(operatorComboBox_SelectedValueChanged);
            _operatorComboBox.KeyDown +=
                new KeyEventHandler(allCriteriaFieldKeyDown);

            _valueComboBox.KeyDown +=
                new KeyEventHandler(allCriteriaFieldKeyDown);
            _valueComboBox.SelectedValueChanged +=
                new EventHandler(valueComboBox_SelectedValueChanged);
            // Typing in the value combo counts as a change, just as picking from its list does.
            _valueComboBox.TextChanged += new EventHandler(valueComboBox_TextChanged);
            _valueComboBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;

            _textBox.KeyDown +=
                new KeyEventHandler(allCriteriaFieldKeyDown);
            _textBox.TextChanged +=
                new EventHandler(textBox_TextChanged);

            _dateTimePicker.KeyDown +=
                new KeyEventHandler(allCriteriaFieldKeyDown);
            _dateTimePicker.ValueChanged +=
                new EventHandler(dateTimePicker_ValueChanged);

            _dateTimePicker.Format = DateTimePickerFormat.Short;

            _numericUpDown.KeyDown +=
                new KeyEventHandler(allCriteriaFieldKeyDown);
            // Both typed text and value changes run the same handler, which stores the editor's
            // decimal Value.
            _numericUpDown.TextChanged +=
                new EventHandler(numericUpDown_ValueChanged);
            _numericUpDown.ValueChanged +=
                new EventHandler(numericUpDown_ValueChanged);

            _multiSelectionListBox.ItemCheck +=
                new ItemCheckEventHandler(_multiSelectionListBox_ItemCheck);

            // The owner only creates these toolbar buttons; what they do to the rows is handled
            // here.
            _queryBuilder.IncreaseIndentButton.Click +=
                new EventHandler(IncreaseIndentButton_Click);

            _queryBuilder.DeleteButton.Click +=
                new EventHandler(DeleteButton_Click);

            _queryBuilder.DecreaseIndentButton.Click +=
                new EventHandler(DecreaseIndentButton_Click);

            _queryBuilder.MoveRowDownButton.Click +=
                new EventHandler(MoveRowDownButton_Click);
            _queryBuilder.MoveRowUpButton.Click +=
                new EventHandler(MoveRowUpButton_Click);

            _queryBuilder.InsertRowBelowButton.Click +=
                new EventHandler(InsertRowBelowButton_Click);

            _queryBuilder.InsertRowBelowButton.Enabled = false;

            // All the editors and the list itself share one lost-focus handler, which hides the
            // editors once the focus has left every one of them.
            _fieldNameComboBox.LostFocus += new EventHandler(_Criteria_Field_LostFocus);
            _operatorComboBox.LostFocus += new EventHandler(_Criteria_Field_LostFocus);
            _textBox.LostFocus += new EventHandler(_Criteria_Field_LostFocus);
            _dateTimePicker.LostFocus += new EventHandler(_Criteria_Field_LostFocus);
            _numericUpDown.LostFocus += new EventHandler(_Criteria_Field_LostFocus);
            _valueComboBox.LostFocus += new EventHandler(_Criteria_Field_LostFocus);
            _multiSelectionListBox.LostFocus += new EventHandler(_Criteria_Field_LostFocus);
            this.LostFocus += new EventHandler(_Criteria_Field_LostFocus);

            // Double buffering keeps the owner-drawn rows and the overlaid editors from flickering
            // on repaint.
            this.DoubleBuffered = true;
            // The buttons start in the state that fits an empty selection.
            ResetButtonStates();
        }
        #endregion Constructors

        /// <summary>
        /// A right click first selects the row under the pointer, so the context menu's Delete acts
        /// on that row. Outside any row IndexFromPoint returns -1, which clears the selection and
        /// leaves Delete disabled.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                this.SelectedIndex = this.IndexFromPoint(e.Location);

            base.OnMouseDown(e);
        }

        private void _Criteria_Field_LostFocus(object sender, EventArgs e)
        {
            // Focus moving between the editors keeps them open. ContainsFocus also counts focus
            // held by a child control of the numeric and date editors, and under Mono it already
            // answers for the control taking the focus, which Focused does not yet.
            if (_fieldNameComboBox.ContainsFocus ||
                _operatorComboBox.ContainsFocus ||
                _valueComboBox.ContainsFocus ||
                _textBox.ContainsFocus ||
                _numericUpDown.ContainsFocus ||
                _dateTimePicker.ContainsFocus ||
                _multiSelectionListBox.ContainsFocus)
                return;
            // Runs the selection logic once more, which commits the selected row and repaints it.
            // Every editor is then hidden, so the row shows as text again.
            this.OnSelectedValueChanged(null);
            _fieldNameComboBox.Hide();
            _operatorComboBox.Hide();
            _dateTimePicker.Hide();
            _numericUpDown.Hide();
            _textBox.Hide();
            _valueComboBox.Hide();
            _multiSelectionListBox.Hide();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
            {
                _ignoreEvents = true; // fix for the case where the combo box showed the control when being visible
                // Selecting row 0 with events ignored only records the index. When the list holds
                // just the placeholder, an unguarded selection would insert a new row and open the
                // editors.
                SelectedIndex = 0;
                _ignoreEvents = false;
            }
        }

        #region Delete methods
        /// <summary>
        /// Removes the selected row and re-indents what it held. Children of an And or Or move up
        /// one level; for a Not, only the row directly below it and that row's children do. The
        /// placeholder itself is never removed, but deleting while it is selected still marks the
        /// query changed.
        /// </summary>
        private void DeleteCurrentRow()
        {
            if (!CanDeleteSelectedRow())
                return;

            // Focus comes first, so the selection set below is handled as a focused selection and
            // reopens the editors on the row that takes the deleted one's place.
            this.Focus();

            // first delete all children, if any (only happens if you delete a not node)
            Node currentNode = (Node)this.SelectedItem;

            if (!currentNode.IsPlaceHolder())
            {
                // Remember where we were
                int selectedIndex = this.SelectedIndex;

                if (currentNode.IsAndOrNode())
                {
                    // Example: deleting the And from And(1), A(2), B(2) leaves A(1), B(1).
                    foreach (Node child in this.GetChildrenOfSelectedNode())
                    {
                        child.Depth--;
                    }
                }
                Items.Remove(SelectedItem);

                // we have to reset the selected index to a different row or the controls might get
                // confused because the back end data is updated before the UI controls selections
                if (selectedIndex == Items.Count - 1)
                {
                    this.SelectedIndex = selectedIndex - 1;
                }
                else
                {
                    this.SelectedIndex = selectedIndex;
                }

                if (currentNode.IsNotNode())
                {
                    // A Not's former child now sits at the old index. When a row deeper than the
                    // Not is there, that row, now selected, and its descendants are outdented one
                    // level.
                    if (selectedIndex < Items.Count - 1 && GetSelectedNode().Depth > currentNode.Depth)
                    {
                        GetSelectedNode().Depth--;
                        // now reduce indent of all children
                        foreach (Node child in this.GetChildrenOfSelectedNode())
                        {
                            child.Depth--;
                        }
                        ResetControlLocations();
                    }
                }
            }

            // Only the placeholder is left, so no row should show editors.
            if (Items.Count == 1)
            {
                _fieldNameComboBox.Hide();
                _operatorComboBox.Hide();
                _dateTimePicker.Hide();
                _numericUpDown.Hide();
                _textBox.Hide();
                _valueComboBox.Hide();
                _multiSelectionListBox.Hide();
            }

            _queryBuilder.Dirty = true;
            this.Invalidate();
        }
        #endregion



        #region Nested type: ScreenFixer

        /// <summary>
        /// The signature of FixScreen, so that it can run through the delegate's BeginInvoke.
        /// </summary>
        private delegate void ScreenFixer(Control c);

        /// <summary>
        /// BeginInvoke on the delegate runs FixScreen on a thread-pool thread, so its 100 ms wait
        /// never blocks the UI thread.
        /// </summary>
        private void startScreenFixer()
        {
            ScreenFixer screenFixer = FixScreen;
            screenFixer.BeginInvoke(this, new AsyncCallback(AfterFixScreen), this);
        }

        private void FixScreen(Control c)
        {
            // Debounces resizes. Each resize starts a delegate call on a worker thread that waits
            // 100 ms, and only the call that brings the counter back to 0 refreshes the parent, on
            // the UI thread, so a burst of resizes ends in one refresh.
            System.Threading.Interlocked.Increment(ref callCount);
            System.Threading.Thread.Sleep(100);
            // Control.BeginInvoke hands the refresh to the thread that owns the control.
            // Refreshing the parent repaints the whole owner, toolbar and editors included.
            if (System.Threading.Interlocked.Decrement(ref callCount) == 0)
                c.BeginInvoke(new MethodInvoker(delegate { c.Parent.Refresh(); }));
        }

        /// <summary>
        /// Completion callback passed to BeginInvoke; nothing needs doing when a call ends.
        /// </summary>
        private void AfterFixScreen(IAsyncResult result)
        {
        }

        #endregion

        #region Add criteria spec methods
        /// <summary>
        /// decimalPlaces above 0 makes this field's rows Float rather than Numeric; minimum and
        /// maximum bound the numeric editor.
        /// </summary>
        public void AddNumericCriteriaSpec(String fieldName, int decimalPlaces, int minimum, int maximum)
        {
            AddItemToFieldComboBox(new NumericCriteriaSpec(fieldName, decimalPlaces, minimum, maximum));
        }

        public void AddStringCriteriaSpec(String fieldName)
        {
            AddItemToFieldComboBox(new StringCriteriaSpec(fieldName));
        }

        /// <summary>
        /// Adds the choice to each string-list field whose name matches exactly, case included.
        /// When no such field exists this does nothing, so the field must be added first.
        /// </summary>
        public void AddValueToListCriteriaSpec(String fieldName, String value)
        {

            foreach (object ob in _fieldNameComboBox.Items)
            {
                if (ob is StringListCriteriaSpec)
                {
                    StringListCriteriaSpec c = (StringListCriteriaSpec)ob;
                    if (c.FieldName.Equals(fieldName))
                        c.PossibleValues.Add(value);
                }
            }
        }
        public void AddTraceCriteriaSpec(String fieldName)
        {
            AddItemToFieldComboBox(new TraceCriteriaSpec(fieldName));
        }

        /// <summary>
        /// sort sets the value combo's Sorted flag while a row of this field is being edited.
        /// </summary>
        public void AddListCriteriaSpec(String fieldName, int iconHandle, bool sort)
        {
            AddItemToFieldComboBox(new StringListCriteriaSpec(fieldName, iconHandle, sort));
        }

        /// <summary>
        /// The handle is copied into a 16x16 icon shown beside each entry of the checkbox list.
        /// </summary>
        internal void AddMSListCriteriaSpec(String fieldName, int iconHandle)
        {
            AddItemToFieldComboBox(new MSListCriteriaSpec(fieldName, iconHandle));
        }

        internal void AddMSListCriteriaSpec(String fieldName)
        {
            AddItemToFieldComboBox(new MSListCriteriaSpec(fieldName));
        }

        internal void AddValueToMSListCriteriaSpec(String fieldName, String text, int id)
        {
            foreach (object ob in _fieldNameComboBox.Items)
            {
                if (ob is MSListCriteriaSpec)
                {
                    MSListCriteriaSpec c = (MSListCriteriaSpec)ob;
                    // ListIndex is the entry's position in ListItems, read before the add.
                    // ShowHideValueEditor adds the entries to the checkbox list in the same order
                    // and checks the boxes by this index.
                    if (c.FieldName.Equals(fieldName))
                        c.ListItems.Add(new MSListItem(text, id, c.ListItems.Count));
                }
            }
        }

        public void AddBooleanCriteriaSpec(String fieldName)
        {
            AddItemToFieldComboBox(new BooleanCriteriaSpec(fieldName));
        }

        /// <summary>
        /// Fields added after this form a new group below the separator, sorted on their own.
        /// </summary>
        public void AddSeperator()
        {
            _fieldNameComboBox.Items.Add(new ImageComboBox.Separator());
        }

        public void AddDateCriteriaSpec(String fieldName)
        {
            AddItemToFieldComboBox(new DateCriteriaSpec(fieldName));
        }

        /// <summary>
        /// Inserts the spec so that the fields after the last separator stay sorted by name. The
        /// scan runs from the end and stops at the first item that is a separator or sorts at or
        /// before the new name, then inserts right after it; equal names keep the order they were
        /// added in. Example: adding Beta to And, Or, Not, separator, Alpha, Gamma checks Gamma,
        /// then Alpha, and inserts at 5. Adding Aaa instead reaches the separator and inserts at 4.
        /// </summary>
        private void AddItemToFieldComboBox(CriteriaSpec spec)
        {
            for (int i = _fieldNameComboBox.Items.Count - 1; i >= 0; i--)
            {
                object item = _fieldNameComboBox.Items[i];
                if (item is ImageComboBox.Separator)
                {
                    this._fieldNameComboBox.Items.Insert(i + 1, spec);
                    return;
                }

                CriteriaSpec currentSpec = (CriteriaSpec)item;
                // String.CompareTo orders by the current culture's rules, not by character codes.
                if (currentSpec.FieldName.CompareTo(spec.FieldName) <= 0)
                {
                    this._fieldNameComboBox.Items.Insert(i + 1, spec);
                    return;
                }
            }

            this._fieldNameComboBox.Items.Add(spec);
        }

        #endregion Add criteria spec methods

        #region Drawing methods
        /// <summary>
        /// Paints in three layers: background, then the row's criteria text, then the placeholder
        /// hint. Each layer skips the rows it does not apply to.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            DrawBackground(e);
            DrawCriteriaString(e);
            DrawPlaceholder(e);
        }

        /// <summary>
        /// Hint text appears only on the placeholder row, and only while the list is enabled; it is
        /// indented by the placeholder's depth.
        /// </summary>
        private void DrawPlaceholder(DrawItemEventArgs e)
        {
            if (e.Index < 0)
                return;

            Node node = (Node)this.Items[e.Index];
            if (!node.IsPlaceHolder() || !this.Enabled)
                return;

            // The selected row uses highlight text so it stays readable on the highlight fill.
            Color fontColor = (e.Index == this.SelectedIndex) ? SystemColors.HighlightText : Color.DarkGray;
            Brush fontBrush = new SolidBrush(fontColor);
            int indent = node.Depth * DEFAULT_INDENT;
            e.Graphics.DrawString(
                Resources.ClickHere,
                this.Font,
                fontBrush,
                new PointF(e.Bounds.X + indent, e.Bounds.Y + 5),
                CRITERIA_STRING_FORMAT);
            fontBrush.Dispose();
        }

        private void DrawBackground(DrawItemEventArgs e)
        {
            if (!Enabled)
                return;

            if (e.Index == SelectedIndex)
            {
                // The full highlight and a focus rectangle are used while the list has the focus.
                // With the focus in an editor or elsewhere, the lighter unfocused brush is used.
                if (this.Focused)
                {
                    e.Graphics.FillRectangle(SystemBrushes.Highlight, e.Bounds);
                    e.DrawFocusRectangle();
                }
                else
                {
                    e.Graphics.FillRectangle(UNFOCUSED_HIGHLIGHT_BRUSH, e.Bounds);
                }
            }
            else
            {
                e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);
            }
        }

        /// <summary>
        /// Draws the row as one string: the field name, followed for leaf rows by the operator and
        /// value, as in Priority &gt; 3 or Name contains "abc". Composite rows show only their
        /// localised And, Or or Not label. Rows that fail IsRowValid also get a red dashed
        /// underline.
        /// </summary>
        private void DrawCriteriaString(DrawItemEventArgs e)
        {
            if (e.Index < 0)
                return;

            // While the value editor is visible, the editors cover the selected row, so its text
            // is not drawn beneath them.
            if (e.Index == SelectedIndex && valueControl != null && valueControl.Visible)
                return;

            Node node = (Node)Items[e.Index];
            if (node.IsPlaceHolder())
                return;

            // The widths are measured up front for the underline of invalid rows.
            float fieldNameWidth = e.Graphics.MeasureString(
                node.FieldName, this.Font, e.Bounds.Width, CRITERIA_STRING_FORMAT).Width;
            float operatorWidth = e.Graphics.MeasureString(node.Operator, this.Font).Width;
            float spaceWidth = e.Graphics.MeasureString(" ", this.Font).Width;
            int indent = node.Depth * DEFAULT_INDENT;

            Brush textColor = (e.Index == SelectedIndex) ?
                SystemBrushes.HighlightText : SystemBrushes.WindowText;

            string str = node.FieldName;
            // Trace and Boolean rows are leaves as well, but they hold no operator or value, so
            // they print the name alone.
            if (node.IsLeaf())
            {
                if (node.Operator != null)
                {
                    str += " " + node.Operator;
                }

                if (node.Value != null && node.Value.ToString().Length > 0)
                {
                    object value = node.Value;
                    string valueStr = "";
                    if (value is DateTime)
                    {
                        valueStr = ((DateTime)value).ToShortDateString();
                    }
                    else if (node.CriteriaSpec is MSListCriteriaSpec)
                    {
                        // A multi-select value is the list of checked entries, joined as A, B, C
                        // in the order it holds them.
                        List<MSListItem> selected = (List<MSListItem>)value;
                        for (int i = 0; i < selected.Count; i++)
                        {
                            valueStr += selected[i].Text;
                            if (i < selected.Count - 1)
                            {
                                valueStr += ", ";
                            }
                        }
                    }
                    else
                    {
                        valueStr = node.Value.ToString();
                    }

                    // Text values are quoted. String-list rows have the String type too, so their
                    // values get quotes as well.
                    if (node.FieldType == Node.Type.String)
                    {
                        valueStr = "\"" + valueStr + "\"";
                    }
                    str += " " + valueStr;
                }
            }

            e.Graphics.DrawString(
                str,
                this.Font,
                textColor,
                new PointF(e.Bounds.X + indent, e.Bounds.Y + 5),
                CRITERIA_STRING_FORMAT);

            if (!IsRowValid(e.Index))
            {
                // The underline spans the field name plus the operator's width, leaving out the
                // spaces and the value.
                float lineWidth = fieldNameWidth;
                if (node.Operator != null)
                {
                    lineWidth += operatorWidth;
                }

                Pen redLine = new Pen(Color.Red);
                redLine.DashStyle = DashStyle.Dash;

                e.Graphics.DrawLine(
                    redLine,
                    new Point(
                        e.Bounds.Left + 2 + indent,
                        e.Bounds.Bottom - 4),
                    new PointF(
                        e.Bounds.Left + 2 + indent + lineWidth,
                        e.Bounds.Bottom - 4));
                redLine.Dispose();
            }
        }
        #endregion Drawing methods

        #region Other Helper methods
        /// <summary>
        /// A row is valid when it is populated and fits its parent. A leaf under a Not must sit
        /// directly below that Not, and an And, Or or Not must be followed by a deeper row that is
        /// not the placeholder. Example: in Not(1), A(2), B(2), B is invalid because its parent Not
        /// is two rows up. The composite check reads the row below, which the trailing placeholder
        /// supplies for every row above it.
        /// </summary>
        private bool IsRowValid(int index)
        {
            Node node = (Node)Items[index];
            if (!node.IsPopulated())
                return false;

            // a not can only hold 1 sub node, which has to be the immediately next node
            if (node.IsLeaf())
            {
                CompositeCriteriaSpec parentComposite = GetParentComposite(index);
                if (parentComposite != null &&
                    parentComposite.CompositeType == CompositeCriteriaSpec.Type.Not)
                {
                    int parentIndex = GetParentIndex(index);
                    if (parentIndex != index - 1)
                        return false;
                }
            }
            else
            {
                if (!node.IsLeaf())
                {
                    // and and or criteria must have something below them
                    Node nextNode = (Node)Items[index + 1];
                    if (nextNode.Depth <= node.Depth)
                        return false;

                    if (nextNode.IsPlaceHolder())
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Selects the row with events ignored, so OnSelectedValueChanged only records the index.
        /// It then shows the field combo alone, set to the row's spec. CriteriaSpec does not
        /// override Equals, so IndexOf finds the spec only when it is the very object held in the
        /// combo, which holds for rows built from combo items. With no match the combo's selection
        /// is cleared to -1.
        /// </summary>
        private void ShowFieldComboBox(int index)
        {
            this._ignoreEvents = true;
            this.SelectedIndex = index;
            Node node = (Node)Items[this.SelectedIndex];
            CriteriaSpec spec = node.CriteriaSpec;

            this._fieldNameComboBox.SelectedIndex = _fieldNameComboBox.Items.IndexOf(spec);
            this._fieldNameComboBox.ResetAllItemsColor();
            this._fieldNameComboBox.Show();
            this._operatorComboBox.Hide();
            this._dateTimePicker.Hide();
            this._numericUpDown.Hide();
            this._textBox.Hide();
            this._multiSelectionListBox.Hide();
            this._valueComboBox.Hide();

            this._ignoreEvents = false;
            ResetControlLocations();
        }

        /// <summary>
        /// True when the row just above is an And or Or; row 0 has no row above it.
        /// </summary>
        private bool IsPreviousNodeAndOr(int index)
        {
            if (index <= 0)
                return false;

            Node prevNode = (Node)Items[index - 1];
            return (prevNode.FieldType.Equals(Node.Type.Or) ||
                    prevNode.FieldType.Equals(Node.Type.And));
        }

        /// <summary>
        /// Checks only whether the row two above is a Not, that is, whether the row above is that
        /// Not's single child.
        /// </summary>
        private bool IsPreviousNodeChildOfNot(int index)
        {
            if (index <= 1)
                return false;

            Node grandParentNode = (Node)Items[index - 2];
            return grandParentNode.IsNotNode();
        }

        /// <summary>
        /// Walks up to the nearest earlier row that is exactly one level shallower and holds a
        /// composite spec, returning null when there is none, as for a depth 0 row. Example: for B
        /// in Or(0), A(1), B(1) it finds the Or.
        /// </summary>
        private CompositeCriteriaSpec GetParentComposite(int index)
        {
            Node node = (Node)Items[index];
            for (int i = index - 1; i >= 0; i--)
            {
                Node curNode = (Node)Items[i];
                if (curNode.Depth == node.Depth - 1 &&
                    curNode.CriteriaSpec is CompositeCriteriaSpec)
                    return (CompositeCriteriaSpec)curNode.CriteriaSpec;
            }
            return null;
        }

        /// <summary>
        /// Same search as GetParentComposite, but it returns the row index, or 0 when nothing is
        /// found.
        /// </summary>
        private int GetParentIndex(int index)
        {
            Node node = (Node)Items[index];
            for (int i = index - 1; i >= 0; i--)
            {
                Node curNode = (Node)Items[i];
                if (curNode.Depth == node.Depth - 1 &&
                    curNode.CriteriaSpec is CompositeCriteriaSpec)
                    return i;
            }
            return 0;  // shouldn't happen
        }

        /// <summary>
        /// Refills the operator combo for the selected field and shows the operator and value
        /// editors. For And, Or, Not, Trace and Boolean fields, which take no operator or value, it
        /// hides them all instead.
        /// </summary>
        private void ShowHideOperatorComboBox()
        {
            CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.SelectedItem;
            _operatorComboBox.Items.Clear();
            _operatorComboBox.Text = "";
            if (spec is CompositeCriteriaSpec ||
                spec is TraceCriteriaSpec ||
                spec is BooleanCriteriaSpec)
            {
                _operatorComboBox.Hide();
                _valueComboBox.Hide();
                _dateTimePicker.Hide();
                _numericUpDown.Hide();
                _textBox.Hide();
                _multiSelectionListBox.Hide();
                Invalidate();
                return;
            }

            // Every other spec type derives from LeafCriteriaSpec and has an operator list.
            LeafCriteriaSpec leafSpec = (LeafCriteriaSpec)spec;
            Node node = (Node)Items[this.SelectedIndex];
            int indent = node.Depth * DEFAULT_INDENT;

            // Operators are listed in the order of the spec's enum, so entry 0 is Equals for every
            // leaf type.
            _operatorComboBox.Items.AddRange(leafSpec.GetOperatorStrings().ToArray());
            if (node.Operator != null)
            {
                // Selecting the row's saved operator raises the operator handler, which marks the
                // query changed. Restoring the flag afterwards stops merely opening a row from
                // doing that.
                bool isDirty = _queryBuilder.Dirty;
                _operatorComboBox.SelectedIndex = _operatorComboBox.Items.IndexOf(node.Operator);
                _queryBuilder.Dirty = isDirty;
            }
            else
            {
                // A new row gets the first operator; the handler then writes it into the node and
                // marks the query changed.
                _operatorComboBox.SelectedIndex = 0;
            }
            _operatorComboBox.Show();
            ResetControlLocations();
            ShowHideValueEditor();
            Invalidate();
        }

        //Hide all the possible tells us which we want to show
        private void ShowHideValueEditor()
        {
            // Hides all the value editors, then shows the one for the field's spec type, loaded
            // from the row's value. StringListCriteriaSpec derives from StringCriteriaSpec, so its
            // branch must come before the plain string branch, or list fields would get the text
            // box.
            CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.SelectedItem;
            _valueComboBox.Hide();
            _textBox.Hide();
            _dateTimePicker.Hide();
            _numericUpDown.Hide();
            _multiSelectionListBox.Hide();

            if (spec is CompositeCriteriaSpec)
                return;

            LeafCriteriaSpec leafSpec = (LeafCriteriaSpec)spec;
            Node node = (Node)Items[this.SelectedIndex];

            // Cleared before the choice is made, so a spec type without a branch leaves no stale
            // editor recorded.
            valueControl = null;

            if (leafSpec is NumericCriteriaSpec)
            {
                valueControl = _numericUpDown;
                _ignoreEvents = true;
                NumericCriteriaSpec numSpec = (NumericCriteriaSpec)leafSpec;
                _numericUpDown.DecimalPlaces = numSpec.DecimalPlaces;
                _numericUpDown.Minimum = numSpec.Minimum;
                _numericUpDown.Maximum = numSpec.Maximum;

                if (node.Value == null)
                {
                    // With no value yet, the editor starts at 0, or at the minimum when that is
                    // above 0: a minimum of 3 gives 3, and a minimum of -5 gives 0. The text is
                    // then blanked, and since events are ignored, the row's value stays null.
                    _numericUpDown.Value = Math.Max(numSpec.Minimum, 0);
                    _numericUpDown.Text = ""; // fix for the case where the combo box showed the control when being visible
                }
                else
                {
                    // Unboxing needs a boxed decimal, which both the numeric editor and the COM
                    // AddIntegerRow store.
                    _numericUpDown.Value = (decimal)node.Value;
                }
                _numericUpDown.Show();
                _ignoreEvents = false;
            }
            else if (leafSpec is StringListCriteriaSpec)
            {
                valueControl = _valueComboBox;
                StringListCriteriaSpec stringSpec = (StringListCriteriaSpec)leafSpec;

                _valueComboBox.Items.Clear();
                _valueComboBox.Icon = stringSpec.Icon;
                _valueComboBox.DropDownStyle = ComboBoxStyle.DropDown;
                _valueComboBox.Sorted = stringSpec.Sort;
                _valueComboBox.Items.AddRange(stringSpec.PossibleValues.ToArray());
                Graphics g = _valueComboBox.CreateGraphics();
                Font font = _valueComboBox.Font;
                // The combo widens to fit its longest choice plus 40 pixels for the icon and
                // margins, and never goes below 150. For example, a longest text of 180 pixels
                // gives a width of 220.
                int maxWidth = DEFAULT_VALUE_CONTROL_WIDTH;
                foreach (object ob in stringSpec.PossibleValues)
                {
                    SizeF size = g.MeasureString(ob.ToString(), font);
                    int width = (int)size.Width;
                    width += 40; // To cope with icon and margins
                    maxWidth = Math.Max(width, maxWidth);
                }
                _valueComboBox.Width = maxWidth;
                g.Dispose();

                _ignoreEvents = true;
                // A list field's value is the text typed or picked, stored as a string.
                _valueComboBox.Text = (node.Value == null) ? "" : (String)node.Value;
                _ignoreEvents = false;
                _valueComboBox.Show();
            }

            else if (leafSpec is MSListCriteriaSpec)
            {
                valueControl = _multiSelectionListBox;
                MSListCriteriaSpec msListSpec = (MSListCriteriaSpec)leafSpec;

                _multiSelectionListBox.Items.Clear();
                _multiSelectionListBox.Icon = msListSpec.Icon;
                _multiSelectionListBox.ValueMember = "Text";
                _multiSelectionListBox.DisplayMember = "Text";
                _multiSelectionListBox.Items.AddRange(msListSpec.ListItems.ToArray());
                Graphics g = _multiSelectionListBox.CreateGraphics();
                Font font = _multiSelectionListBox.Font;
                int maxWidth = DEFAULT_VALUE_CONTROL_WIDTH;
                foreach (MSListItem item in msListSpec.ListItems)
                {
                    int width = (int)g.MeasureString(item.Text, font).Width;
                    width += 40; // To cope with icon and margins
                    maxWidth = Math.Max(width, maxWidth);
                }
                _multiSelectionListBox.Width = maxWidth;
                g.Dispose();

                if (node.Value != null)
                {
                    _ignoreEvents = true; // fix for the case where the combo box showed the control when being visible
                    List<MSListItem> selected = (List<MSListItem>)node.Value;
                    for (int i = 0; i < selected.Count; i++)
                    {
                        // ListIndex matches the entry's position in this checkbox list, because
                        // the items were just added in ListItems order.
                        _multiSelectionListBox.SetItemChecked(selected[i].ListIndex, true);
                    }
                    _ignoreEvents = false;
                }
                _multiSelectionListBox.Show();
            }
            else if (leafSpec is StringCriteriaSpec)
            {
                _ignoreEvents = true; // fix for the case where the combo box showed the control when being visible
                valueControl = _textBox;
                if (node.Value == null)
                    _textBox.Text = "";
                else
                    _textBox.Text = (string)node.Value;
                _textBox.Show();
                _ignoreEvents = false;
            }
            else if (leafSpec is DateCriteriaSpec)
            {
                valueControl = _dateTimePicker;
                if (node.Value == null)
                {
                    // With no saved date, the picker's current date at midnight becomes the row's
                    // value straight away, without marking the query changed, so the row counts as
                    // populated.
                    DateTime date = _dateTimePicker.Value;
                    DateTime newDate = new DateTime(date.Year, date.Month, date.Day);
                    node.Value = newDate;
                }
                else
                {
                    // The saved value is cut to midnight before it is shown, and events are
                    // ignored so this does not count as an edit.
                    DateTime previousSavedDate = (DateTime)(node.Value);
                    DateTime newDate = new DateTime(
                        previousSavedDate.Year, previousSavedDate.Month, previousSavedDate.Day);
                    _ignoreEvents = true;
                    _dateTimePicker.Value = newDate;
                    _ignoreEvents = false;
                }

                _dateTimePicker.Show();
            }
            ResetControlLocations();
        }

        /// <summary>
        /// Lays the editors out along the selected row, all one pixel below its top. The field
        /// combo sits at the row's indent, the operator combo 155 pixels further right, and the
        /// value editors 310 pixels further right. Example: depth 2 in a row at x 0 puts them at
        /// 40, 195 and 350.
        /// </summary>
        private void ResetControlLocations()
        {
            if (this.SelectedIndex < 0)
                return;
            Node node = (Node)Items[this.SelectedIndex];
            int indent = node.Depth * DEFAULT_INDENT;
            Rectangle bounds = this.GetItemRectangle(this.SelectedIndex);

            _fieldNameComboBox.Location = new Point(bounds.X + indent, bounds.Y + 1);
            _operatorComboBox.Location = new Point(
                bounds.X + indent + DEFAULT_COMBOBOX_WIDTH + 5, bounds.Y + 1);

            Point valueBox = new Point(
                bounds.X + indent + DEFAULT_COMBOBOX_WIDTH + 5 + DEFAULT_COMBOBOX_WIDTH + 5,
                bounds.Y + 1);
            _valueComboBox.Location = valueBox;
            _textBox.Location = valueBox;
            _dateTimePicker.Location = valueBox;
            _numericUpDown.Location = valueBox;
            _multiSelectionListBox.Location = valueBox;

            // The horizontal scroll range reaches the right edge of the value combo, whose width
            // grows for list fields with long choices.
            HorizontalExtent = valueBox.X + _valueComboBox.Width;
            Invalidate();
        }

        /// <summary>
        /// Commits the previously selected row. A populated row is assigned back to its own slot,
        /// which makes the ListBox refresh that entry; an incomplete row is only repainted, so its
        /// red underline shows. An index that a deletion left past the end is skipped.
        /// </summary>
        private void RecordCriteriaSelection()
        {
            if (_previousSelectedIndex >= Items.Count)
                return;

            Node node = (Node)Items[_previousSelectedIndex];
            if (node == null)
                return;

            //If all valid set the items at the _previousSelectedIndex
            if (node.IsPopulated())
            {
                this._ignoreEvents = true;
                Items[_previousSelectedIndex] = node;
                this._ignoreEvents = false;
            }
            else
            {
                // if the row hasn't been altered, there's no need to ask the user to validate it...
                // the code calls OnSelectedValueChanged from a lot of places to check if the row is valid
                if (_previousSelectedIndex > 0)
                {
                    this.Invalidate();
                }
            }
        }
        #endregion

        #region Overriden Event Methods
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Repaints so the selected row switches between the full highlight and the unfocused
            // one.
            this.Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            this.Invalidate();
        }

        // Keystrokes only modify the list while it has the focus
        // Alt with the arrow keys moves and indents rows, Alt+Insert inserts a row
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!this.Focused)
                return;
            // Delete carries on to the base handler after deleting; the other shortcuts stop here.
            if (e.KeyCode == Keys.Delete)
                DeleteCurrentRow();
            else if (e.KeyCode == Keys.Down && e.Alt)
            {
                MoveRowDown();
                return;
            }
            else if (e.KeyCode == Keys.Left && e.Alt)
            {
                DecreaseIndent();
                return;
            }
            else if (e.KeyCode == Keys.Right && e.Alt)
            {
                IncreaseIndent();
                return;
            }
            else if (e.KeyCode == Keys.Up && e.Alt)
            {
                MoveRowUp();
                return;
            }
            else if (e.KeyCode == Keys.Insert && e.Alt)
            {
                InsertRowBelow();
                return;
            }
            else if (e.KeyCode == Keys.S && e.Control)
            {
                // Going through the button handler means Ctrl+S does nothing while Save is
                // disabled or hidden.
                _queryBuilder._saveButton_Click(null, null);
                return;
            }

            base.OnKeyDown(e);
        }

        // Mono hands arrow keys to the container, which moves the focus whatever the modifier,
        // unless the control takes them as input keys.
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Alt | Keys.Up:
                case Keys.Alt | Keys.Down:
                case Keys.Alt | Keys.Left:
                case Keys.Alt | Keys.Right:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// The editors follow their row when the list resizes, and a debounced refresh repaints the
        /// owner once the resizing pauses.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.ResetControlLocations();

            this.startScreenFixer();
        }

        /// <summary>
        /// Keeps a single composite at the root. When the first row is a leaf and a second row
        /// exists, or is a Not with two rows after it, an And is inserted at depth 0 above them.
        /// The first two old rows are then set to depth 1, or to 1 and 2 under a Not. Example:
        /// A(0), B(0), placeholder becomes And(0), A(1), B(1), placeholder, and any rows past the
        /// second keep their depth. With fewer than two real rows nothing happens.
        /// </summary>
        private void EnsureRootComposite()
        {
            if (Items.Count < 3)
                return;

            // if the first criteria is a not or the first criteria is a leaf
            // and we already have 1 criteria, add an and node
            Node firstNode = (Node)Items[0];
            Node secondNode = (Node)Items[1];
            if (firstNode.IsNotNode() && Items.Count > 3 ||
                firstNode.IsLeaf() && Items.Count > 1)
            {
                CompositeCriteriaSpec spec =
                    (CompositeCriteriaSpec)_fieldNameComboBox.Items[0]; // and
                int selectedIndex = SelectedIndex;
                Items.Insert(0, Node.CreateAndNode(spec, 0));
                // Mono's list keeps the selected index rather than the selected row on an insert,
                // so the row is selected again where it moved to.
                if (selectedIndex > -1 && SelectedIndex == selectedIndex)
                {
                    bool ignoreEvents = _ignoreEvents;
                    _ignoreEvents = true;
                    SelectedIndex = selectedIndex + 1;
                    _ignoreEvents = ignoreEvents;
                }

                firstNode.Depth = 1;
                if (firstNode.IsNotNode())
                {
                    secondNode.Depth = 2;
                }
                else
                {
                    secondNode.Depth = 1;
                }
            }
            this.Invalidate();
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            base.OnSelectedIndexChanged(e);
            // Every selection change, including those made by code, checks the root.
            EnsureRootComposite();
        }
        #endregion Overriden Event Methods

        #region Programmatic Add Methods
        // Used in genius navigation
        public void AddLeafRow(string fieldName, string oprator, Object value, int depth)
        {
            // FindStringExact matches the first item whose whole text is fieldName, ignoring case.
            // With no match it returns -1, and the index lookup throws.
            int fieldIndex = _fieldNameComboBox.FindStringExact(fieldName);
            CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.Items[fieldIndex];
            // The Node takes its type from the spec. value must already be in the form the editors
            // use, such as a decimal for numeric fields.
            Node node = new Node(spec, depth);
            node.Operator = oprator;
            node.Value = value;

            // Inserting at the placeholder's index pushes the placeholder down, so rows keep the
            // order in which they were added.
            Items.Insert(GetPlaceholderIndex(), node);
        }

        /// <summary>
        /// Adds a multi-select row with no checked entries and returns its index for SetCheckedID.
        /// </summary>
        internal int AddMSListRow(string fieldName, string oprator, int depth)
        {

            int fieldIndex = _fieldNameComboBox.FindStringExact(fieldName);
            CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.Items[fieldIndex];
            Node node = new Node(spec, depth);
            node.Operator = oprator;
            int indexToInsert = GetPlaceholderIndex();
            Items.Insert(indexToInsert, node);
            return indexToInsert;
        }

        /// <summary>
        /// Appends each entry of the row's list field whose ID equals id. The value list is created
        /// on the first match, and an ID with no match changes nothing.
        /// </summary>
        internal void SetCheckedID(int index, int id)
        {
            Node node = (Node)Items[index];
            MSListCriteriaSpec spec = (MSListCriteriaSpec)node.CriteriaSpec;
            foreach (MSListItem item in spec.ListItems)
            {
                if (item.ID == id)
                {
                    if (node.Value == null)
                        node.Value = new List<MSListItem>();
                    List<MSListItem> v = (List<MSListItem>)node.Value;
                    v.Add(item);
                }
            }
        }
        // Used in genius navigation
        public void AddDateRow(string fieldName, string oprator, int value, int depth)
        {
            int fieldIndex = _fieldNameComboBox.FindStringExact(fieldName);
            CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.Items[fieldIndex];
            // value counts seconds from 1970-01-01 00:00. That instant plus the local UTC offset
            // at it gives the local date and time. With +2 hours, 79200 becomes 1970-01-01 22:00
            // and then 1970-01-02 00:00, the inverse of GetDateValue.
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            TimeSpan ts = new TimeSpan(0, 0, value);
            dt = dt.Add(ts);
            TimeZone zone = TimeZone.CurrentTimeZone;
            TimeSpan z = zone.GetUtcOffset(dt);
            dt = dt.Add(z);

            Node node = new Node(spec, depth);
            node.Operator = oprator;
            node.Value = dt;

            Items.Insert(GetPlaceholderIndex(), node);
        }

        public void AddTraceRow(string fieldName, int depth)
        {
            int fieldIndex = _fieldNameComboBox.FindStringExact(fieldName);
            CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.Items[fieldIndex];
            Node node = new Node(spec, depth);
            Items.Insert(GetPlaceholderIndex(), node);
        }

        /// <summary>
        /// The And, Or and Not rows share the spec objects at field combo indexes 0, 1 and 2, so
        /// ShowFieldComboBox can find them by reference.
        /// </summary>
        public void AddAndRow(int depth)
        {
            CompositeCriteriaSpec spec =
                (CompositeCriteriaSpec)_fieldNameComboBox.Items[0]; // and
            Items.Insert(GetPlaceholderIndex(), Node.CreateAndNode(spec, depth));
        }

        public void AddOrRow(int depth)
        {
            CompositeCriteriaSpec spec =
                (CompositeCriteriaSpec)_fieldNameComboBox.Items[1]; // or
            Items.Insert(GetPlaceholderIndex(), Node.CreateOrNode(spec, depth));
        }

        public void AddNotRow(int depth)
        {
            CompositeCriteriaSpec spec =
                (CompositeCriteriaSpec)_fieldNameComboBox.Items[2]; // not
            Items.Insert(GetPlaceholderIndex(), Node.CreateNotNode(spec, depth));
        }


        /// <summary>
        /// Leaves a single new placeholder row; the field definitions in the field combo stay.
        /// </summary>
        public void Clear()
        {
            Items.Clear();
            Items.Add(Node.CreatePlaceholderNode());
        }

        //The placeholer controll is the one the user sees when creating a new query.
        private int GetPlaceholderIndex()
        {
            // Assumes the placeholder is the last row, which every insert in this section
            // preserves.
            return Items.Count - 1;
        }
        #endregion Programatic Add Methods

        #region Move and Indent methods
        /// <summary>
        /// This method synchronizes the state of the row buttons with the current selection
        /// </summary>
        private void ResetButtonStates()
        {
            // Insert Row Below needs only some selection; the other buttons follow the Can...
            // checks for the selected row.
            _queryBuilder.InsertRowBelowButton.Enabled = SelectedItem != null && SelectedIndex > -1;
            _queryBuilder.DeleteButton.Enabled = CanDeleteSelectedRow();
            _queryBuilder.MoveRowUpButton.Enabled = CanMoveSelectedRowUp();
            _queryBuilder.MoveRowDownButton.Enabled = CanMoveSelectedRowDown();
            _queryBuilder.IncreaseIndentButton.Enabled = CanIncreaseSelectedRowIndent();
            _queryBuilder.DecreaseIndentButton.Enabled = CanDecreaseSelectedRowIndent();
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// The main selection handler. Under _ignoreEvents it only tracks the index, repaints and
        /// updates the buttons. Otherwise it commits the previous row and then acts on the new one.
        /// A selected placeholder becomes a new row with open editors. Any other row gets its
        /// editors opened only while the list itself has the focus.
        /// </summary>
        protected override void OnSelectedValueChanged(EventArgs e)
        {
            if (this._ignoreEvents)
            {
                if (this.SelectedIndex > -1)
                    this._previousSelectedIndex = this.SelectedIndex;
                this.Invalidate();
                ResetButtonStates();
                return;
            }

            if (this.SelectedIndex < 0)
            {
                this.Invalidate();
                ResetButtonStates();
                return;
            }

            base.OnSelectedValueChanged(e);
            RecordCriteriaSelection();

            Node node = (Node)Items[this.SelectedIndex];

            if (node.IsPlaceHolder())
            {
                int depth = getLastNodeDepth();
                CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.Items[4];
                // Inserting at the placeholder's index pushes the placeholder down by one, and the
                // new row takes the placeholder's old index, kept before the insert since Mono's
                // list keeps the selected index rather than the selected row. The new row starts
                // with the field combo's item 4, the first entry after the And, Or, Not and
                // separator entries.
                int placeholderIndex = this.SelectedIndex;
                Items.Insert(placeholderIndex, new Node(spec, depth));
                ShowFieldComboBox(placeholderIndex);
                ShowHideOperatorComboBox();
                _fieldNameComboBox.Focus();
                _queryBuilder.Dirty = true;
            }
            else if (this.Focused)
            {
                ShowFieldComboBox(SelectedIndex);
                if (node.IsLeaf())
                {
                    //Showing field combo box is hiding operator and we need to re-display it
                    //It is not displayed on load
                    ShowHideOperatorComboBox();
                }
            }
            if (this.SelectedIndex > -1)
                _previousSelectedIndex = this.SelectedIndex;
            ResetButtonStates();
            Invalidate();
        }
        /// <summary>
        /// Works out the depth for a row that replaces the placeholder. It is 0 at the top, and the
        /// Not's depth, at least 1, when the row two above is a Not. Otherwise it equals the depth
        /// of a leaf above, or is one deeper than a composite above. Example: And(0), A(1) gives 1,
        /// Or(0) alone gives 1, and Not(1), X(2) gives 1.
        /// </summary>
        private int getLastNodeDepth()
        {
            if (this.SelectedIndex <= 0)
            {
                return 0;
            }
            if (this.SelectedIndex >= 2)
            {
                Node grandParentNode = (Node)Items[this.SelectedIndex - 2];
                if (grandParentNode.IsNotNode())
                {
                    if (grandParentNode.Depth != 0)
                        return grandParentNode.Depth;
                    else return 1;
                }
            }
            Node prevNode = (Node)Items[this.SelectedIndex - 1];
            if (prevNode.IsLeaf())
            {
                return prevNode.Depth;
            }
            return prevNode.Depth + 1;
        }

        /// <summary>
        /// Stores the operator as the localised text shown in the combo.
        /// </summary>
        private void operatorComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            if (_ignoreEvents)
                return;

            Node node = (Node)Items[this.SelectedIndex];
            node.Operator = _operatorComboBox.Text;
            _queryBuilder.Dirty = true;
        }

        /// <summary>
        /// Stores the combo's text, typed or picked, as the row's value, so each keystroke updates
        /// it.
        /// </summary>
        private void valueComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            if (_ignoreEvents)
                return;

            Node node = (Node)Items[this.SelectedIndex];
            node.Value = _valueComboBox.Text;
            _queryBuilder.Dirty = true;
        }

        private void valueComboBox_TextChanged(object sender, EventArgs e)
        {
            valueComboBox_SelectedValueChanged(sender, e);
        }

        /// <summary>
        /// Escape returns the focus to the list but keeps the editors on screen.
        /// </summary>
        private void allCriteriaFieldKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                bool comboVisible = valueControl != null && valueControl.Visible;
                bool opVisible = _operatorComboBox.Visible;
                // Taking the focus runs the lost-focus handler, which hides every editor; the
                // visibility read just before is put back after it.
                this.Focus();
                _fieldNameComboBox.Visible = true;
                _operatorComboBox.Visible = opVisible;
                if (valueControl != null)
                    valueControl.Visible = comboVisible;
            }
            else
                this.OnKeyDown(e);
        }

        /// <summary>
        /// Each keystroke updates the row's value.
        /// </summary>
        private void textBox_TextChanged(object sender, EventArgs e)
        {
            if (_ignoreEvents)
                return;

            Node node = (Node)Items[this.SelectedIndex];
            node.Value = _textBox.Text;
            _queryBuilder.Dirty = true;
        }

        private void dateTimePicker_ValueChanged(object sender, EventArgs e)
        {
            if (_ignoreEvents)
                return;

            Node node = (Node)Items[this.SelectedIndex];
            node.Value = _dateTimePicker.Value;
            _queryBuilder.Dirty = true;
            Invalidate();
            // Runs the selection logic again, so the row is committed and redrawn with its new
            // date.
            OnSelectedValueChanged(null);
        }

        /// <summary>
        /// ItemCheck is raised before the box's state changes, so GetItemChecked still reports the
        /// old state, and the clicked index is toggled within that set to get the new one. Example:
        /// with entries 0 and 2 checked, clicking 2 leaves [0], while clicking 1 gives [0, 2, 1],
        /// the old positions followed by the clicked one.
        /// </summary>
        private void _multiSelectionListBox_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            if (_ignoreEvents)
                return;
            Node node = (Node)Items[this.SelectedIndex];

            List<int> checkedIndexes = new List<int>();
            int i;
            for (i = 0; i < _multiSelectionListBox.Items.Count; i++)
            {
                if (_multiSelectionListBox.GetItemChecked(i))
                {
                    checkedIndexes.Add(i);
                }
            }

            if (checkedIndexes.Contains(e.Index))
            {
                checkedIndexes.Remove(e.Index);
            }
            else
            {
                checkedIndexes.Add(e.Index);
            }

            List<MSListItem> selected = new List<MSListItem>();
            foreach (int index in checkedIndexes)
            {
                selected.Add((MSListItem)_multiSelectionListBox.Items[index]);
            }
            // A new list replaces the row's value each time.
            node.Value = selected;
            _queryBuilder.Dirty = true;
        }

        private void numericUpDown_ValueChanged(object sender, EventArgs e)
        {
            if (_ignoreEvents)
                return;

            Node node = (Node)Items[this.SelectedIndex];
            this._queryBuilder.Dirty = true;
            node.Value = _numericUpDown.Value;
        }

        #endregion


        #region Delete Event Methods
        /// <summary>
        /// The menu's Delete is enabled under the same rule as the Delete key and button.
        /// </summary>
        private void contextMenu_Popup(object sender, EventArgs e)
        {
            _deleteMenuItem.Enabled = CanDeleteSelectedRow();
        }

        /// <summary>
        /// A real row must be selected. Row 0 is locked once there are three or more real rows:
        /// with And, A, B and the placeholder it cannot be deleted, but with And, A and the
        /// placeholder it can.
        /// </summary>
        private bool CanDeleteSelectedRow()
        {
            if (Items.Count < 2)
                return false;
            if (SelectedIndex < 0)
                return false;
            if (SelectedIndex == 0 && Items.Count > 3)
                return false;
            return true;
        }

        /// <summary>
        /// Checks each row except the last one, the placeholder, and reports failures with numbers
        /// starting at 1. Example: invalid rows 0, 2 and 4 give the multiple-line text followed by
        /// 1, 3 and 5, with the localised word for and.
        /// </summary>
        internal bool ValidateQuery(string name)
        {
            List<int> invalidLines = new List<int>();
            for (int i = 0; i < Items.Count - 1; i++)
            {
                if (!IsRowValid(i))
                    invalidLines.Add(i);
            }
            if (invalidLines.Count > 0)
            {
                String message;
                if (invalidLines.Count == 1)
                    message = String.Format(Resources.ValidationErrorSingleLine, name, invalidLines[0] + 1);
                else
                {
                    message = String.Format(
                        Resources.ValidationErrorMultipleLine, name);
                    for (int i = 0; i < invalidLines.Count; i++)
                    {
                        message += invalidLines[i] + 1;
                        // A comma follows every number except the last two, the localised and goes
                        // before the last, and a full stop ends the list.
                        if (i < invalidLines.Count - 2)
                            message += ", ";
                        else if (i < invalidLines.Count - 1)
                            message += " " + Resources.LowercaseAnd + " ";
                        else
                            message += ".";
                    }
                }
                MessageBox.Show(
                    message, Resources.FilterValidationError,
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }
        #endregion

        #region Move and Indent event handlers
        /// <summary>
        /// Row 0 never moves up, and row 1 stays put once there are three or more real rows, since
        /// moving it would pass the first row.
        /// </summary>
        private bool CanMoveSelectedRowUp()
        {
            if (Items.Count < 2)
                return false;
            if (SelectedIndex < 0)
                return false;
            if (SelectedIndex == 1 && Items.Count > 3)
                return false;
            if (this.SelectedIndex == 0)
                return false;
            return true;
        }
        /// <summary>
        /// The last real row cannot pass the placeholder, and row 0 stays put once there are three
        /// or more real rows.
        /// </summary>
        private bool CanMoveSelectedRowDown()
        {
            if (Items.Count < 2)
                return false;
            if (SelectedIndex == Items.Count - 2)
                return false;
            if (SelectedIndex == 0 && Items.Count > 3)
                return false;
            if (SelectedIndex == -1)
                return false;
            return true;
        }

        /// <summary>
        /// A row may go one level deeper only under something: the row above must be deeper, or be
        /// an And, Or or Not at the same depth. Example: in Or(1), A(1), A may go to 2.
        /// </summary>
        private bool CanIncreaseSelectedRowIndent()
        {
            if (SelectedIndex == 0)
                return false;
            Node currentNode = GetSelectedNode();
            if (currentNode == null)
                return false;
            Node prevNode = (Node)Items[SelectedIndex - 1];
            return (prevNode.Depth > currentNode.Depth ||
                    !prevNode.IsLeaf() && prevNode.Depth == currentNode.Depth);
        }

        /// <summary>
        /// This never takes a row shallower than depth 1, the level right under a root row at 0.
        /// </summary>
        private bool CanDecreaseSelectedRowIndent()
        {
            Node currentNode = GetSelectedNode();
            if (currentNode == null)
                return false;
            return (currentNode.Depth > 1);
        }

        private void deleteMenuItem_Click(object sender, EventArgs e)
        {
            DeleteCurrentRow();
        }

        /// <summary>
        /// Replaces the row with a fresh Node for the chosen field, which drops its operator and
        /// value, then refreshes the operator and value editors for the new field.
        /// </summary>
        private void fieldNameComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            if (_ignoreEvents)
                return;

            _queryBuilder.Invalidate();

            CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.SelectedItem;
            Node node = (Node)Items[this.SelectedIndex];

            this._ignoreEvents = true;

            // Depth follows the row above. It is one deeper after an And, Or or Not, and one
            // shallower when the row two above is a Not, whose only child is the row above.
            // Otherwise it is the same. Example: Not(1), A(2) gives the new row 1.
            int depth = 0;
            if (this.SelectedIndex > 0)
            {
                Node prevNode = (Node)Items[this.SelectedIndex - 1];
                if (IsPreviousNodeAndOr(this.SelectedIndex) || prevNode.IsNotNode())
                {
                    // If the previous criteria is an and/or/not, this should have greater indent
                    depth = prevNode.Depth + 1;
                }
                else if (IsPreviousNodeChildOfNot(this.SelectedIndex))
                {
                    // If the "grandparent" criteria is a not, this should have less indent
                    depth = prevNode.Depth - 1;
                }
                else
                {
                    depth = prevNode.Depth;
                }
            }
            // Events are ignored during the swap, so the list's selection handler neither commits
            // nor reopens the row.
            Items[this.SelectedIndex] = new Node(spec, depth);
            this._ignoreEvents = false;

            ShowHideOperatorComboBox();
            _queryBuilder.Dirty = true;
        }


        private List<Node> GetChildrenOfSelectedNode()
        {
            return GetChildrenOfNode(this.SelectedIndex);
        }

        /// <summary>
        /// A row's children are the run of rows right after it that are deeper than it, and the
        /// placeholder at depth 0 ends that run. Example: in And(0), A(1), B(2), C(0) the And's
        /// children are A and B. An index of -1, meaning no selection, gives an empty list.
        /// </summary>
        private List<Node> GetChildrenOfNode(int index)
        {
            if (index == -1)
                return new List<Node>();
            Node node = (Node)Items[index];
            List<Node> children = new List<Node>();
            for (int i = index + 1; i < Items.Count; i++)
            {
                Node child = (Node)Items[i];
                if (child.Depth <= node.Depth)
                    break;
                children.Add(child);
            }
            return children;
        }

        private Node GetSelectedNode()
        {
            return this.SelectedIndex >= 0 ?
                (Node)this.Items[this.SelectedIndex] : null;
        }

        private void DecreaseIndentButton_Click(object sender, EventArgs e)
        {
            DecreaseIndent();
        }

        /// <summary>
        /// Only the selected row moves; the rows below it keep their depth.
        /// </summary>
        private void DecreaseIndent()
        {
            if (!CanDecreaseSelectedRowIndent())
                return;
            GetSelectedNode().Depth--;
            ResetControlLocations();
            _queryBuilder.Dirty = true;
            ResetButtonStates();
        }

        private void DeleteButton_Click(object sender, EventArgs e)
        {
            DeleteCurrentRow();
            ResetButtonStates();
        }

        private void IncreaseIndentButton_Click(object sender, EventArgs e)
        {
            IncreaseIndent();
        }

        /// <summary>
        /// As with DecreaseIndent, only the selected row's depth changes.
        /// </summary>
        private void IncreaseIndent()
        {
            if (!CanIncreaseSelectedRowIndent())
                return;
            Node node = (Node)Items[this.SelectedIndex];
            node.Depth++;
            ResetControlLocations();
            _queryBuilder.Dirty = true;
            ResetButtonStates();
        }

        private void InsertRowBelowButton_Click(object sender, EventArgs e)
        {
            InsertRowBelow();
        }

        /// <summary>
        /// Inserts an empty row under the selected one, one level deeper under an And or Or and at
        /// the same depth otherwise. When the last real row is selected, the placeholder is
        /// selected instead, and its selection handler adds the row. With nothing selected, the
        /// last real row is selected first.
        /// </summary>
        private void InsertRowBelow()
        {
            if (this.SelectedIndex == -1)
                this.SelectedIndex = Math.Max(Items.Count - 2, 0);
            if (this.SelectedIndex == Items.Count - 2)
            {
                this.SelectedIndex = Items.Count - 1;
                // we're already at the 2nd or 3rd row from the end
                // so there isn't anything to insert, so set selection
                // to placeholder (because we know the placeholder is
                // there because this button is only enabled when there
                // is a selection).
            }
            else
            {
                Node currentNode = GetSelectedNode();
                int depth = currentNode.Depth;

                if (currentNode.IsAndOrNode())
                    depth++;

                // Index 4 is the first field after And, Or, Not and the separator.
                CriteriaSpec spec = (CriteriaSpec)_fieldNameComboBox.Items[4];
                Items.Insert(this.SelectedIndex + 1, new Node(spec, depth));
                this.SelectedIndex = this.SelectedIndex + 1;
                EnsureRootComposite();
            }

            ResetButtonStates();
            _queryBuilder.Dirty = true;
        }


        private void MoveRowUpButton_Click(object sender, EventArgs e)
        {
            MoveRowUp();
        }

        /// <summary>
        /// Moves the selected row up one place. It takes the depth of the row it passes, unless the
        /// row two above is a leaf, in which case it takes that row's depth. Example: moving B up
        /// in Or(0), A(1), B(1) gives Or(0), B(1), A(1).
        /// </summary>
        private void MoveRowUp()
        {
            if (!CanMoveSelectedRowUp())
                return;

            this.Focus();

            // relative index positions, in case there's an invisible root and:
            // 0. or --- UNDO
            // 1.    and --- if you do the up arrow on this one, there will be doubleclicking issues, the next three rows will not show the controls until you click it
            // 2.       subCategory
            // 3.       subCategory <--- moved back down on move up arrow
            // 4.    and
            // 5.       subcategory
            // 6.    and <--- selected and moved up
            // 7.       subCategory

            int currentSelectedIndex = this.SelectedIndex;

            // 1 
            Node prevNode = (Node)Items[this.SelectedIndex - 1];

            // 6
            Node currentNode = GetSelectedNode();

            if (this.SelectedIndex - 2 >= 0)
            {
                // figure out depth of node below parent and set it to that
                Node parentNode = (Node)Items[this.SelectedIndex - 2];
                if (parentNode.IsNotNode())
                {
                    currentNode.Depth = prevNode.Depth;
                }
                else if (parentNode.IsAndOrNode())
                {
                    currentNode.Depth = prevNode.Depth;
                }
                else
                {
                    currentNode.Depth = parentNode.Depth;
                }
            }
            else
            {
                currentNode.Depth = prevNode.Depth;
            }

            Items.RemoveAt(this.SelectedIndex);
            // The index was saved before the removal, so the row goes back in one place higher.
            Items.Insert(currentSelectedIndex - 1, currentNode);
            this.SelectedIndex = currentSelectedIndex - 1;

            ResetButtonStates();
            this.Invalidate();
            _queryBuilder.Dirty = true;
        }

        private void MoveRowDownButton_Click(object sender, EventArgs e)
        {
            MoveRowDown();
        }

        /// <summary>
        /// Moves the selected row down one place by taking the next row out and putting it back
        /// above. The row takes the next row's depth, or, when the next row is an And, Or or Not,
        /// the depth of the row after that, so it lands among that composite's children. Example:
        /// moving A down in A(1), And(1), B(2) gives And(1), A(2), B(2).
        /// </summary>
        private void MoveRowDown()
        {
            if (!CanMoveSelectedRowDown())
                return;

            this.Focus();

            int currentSelectedIndex = this.SelectedIndex;
            Node currentNode = GetSelectedNode();
            Node nextNode = (Node)Items[this.SelectedIndex + 1];
            if (nextNode.IsAndOrNode() || nextNode.IsNotNode())
            {
                //figure out the depth of a node below the next node and set it to that
                Node twoNodesDown = (Node)Items[this.SelectedIndex + 2];
                currentNode.Depth = twoNodesDown.Depth;
            }
            else
            {
                currentNode.Depth = nextNode.Depth;
            }
            Items.RemoveAt(this.SelectedIndex + 1);
            Items.Insert(this.SelectedIndex, nextNode);
            this.SelectedIndex = currentSelectedIndex;
            this.SelectedIndex = currentSelectedIndex + 1;

            ResetButtonStates();
            this.Invalidate();
            _queryBuilder.Dirty = true;
        }
        #endregion

        /// <summary>
        /// Called once the host has added its rows. It selects row 0, which opens no editors unless
        /// the list has the focus, or selects nothing when only the placeholder exists, since
        /// selecting it would add a row.
        /// </summary>
        internal void OnInitFinished()
        {
            if (Items.Count > 1)
                this.SelectedIndex = 0;
            else this.SelectedIndex = -1;
            ResetButtonStates();
        }

        #region Nested type: CompositeCriteriaSpec

        /// <summary>
        /// Spec for the And, Or and Not rows. Its field name is the localised word for its type,
        /// and rows made from it carry the matching Node.Type.
        /// </summary>
        public class CompositeCriteriaSpec : CriteriaSpec
        {
            private readonly Type _type;

            public CompositeCriteriaSpec(Type type)
                : base("")
            {
                _type = type;
                switch (type)
                {
                    case Type.Or:
                        _fieldName = Resources.Or;
                        break;
                    case Type.And:
                        _fieldName = Resources.And;
                        break;
                    case Type.Not:
                        _fieldName = Resources.Not;
                        break;
                }
            }

            public enum Type
            {
                Or,
                And,
                Not
            }

            public Type CompositeType
            {
                get { return _type; }
            }
        }

        #endregion

        #region Nested type: CriteriaSpec

        /// <summary>
        /// Base of all field descriptions. FieldName is the text the field combo shows, as its
        /// DisplayMember, and the text FindStringExact matches against.
        /// </summary>
        public abstract class CriteriaSpec
        {
            protected string _fieldName;

            protected CriteriaSpec(string fieldName)
            {
                _fieldName = fieldName;
            }

            public String FieldName
            {
                get { return _fieldName; }
            }
        }

        #endregion

        #region Nested type: NumericCriteriaSpec

        /// <summary>
        /// Holds the numeric editor's decimal places and range; its operator list follows the order
        /// of the Operators enum.
        /// </summary>
        private class NumericCriteriaSpec : LeafCriteriaSpec
        {
            public enum Operators
            {
                Equals,
                GreaterThan,
                GreaterThanEqualTo,
                LessThan,
                LessThanEqualTo
            }

            private readonly int _decimalPlaces;
            private readonly int _maximum;
            private readonly int _minimum;

            public NumericCriteriaSpec(string fieldName, int decimalPlaces, int minimum, int maximum)
                : base(fieldName)
            {
                _decimalPlaces = decimalPlaces;
                _maximum = maximum;
                _minimum = minimum;
            }

            protected override Type GetOperatorEnumType()
            {
                return typeof(Operators);
            }

            public int DecimalPlaces
            {
                get { return _decimalPlaces; }
            }

            public int Maximum
            {
                get { return _maximum; }
            }

            public int Minimum
            {
                get { return _minimum; }
            }

            /// <summary>
            /// Maps an Operators position to its localised text; any other number throws
            /// ArgumentException.
            /// </summary>
            public override String GetOperatorString(int op)
            {
                switch (op)
                {
                    case (int)Operators.Equals:
                        return Resources.EqualsOperator;
                    case (int)Operators.GreaterThan:
                        return Resources.NumericOperatorGreaterThan;
                    case (int)Operators.GreaterThanEqualTo:
                        return Resources.NumericOperatorGreaterThanEqualTo;
                    case (int)Operators.LessThan:
                        return Resources.NumericOperatorLessThan;
                    case (int)Operators.LessThanEqualTo:
                        return Resources.NumericOperatorLessThanEqualTo;
                    default:
                        throw new ArgumentException();
                }
            }
        }
        #endregion

        #region Nested type: StringCriteriaSpec

        /// <summary>
        /// A plain text field edited in a text box. String-list fields derive from it and share its
        /// four operators.
        /// </summary>
        private class StringCriteriaSpec : LeafCriteriaSpec
        {
            public enum Operators
            {
                Equals,
                Contains,
                BeginsWith,
                EndsWith
            }

            public StringCriteriaSpec(string fieldName)
                : base(fieldName)
            {
            }

            protected override Type GetOperatorEnumType()
            {
                return typeof(Operators);
            }

            public override String GetOperatorString(int op)
            {
                switch (op)
                {
                    case (int)Operators.BeginsWith:
                        return Resources.StringOperatorStartsWith;
                    case (int)Operators.Contains:
                        return Resources.StringOperatorContains;
                    case (int)Operators.EndsWith:
                        return Resources.StringOperatorEndsWith;
                    case (int)Operators.Equals:
                        return Resources.EqualsOperator;
                    default:
                        throw new ArgumentException();
                }
            }
        }
        #endregion

        #region Nested type: BooleanCriteriaSpec

        /// <summary>
        /// Boolean and Trace fields have no operators, and a row of either is complete with the
        /// field alone.
        /// </summary>
        private class BooleanCriteriaSpec : CriteriaSpec
        {
            public BooleanCriteriaSpec(string fieldName)
                : base(fieldName)
            {
            }
        }

        #endregion

        #region Nested type: TraceCriteriaSpec

        private class TraceCriteriaSpec : CriteriaSpec
        {
            public TraceCriteriaSpec(string fieldName)
                : base(fieldName)
            {
            }
        }
        #endregion

        #region Nested type: MSListItem

        /// <summary>
        /// One entry of a multi-select field: the text shown, the ID reported to the host, and its
        /// position in the field's entry list.
        /// </summary>
        public class MSListItem
        {
            private string text;
            private int id;
            private int listIndex;

            public MSListItem(string text, int id, int listIndex)
            {
                this.text = text;
                this.id = id;
                this.listIndex = listIndex;
            }

            public int ListIndex
            {
                get { return this.listIndex; }
            }

            public String Text
            {
                get { return text; }
                set { this.text = value; }
            }

            public int ID
            {
                get { return id; }
                set { this.id = value; }
            }
        }
        #endregion

        #region Nested type: StringListCriteriaSpec

        /// <summary>
        /// A text field with a fixed set of choices offered in an editable combo, so values outside
        /// the list can still be typed.
        /// </summary>
        private class StringListCriteriaSpec : StringCriteriaSpec
        {
            private System.Drawing.Icon _icon;
            private bool _sort;
            private ArrayList _possibleValues = new ArrayList();

            public StringListCriteriaSpec(string fieldName, int iconHandle, bool sort)
                : base(fieldName)
            {
                // A handle that the Icon class rejects with ArgumentException leaves the field
                // without an icon.
                try
                {
                    _icon = new System.Drawing.Icon(System.Drawing.Icon.FromHandle(new System.IntPtr(iconHandle)),
                        new System.Drawing.Size(16, 16));
                }
                catch (ArgumentException)
                {
                    _icon = null;
                }
                _sort = sort;
            }

            public StringListCriteriaSpec(string fieldName)
                : base(fieldName)
            {
                _icon = null;
            }

            public bool Sort
            {
                get { return _sort; }
                set { _sort = value; }
            }

            public ArrayList PossibleValues
            {
                get { return _possibleValues; }
            }

            public System.Drawing.Icon Icon
            {
                get { return _icon; }
            }
        }
        #endregion

        #region Nested type: MSListCriteriaSpec

        /// <summary>
        /// A field whose value is a set of checked entries from ListItems, filled by
        /// AddValueToMSListCriteriaSpec. The icon is null when no handle was given.
        /// </summary>
        private class MSListCriteriaSpec : LeafCriteriaSpec
        {
            public enum Operators
            {
                Equals,
                Contains
            }

            System.Drawing.Icon _icon;
            private List<MSListItem> _listItems = new List<MSListItem>();

            public MSListCriteriaSpec(string fieldName, int iconHandle)
                : base(fieldName)
            {
                _icon = new System.Drawing.Icon(System.Drawing.Icon.FromHandle(new System.IntPtr(iconHandle)),
                    new System.Drawing.Size(16, 16));
            }

            public MSListCriteriaSpec(string fieldName)
                : base(fieldName)
            {
            }

            protected override Type GetOperatorEnumType()
            {
                return typeof(Operators);
            }

            public override String GetOperatorString(int op)
            {
                switch (op)
                {
                    case (int)Operators.Equals:
                        return Resources.EqualsOperator;
                    case (int)Operators.Contains:
                        return Resources.StringOperatorContains;
                    default:
                        throw new ArgumentException();
                }
            }

            public List<MSListItem> ListItems
            {
                get { return _listItems; }
            }

            public System.Drawing.Icon Icon
            {
                get { return _icon; }
            }
        }
        #endregion

        #region Nested type: DateCriteriaSpec

        /// <summary>
        /// A date field edited with the date picker; its rows hold DateTime values.
        /// </summary>
        private class DateCriteriaSpec : LeafCriteriaSpec
        {
            public enum Operators
            {
                Equals,
                After,
                OnOrAfter,
                Before,
                OnOrBefore
            }

            public DateCriteriaSpec(string fieldName)
                : base(fieldName)
            {
            }

            public override String GetOperatorString(int op)
            {

                switch (op)
                {
                    case (int)Operators.After:
                        return Resources.DateOperatorAfter;
                    case (int)Operators.Before:
                        return Resources.DateOperatorBefore;
                    case (int)Operators.OnOrAfter:
                        return Resources.DateOperatorOnOrAfter;
                    case (int)Operators.OnOrBefore:
                        return Resources.DateOperatorOnOrBefore;
                    case (int)Operators.Equals:
                        return Resources.EqualsOperator;
                    default:
                        throw new ArgumentException();
                }
            }

            protected override Type GetOperatorEnumType()
            {
                return typeof(Operators);
            }
        }
        #endregion

        #region Nested type: Node

        /// <summary>
        /// One row of the query. Rows made from a spec get their Type from it, while the
        /// placeholder and the composites built by the Create methods are given theirs directly.
        /// The placeholder has no spec, so FieldName must not be read from it.
        /// </summary>
        public class Node
        {
            private CriteriaSpec _criteriaSpec;
            private int _depth;
            private string _operator;
            private Type _type;
            private object _value;

            public enum Type
            {
                Or,
                And,
                Not,
                String,
                Date,
                Numeric,
                Boolean,
                Trace,
                MSList,
                Placeholder,
                Float
            }

            public Node(CriteriaSpec criteriaSpec, int depth)
            {
                _criteriaSpec = criteriaSpec;
                // Numeric fields with decimal places give Float rows; all others give Numeric
                // rows.
                if (criteriaSpec is NumericCriteriaSpec)
                {
                    NumericCriteriaSpec spec = (NumericCriteriaSpec)criteriaSpec;
                    _type = (spec.DecimalPlaces > 0) ? Type.Float : Type.Numeric;
                }
                else if (criteriaSpec is StringCriteriaSpec)
                {
                    _type = Type.String;
                }
                else if (criteriaSpec is DateCriteriaSpec)
                {
                    _type = Type.Date;
                }
                else if (criteriaSpec is BooleanCriteriaSpec)
                {
                    _type = Type.Boolean;
                }
                else if (criteriaSpec is StringListCriteriaSpec)
                {
                    _type = Type.String;
                }
                else if (criteriaSpec is TraceCriteriaSpec)
                {
                    _type = Type.Trace;
                }
                else if (criteriaSpec is MSListCriteriaSpec)
                {
                    _type = Type.MSList;
                }
                else if (criteriaSpec is CompositeCriteriaSpec)
                {
                    CompositeCriteriaSpec spec = (CompositeCriteriaSpec)criteriaSpec;
                    switch (spec.CompositeType)
                    {
                        case CompositeCriteriaSpec.Type.Or:
                            _type = Type.Or;
                            break;
                        case CompositeCriteriaSpec.Type.And:
                            _type = Type.And;
                            break;
                        case CompositeCriteriaSpec.Type.Not:
                            _type = Type.Not;
                            break;
                    }
                }
                else
                {
                    // A spec of any other type is rejected.
                    throw new ArgumentException();
                }
                _depth = depth;
            }

            protected Node(Type type, int depth)
                : this(type, depth, null)
            {
            }

            protected Node(Type type, int depth, CriteriaSpec criteriaSpec)
            {
                _type = type;
                _depth = depth;
                _criteriaSpec = criteriaSpec;
            }


            /// <summary>
            /// The placeholder has depth 0, no spec, and no operator or value.
            /// </summary>
            public static Node CreatePlaceholderNode()
            {
                return new Node(Type.Placeholder, 0);
            }

            public static Node CreateOrNode(CriteriaSpec criteriaSpec, int depth)
            {
                return new Node(Type.Or, depth, criteriaSpec);
            }

            public static Node CreateAndNode(CriteriaSpec criteriaSpec, int depth)
            {
                return new Node(Type.And, depth, criteriaSpec);
            }

            public static Node CreateNotNode(CriteriaSpec criteriaSpec, int depth)
            {
                return new Node(Type.Not, depth, criteriaSpec);
            }

            /// <summary>
            /// Trace, Boolean and every valued field count as leaves; composites and the
            /// placeholder do not.
            /// </summary>
            public bool IsLeaf()
            {
                switch (_type)
                {
                    case Type.Or:
                    case Type.And:
                    case Type.Not:
                    case Type.Placeholder:
                        return false;
                    default:
                        return true;
                }
            }

            public bool IsNotNode()
            {
                return _type.Equals(Type.Not);
            }

            public bool IsAndOrNode()
            {
                return _type.Equals(Type.And) || _type.Equals(Type.Or);
            }

            public bool IsPlaceHolder()
            {
                return _type.Equals(Type.Placeholder);
            }

            /// <summary>
            /// Leaves other than Trace and Boolean need an operator and a value whose text is not
            /// empty, so 0 counts but an empty string does not. Every other row counts as
            /// populated.
            /// </summary>
            public bool IsPopulated()
            {
                if (IsLeaf() && !FieldType.Equals(Type.Trace) && !FieldType.Equals(Type.Boolean))
                    return (Value != null &&
                        Operator != null && Value.ToString().Length > 0);
                return true;
            }

            public String Operator
            {
                get { return _operator; }
                set { _operator = value; }
            }

            public Object Value
            {
                get { return _value; }
                set { _value = value; }
            }

            public String FieldName
            {
                get { return _criteriaSpec.FieldName; }
            }

            public Type FieldType
            {
                get { return _type; }
                set { _type = value; }
            }

            public int Depth
            {
                get { return _depth; }
                set { _depth = value; }
            }

            public CriteriaSpec CriteriaSpec
            {
                get { return _criteriaSpec; }
                set { _criteriaSpec = value; }
            }

        }

        #endregion

        #region Nested type: LeafCriteriaSpec

        /// <summary>
        /// Base for fields with operators. The operator list is built from the enum each subclass
        /// names, so the enum's order is the order shown, and its position 0 is the default for new
        /// rows.
        /// </summary>
        private abstract class LeafCriteriaSpec : CriteriaSpec
        {
            public LeafCriteriaSpec(string fieldName)
                : base(fieldName)
            {
            }

            public abstract String GetOperatorString(int op);

            protected abstract Type GetOperatorEnumType();

            /// <summary>
            /// Assumes the enum values run 0, 1, 2 and so on, as every Operators enum here does,
            /// because positions are passed to GetOperatorString.
            /// </summary>
            public ArrayList GetOperatorStrings()
            {
                Type enumType = GetOperatorEnumType();
                int len = Enum.GetValues(enumType).Length;
                ArrayList returnValue = new ArrayList(len);
                for (int i = 0; i < len; ++i)
                {
                    returnValue.Add(GetOperatorString(i));
                }
                return returnValue;
            }
        }
        #endregion
    }
}
