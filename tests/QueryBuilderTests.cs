/*
 * Drives the QueryBuilder control through its public API and its child controls to check how rows
 * of a filter tree are added, read back, edited, moved, indented, deleted, validated and saved.
 * Each test first declares the criteria specs (the fields) and then adds rows at given depths that
 * name those fields. Tests that need focus, visibility or keys call Show, which hosts the control
 * in a form and pumps a message loop. The helpers find child controls by type, turn a compact row
 * string into Add calls and render the rows back as depth:field pairs, so most assertions compare
 * two short strings. Real key presses go through xdotool to the X server, and native output is
 * captured by redirecting file descriptor 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using RowType = QueryBuilder.QueryBuilderList.Node.Type;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QueryBuilder.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with a fresh QueryBuilder,
    /// and Dispose tears down the form and the control afterwards.
    /// </summary>
    public class QueryBuilderTests : IDisposable
    {
        /// <summary>
        /// Replaced in the culture test so that the control is built under that culture; Dispose
        /// disposes whichever instance is current at the end.
        /// </summary>
        private QueryBuilder _queryBuilder = new QueryBuilder();
        /// <summary>
        /// Set only by Show, so it stays null in tests that never show the control, hence the null
        /// check in Dispose.
        /// </summary>
        private Form _form;

        public void Dispose()
        {
            if (_form != null)
                _form.Dispose();
            _queryBuilder.Dispose();
        }

        #region Helpers

        private QueryBuilderList List
        {
            // Single throws unless exactly one QueryBuilderList is present, so a change in the
            // control's layout fails here rather than in a later assertion.
            get { return _queryBuilder.Controls.OfType<QueryBuilderList>().Single(); }
        }

        private ImageComboBox FieldComboBox
        {
            // The field picker is told apart from the ImageComboBox used as a list-value editor by
            // its DisplayMember.
            get { return List.Controls.OfType<ImageComboBox>().Single(c => c.DisplayMember == "FieldName"); }
        }

        private T Editor<T>() where T : Control
        {
            // Returns the one value editor of type T and leaves out the field picker; Single fails
            // if no editor or more than one editor of that type is present.
            return List.Controls.OfType<T>().Single(c => c != FieldComboBox);
        }

        private ComboBox OperatorComboBox
        {
            get { return List.Controls.OfType<ComboBox>().Single(c => !(c is ImageComboBox)); }
        }

        /// <summary>
        /// Shows the control in a form as a host does, and gives the list the focus.
        /// </summary>
        private void Show()
        {
            _form = new Form();
            // Fill makes the control follow the form's size, which the resize check in
            // LoadedRowsReadBackByKind relies on.
            _queryBuilder.Dock = DockStyle.Fill;
            _form.Controls.Add(_queryBuilder);
            _form.Show();
            // Called after the form is shown, as a host does once loading ends; only Show calls it
            // in these tests.
            _queryBuilder.OnInitFinished();
            List.Focus();
            // The pump runs after Focus so that the queued focus and layout messages are handled
            // before the test goes on.
            Pump();
        }

        /// <summary>
        /// Runs a message loop for a moment. Unlike DoEvents, Mono's loop lets the controls
        /// preprocess keys, as they do in a host.
        /// </summary>
        private static void Pump()
        {
            // Application.Run blocks until the timer's first tick, about 100 ms later, ends the
            // context, so pending messages, including the control's own timer work, are handled on
            // this thread in between.
            ApplicationContext context = new ApplicationContext();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // The timer disposes itself on its first tick, so it fires only once and cannot
                // end a later Pump.
                timer.Dispose();
                context.ExitThread();
            };
            timer.Start();
            Application.Run(context);
        }

        /// <summary>
        /// Presses keys on the shown form through the X server, as a user does.
        /// </summary>
        private void Press(string keys)
        {
            // The key goes to this form's window; WaitForExit makes sure xdotool has sent it
            // before Pump lets the form handle it. keys uses xdotool's key names, for example
            // alt+Up or Escape.
            Process.Start("xdotool", "key --window " + _form.Handle + " " + keys).WaitForExit();
            Pump();
        }

        private void Select(int index)
        {
            // Setting SelectedIndex runs the list's selection handlers, and the pump lets
            // follow-up work such as showing the editors finish.
            List.SelectedIndex = index;
            Pump();
        }

        /// <summary>
        /// Loads a filter of Title rows, written as "And:0 a:1 Not:1 b:2": the name of a
        /// composite row or the value of a text row, and its depth.
        /// </summary>
        private void Load(string rows)
        {
            // Each space-separated token is name:depth. For "Not:1", AddNotRow(1) is called; for
            // "b:2", a Title row with operator = and value b is added at depth 2.
            foreach (string row in rows.Split(' '))
            {
                string name = row.Split(':')[0];
                int depth = int.Parse(row.Split(':')[1]);
                // Only the exact names And, Or and Not make composite rows, so any other text
                // becomes a Title row. Callers must add the Title spec before calling Load.
                if (name == "And")
                    _queryBuilder.AddAndRow(depth);
                else if (name == "Or")
                    _queryBuilder.AddOrRow(depth);
                else if (name == "Not")
                    _queryBuilder.AddNotRow(depth);
                else
                    _queryBuilder.AddTextRow("Title", "=", name, depth);
            }
        }

        private string Rows()
        {
            // Renders each row as depth:field, so a Title row at depth 1 reads 1:Title; composite
            // rows report their kind as the field name, as in 0:And.
            return string.Join(" ", Enumerable.Range(0, _queryBuilder.GetRowCount()).Select(row =>
                _queryBuilder.GetRowDepth(row) + ":" + _queryBuilder.GetFieldName(row)));
        }

        /// <summary>
        /// dup and dup2 are loaded from the C library at call time.
        /// </summary>
        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        /// <summary>
        /// Mono's stand-in for user32's SendMessage prints to the process's standard error, not
        /// through Console, so the file descriptor itself is redirected.
        /// </summary>
        private static string CaptureStandardError(Action action)
        {
            string path = Path.GetTempFileName();
            using (FileStream file = File.OpenWrite(path))
            {
                // Keeps a copy of descriptor 2 so the real standard error can be put back after
                // the action.
                int standardError = dup(2);
                // Points descriptor 2 at the temp file, so anything native code writes to standard
                // error during the action lands there.
                dup2(file.SafeFileHandle.DangerousGetHandle().ToInt32(), 2);
                action();
                // Descriptor 2 is restored before the using block closes the file, so it never
                // refers to a closed handle.
                dup2(standardError, 2);
            }
            // The file is read only after the using block has closed the stream.
            string output = File.ReadAllText(path);
            File.Delete(path);
            return output;
        }

        #endregion

        [Fact]
        public void TextRowReadsBack()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            _queryBuilder.AddTextRow("Title", "contains", "login", 0);

            // The lone row sits at index 0, and each getter reads back exactly what AddTextRow
            // stored.
            Assert.Equal(1, _queryBuilder.GetRowCount());
            Assert.Equal("Title", _queryBuilder.GetFieldName(0));
            Assert.Equal("contains", _queryBuilder.GetOperator(0));
            Assert.Equal("login", _queryBuilder.GetStringValue(0));
        }

        [Fact]
        public void FieldsComeInNameOrderWithinEachSection()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            _queryBuilder.AddNumericCriteriaSpec("Priority", 0, 1, 5);
            _queryBuilder.AddBooleanCriteriaSpec("Blocked");
            // The separator splits the specs into two sections. The assertion below shows that
            // each section is sorted by name, whatever order or field kind the specs were added
            // in.
            _queryBuilder.AddSeperator();
            _queryBuilder.AddTraceCriteriaSpec("Traced");
            _queryBuilder.AddListCriteriaSpec("Status", 0, true);
            _queryBuilder.AddDateCriteriaSpec("Due");
            _queryBuilder.AddMSListCriteriaSpec("Tags");
            _queryBuilder.AddMSListCriteriaSpec("Platforms");
            _queryBuilder.AddListCriteriaSpec("Stage", 0, true);

            // Separator items are written as "-", so the whole picker compares as one array: And,
            // Or and Not, a separator, then the two sorted sections.
            string[] fields = FieldComboBox.Items.Cast<object>()
                .Select(item => item is ImageComboBox.Separator ? "-" : FieldComboBox.GetItemText(item)).ToArray();
            Assert.Equal(new[] { "And", "Or", "Not", "-", "Blocked", "Priority", "Title", "-",
                "Due", "Platforms", "Stage", "Status", "Tags", "Traced" }, fields);

            // Only Status gets list values. Stage, a list spec without values, shows an empty
            // editor below.
            _queryBuilder.AddValueToListCriteriaSpec("Status", "Open");
            _queryBuilder.AddValueToListCriteriaSpec("Status", "Closed");
            _queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Linux", 10);
            _queryBuilder.AddAndRow(0);
            // Rows 1 to 4 (Stage, Status, Tags and Platforms) are children of the And at row 0 and
            // match the Select calls below.
            _queryBuilder.AddTextRow("Stage", "=", "x", 1);
            _queryBuilder.AddTextRow("Status", "=", "Open", 1);
            _queryBuilder.AddMSListRow("Tags", "=", 1);
            _queryBuilder.AddMSListRow("Platforms", "=", 1);
            Show();

            Select(1);
            Assert.Empty(Editor<ImageComboBox>().Items);
            Select(2);
            // Status lists its values sorted, Closed before Open, even though Open was added
            // first.
            Assert.Equal(new object[] { "Closed", "Open" }, Editor<ImageComboBox>().Items.Cast<object>());
            Select(3);
            // Tags has no values while Platforms shows Linux, so each multi-select editor is
            // filled from its own field.
            Assert.Empty(Editor<MutliSelectionListBox>().Items);
            Select(4);
            Assert.Equal("Linux", Editor<MutliSelectionListBox>().GetItemText(Editor<MutliSelectionListBox>().Items[0]));
        }

        [Fact]
        public void LoadedRowsReadBackByKind()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            _queryBuilder.AddNumericCriteriaSpec("Priority", 0, 1, 5);
            _queryBuilder.AddNumericCriteriaSpec("Estimate", 1, 0, 100);
            _queryBuilder.AddDateCriteriaSpec("Due");
            _queryBuilder.AddTraceCriteriaSpec("Traced");
            _queryBuilder.AddMSListCriteriaSpec("Platforms");
            _queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Linux", 10);
            _queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Mac", 20);
            _queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Windows", 30);
            // Date values travel as whole Unix seconds in an int.
            int due = (int)new DateTimeOffset(new DateTime(2027, 1, 1)).ToUnixTimeSeconds();

            _queryBuilder.AddAndRow(0);
            _queryBuilder.AddOrRow(1);
            _queryBuilder.AddTextRow("Title", "starts with", "log", 2);
            _queryBuilder.AddIntegerRow("Priority", ">=", 2, 2);
            _queryBuilder.AddNotRow(1);
            _queryBuilder.AddFloatRow("Estimate", "<", 8.5f, 2);
            _queryBuilder.AddDateRow("Due", "before", due, 1);
            _queryBuilder.AddTraceRow("Traced", 1);
            // AddMSListRow returns the new row's index, which SetCheckedID then uses.
            int platforms = _queryBuilder.AddMSListRow("Platforms", "contains", 1);
            // IDs are kept in the order they are checked, so GetCheckedID below returns 30 and
            // then 10.
            _queryBuilder.SetCheckedID(platforms, 30);
            _queryBuilder.SetCheckedID(platforms, 10);

            Assert.Equal(9, _queryBuilder.GetRowCount());
            // GetRowType is cast to Node.Type. The AddFloatRow row reports Float, while the
            // AddIntegerRow row reports Numeric.
            Assert.Equal(new[] { RowType.And, RowType.Or, RowType.String, RowType.Numeric, RowType.Not,
                RowType.Float, RowType.Date, RowType.Trace, RowType.MSList },
                Enumerable.Range(0, 9).Select(row => (RowType)_queryBuilder.GetRowType(row)).ToArray());
            // Depths come back as loaded: Title and Priority under the Or, and Estimate under the
            // Not.
            Assert.Equal("0:And 1:Or 2:Title 2:Priority 1:Not 2:Estimate 1:Due 1:Traced 1:Platforms", Rows());
            Assert.Equal("starts with", _queryBuilder.GetOperator(2));
            Assert.Equal("log", _queryBuilder.GetStringValue(2));
            Assert.Equal(2, _queryBuilder.GetIntValue(3));
            Assert.Equal(8.5f, _queryBuilder.GetFloatValue(5));
            Assert.Equal("before", _queryBuilder.GetOperator(6));
            Assert.Equal(due, _queryBuilder.GetDateValue(6));
            Assert.Equal(2, _queryBuilder.GetCheckedIDCount(8));
            Assert.Equal(30, _queryBuilder.GetCheckedID(8, 0));
            Assert.Equal(10, _queryBuilder.GetCheckedID(8, 1));

            // A resize refreshes the control after a pause, on the thread that shows it.
            Show();
            int refreshThread = 0;
            // Records the thread of the last Invalidated event; if the event never fires, the
            // value stays 0 and the assertion fails.
            _queryBuilder.Invalidated += delegate { refreshThread = Thread.CurrentThread.ManagedThreadId; };
            _form.Width += 50;
            // Three pumps of about 100 ms each give the delayed refresh time to run.
            Pump();
            Pump();
            Pump();
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, refreshThread);

            // Clear removes every row. The specs stay, as
            // ClickingThePlaceholderAddsARowWithItsEditors relies on after its own Clear.
            _queryBuilder.Clear();
            Assert.Equal(0, _queryBuilder.GetRowCount());
        }

        [Fact]
        public void ValidationNamesTheInvalidLines()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            Load("And:0 a:1 Not:1 b:2");
            // An And holding a text row and a Not with one child passes.
            Assert.True(_queryBuilder.ValidateQuery("Mine"));

            _queryBuilder.Clear();
            // Counting rows from 1, the expected message names the And, the ":0" row and b, the
            // Not's second child.
            Load("And:0 :0 Not:0 a:1 b:1");
            string message = null;
            // ValidateQuery does not return until its message box closes, so this timer runs
            // inside the box's loop, finds the box by its title, reads the text and closes it.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                Form box = Application.OpenForms.Cast<Form>()
                    .FirstOrDefault(form => form.Text == Properties.Resources.FilterValidationError);
                // Ticks before the box appears do nothing, so the timer keeps polling every 100
                // ms.
                if (box == null)
                    return;
                timer.Stop();
                // Reads the box text by reflection from the box's non-public msgbox_text field.
                message = (string)box.GetType()
                    .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
            };
            timer.Start();

            Assert.False(_queryBuilder.ValidateQuery("Mine"));
            timer.Dispose();
            // The name passed to ValidateQuery appears in the message.
            Assert.Contains("Mine", message);
            Assert.EndsWith("1, 2 and 5.", message);
        }

        [Fact]
        public void ClickingThePlaceholderAddsARowWithItsEditors()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            _queryBuilder.AddDateCriteriaSpec("Due");
            Show();

            // With no rows, index 0 is the placeholder. Selecting it adds a row that gets Due, not
            // Title, as its field, and shows all three editors.
            Select(0);

            Assert.Equal("0:Due", Rows());
            Assert.Equal(0, List.SelectedIndex);
            Assert.True(FieldComboBox.Visible);
            Assert.True(OperatorComboBox.Visible);
            Assert.True(Editor<DateTimePicker>().Visible);

            // A field picked for a new row under a Not keeps the row as the Not's child.
            _queryBuilder.Clear();
            _queryBuilder.AddNotRow(0);
            // Row 1 is the placeholder below the Not, so the new row becomes its child at depth 1.
            Select(1);
            Assert.Equal("0:Not 1:Due", Rows());
            // Changing the field keeps the row's place and depth.
            FieldComboBox.SelectedIndex = FieldComboBox.FindStringExact("Title");
            Pump();
            Assert.Equal("0:Not 1:Title", Rows());
        }

        [Fact]
        public void ASecondTopLevelRowIsWrappedInAnAnd()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            Show();

            // Each of the three selects adds a Title row. The result is one And at depth 0 holding
            // all three rows, with the newest row at index 3 selected.
            Select(0);
            Select(1);
            Select(2);

            Assert.Equal("0:And 1:Title 1:Title 1:Title", Rows());
            Assert.Equal(3, List.SelectedIndex);
        }

        [Fact]
        public void EditorsFollowTheFieldKind()
        {
            _queryBuilder.AddNumericCriteriaSpec("Estimate", 2, 1, 40);
            _queryBuilder.AddStringCriteriaSpec("Title");
            _queryBuilder.AddDateCriteriaSpec("Due");
            _queryBuilder.AddMSListCriteriaSpec("Platforms");
            _queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Linux", 10);
            _queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Mac", 20);
            _queryBuilder.AddAndRow(0);
            _queryBuilder.AddFloatRow("Estimate", ">", 2.5f, 1);
            _queryBuilder.AddDateRow("Due", "after", (int)new DateTimeOffset(new DateTime(2027, 3, 4)).ToUnixTimeSeconds(), 1);
            _queryBuilder.SetCheckedID(_queryBuilder.AddMSListRow("Platforms", "=", 1), 20);
            Show();

            Select(1);
            NumericUpDown numeric = Editor<NumericUpDown>();
            Assert.True(numeric.Visible);
            // AddNumericCriteriaSpec's last three arguments map to DecimalPlaces, Minimum and
            // Maximum: 2, 1 and 40 here.
            Assert.Equal(new decimal[] { 1, 40, 2, 2.5m },
                new[] { numeric.Minimum, numeric.Maximum, numeric.DecimalPlaces, numeric.Value });
            Assert.Equal(">", OperatorComboBox.Text);

            Select(2);
            Assert.True(Editor<DateTimePicker>().Visible);
            Assert.Equal(new DateTime(2027, 3, 4), Editor<DateTimePicker>().Value);

            Select(3);
            MutliSelectionListBox checkList = Editor<MutliSelectionListBox>();
            Assert.True(checkList.Visible);
            // Checked ID 20 shows as index 1, the second value added, so IDs map to positions in
            // the order the values were added.
            Assert.Equal(new[] { 1 }, checkList.CheckedIndices.Cast<int>());
            bool selectionChanged = false;
            checkList.SelectedIndexChanged += delegate { selectionChanged = true; };
            // Setting SelectedIndex from code must still raise the event.
            checkList.SelectedIndex = 0;
            Assert.True(selectionChanged);

            // Switching the row to a string field resets it: the operator becomes =, the value
            // becomes null, and a TextBox replaces the checklist.
            FieldComboBox.SelectedIndex = FieldComboBox.FindStringExact("Title");
            Pump();
            QueryBuilderList.Node node = (QueryBuilderList.Node)List.Items[3];
            Assert.Equal("Title", node.FieldName);
            Assert.Equal("=", node.Operator);
            Assert.Null(node.Value);
            Assert.True(Editor<TextBox>().Visible);

            Editor<TextBox>().Focus();
            Pump();
            // Escape in the text box returns focus to the list but leaves the editor shown.
            Press("Escape");
            Assert.True(List.Focused);
            Assert.True(Editor<TextBox>().Visible);
        }

        [Fact]
        public void AltUpOnTheFocusedListMovesTheSelectedRowUp()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            Load("And:0 a:1 b:1");
            Show();
            Select(2);

            // Sent through the X server so the focused list handles it as a real key press: b
            // moves above a and stays selected.
            Press("alt+Up");

            Assert.Equal("b", _queryBuilder.GetStringValue(1));
            Assert.Equal(1, List.SelectedIndex);
        }

        [Fact]
        public void IndentAndOutdentFollowTheRowAbove()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            Load("And:0 a:1 b:1 Or:1 c:1");

            // Row 2 sits under a plain row at its own depth, so neither button is enabled. Row 4
            // sits right under the Or and can be indented into it.
            Select(2);
            Assert.False(_queryBuilder.IncreaseIndentButton.Enabled);
            Assert.False(_queryBuilder.DecreaseIndentButton.Enabled);

            Select(4);
            Assert.True(_queryBuilder.IncreaseIndentButton.Enabled);
            _queryBuilder.IncreaseIndentButton.PerformClick();
            Assert.Equal("0:And 1:Title 1:Title 1:Or 2:Title", Rows());
            Assert.False(_queryBuilder.IncreaseIndentButton.Enabled);
            Assert.True(_queryBuilder.DecreaseIndentButton.Enabled);
            // Outdenting puts c back beside the Or. As a direct child of the top And, it can go no
            // further.
            _queryBuilder.DecreaseIndentButton.PerformClick();
            Assert.Equal("0:And 1:Title 1:Title 1:Or 1:Title", Rows());
            Assert.False(_queryBuilder.DecreaseIndentButton.Enabled);
        }

        [Fact]
        public void MovesStepAcrossComposites()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            Load("And:0 a:1 Or:1 b:2");

            Select(0);
            // The top And can move in neither direction, the And's first child cannot move up, and
            // the last row cannot move down.
            Assert.False(_queryBuilder.MoveRowUpButton.Enabled);
            Assert.False(_queryBuilder.MoveRowDownButton.Enabled);
            Select(1);
            Assert.False(_queryBuilder.MoveRowUpButton.Enabled);
            Select(3);
            Assert.False(_queryBuilder.MoveRowDownButton.Enabled);

            Select(1);
            // Moving a down steps it over the Or and into it, as the Or's first child at depth 2.
            _queryBuilder.MoveRowDownButton.PerformClick();
            Assert.Equal("0:And 1:Or 2:Title 2:Title", Rows());
            Assert.Equal("a", _queryBuilder.GetStringValue(2));

            Select(3);
            // The first move swaps b above a inside the Or. The second takes b out of the Or and
            // above it, to depth 1.
            _queryBuilder.MoveRowUpButton.PerformClick();
            _queryBuilder.MoveRowUpButton.PerformClick();
            Assert.Equal("0:And 1:Title 1:Or 2:Title", Rows());
            Assert.Equal("b", _queryBuilder.GetStringValue(1));
        }

        [Fact]
        public void InsertAndDeleteKeepTheTree()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            Load("And:0 a:1 Not:1 b:2");

            Select(0);
            // The root And cannot be deleted.
            Assert.False(_queryBuilder.DeleteButton.Enabled);
            // Inserting below the And adds a new first child that has no operator yet, and selects
            // it.
            _queryBuilder.InsertRowBelowButton.PerformClick();
            Assert.Equal("0:And 1:Title 1:Title 1:Not 2:Title", Rows());
            Assert.Equal(1, List.SelectedIndex);
            Assert.Null(_queryBuilder.GetOperator(1));

            Select(3);
            Assert.True(_queryBuilder.DeleteButton.Enabled);
            // Deleting the Not keeps its child b, lifted to the Not's depth.
            _queryBuilder.DeleteButton.PerformClick();
            Assert.Equal("0:And 1:Title 1:Title 1:Title", Rows());
            Assert.Equal("b", _queryBuilder.GetStringValue(3));

            _queryBuilder.Clear();
            Load("And:0 a:1 And:1 b:2 c:2");
            Select(2);
            // Deleting the inner And lifts b and c to depth 1 in its place.
            _queryBuilder.DeleteButton.PerformClick();
            Assert.Equal("0:And 1:Title 1:Title 1:Title", Rows());

            // A Not with no child leaves the rows around it as they were.
            _queryBuilder.Clear();
            Load("And:0 a:1 Not:1");
            Select(2);
            _queryBuilder.DeleteButton.PerformClick();
            Assert.Equal("0:And 1:Title", Rows());
        }

        [Fact]
        public void SaveSendsItsMessageWhileDirty()
        {
            _queryBuilder.AddStringCriteriaSpec("Title");
            Load("And:0 a:1 b:1");
            Show();
            // Every captured SendMessage line targets the handle 1234 set here and carries 7 as
            // both of its parameters.
            _queryBuilder.SetParentHandle(1234, 7);
            // Save stays disabled until an edit marks the control Dirty.
            Assert.False(_queryBuilder.SaveButton.Enabled);

            Select(2);
            Assert.False(_queryBuilder.Dirty);
            _queryBuilder.MoveRowUpButton.PerformClick();
            Assert.True(_queryBuilder.Dirty);
            Assert.True(_queryBuilder.SaveButton.Enabled);
            // Focus returns to the list so the ctrl+s key press reaches the control.
            List.Focus();
            Pump();
            string output = CaptureStandardError(delegate
            {
                _queryBuilder.SaveButton.PerformClick();
                _queryBuilder.SaveAsButton.PerformClick();
                Press("ctrl+s");
            });
            // Save and ctrl+s send the same message code, and Save As sends a different one. Lines
            // not starting with SendMessage are filtered out.
            Assert.Equal(new[] { "SendMessage (1234, 0x401, 0x7, 0x7)", "SendMessage (1234, 0x402, 0x7, 0x7)",
                "SendMessage (1234, 0x401, 0x7, 0x7)" },
                output.Split('\n').Where(line => line.StartsWith("SendMessage")).ToArray());

            // Clearing Dirty from outside disables Save again.
            _queryBuilder.Dirty = false;
            Assert.False(_queryBuilder.SaveButton.Enabled);
            _queryBuilder.HideSaveButtons();
            ToolStrip toolStrip = _queryBuilder.Controls.OfType<ToolStrip>().Single();
            // After HideSaveButtons, the first three tool strip items are hidden and the fourth
            // stays available.
            Assert.False(toolStrip.Items[0].Available);
            Assert.False(toolStrip.Items[1].Available);
            Assert.False(toolStrip.Items[2].Available);
            Assert.True(toolStrip.Items[3].Available);
        }

        [Fact]
        public void DisablingSwitchesOffTheListNotTheToolbar()
        {
            // Disabling the control disables the list but leaves the toolbar enabled.
            _queryBuilder.Enabled = false;

            Assert.False(List.Enabled);
            Assert.True(_queryBuilder.Controls.OfType<ToolStrip>().Single().Enabled);
        }

        [Fact]
        public void RegistrationAddsAndRemovesTheControlKeyAndCodeBase()
        {
            // A new random CLSID key keeps the test apart from any existing registration, and the
            // finally block deletes it with everything under it.
            string classKey = @"CLSID\{" + Guid.NewGuid() + "}";
            Registry.ClassesRoot.CreateSubKey(classKey + @"\InprocServer32").Close();
            try
            {
                // Both methods take the full key path, including the hive name.
                QueryBuilder.RegisterClass(@"HKEY_CLASSES_ROOT\" + classKey);
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(classKey))
                {
                    Assert.NotNull(key.OpenSubKey("Control"));
                    // The CodeBase value under InprocServer32 must equal the assembly's own
                    // CodeBase.
                    Assert.Equal(typeof(QueryBuilder).Assembly.CodeBase,
                        key.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }

                // Unregistering removes the Control subkey and the CodeBase value but leaves the
                // InprocServer32 key that the test created.
                QueryBuilder.UnregisterClass(@"HKEY_CLASSES_ROOT\" + classKey);
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(classKey))
                {
                    Assert.Null(key.OpenSubKey("Control"));
                    Assert.Null(key.OpenSubKey("InprocServer32").GetValue("CodeBase"));
                }
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree(classKey);
            }
        }

        [Fact]
        public void TextsFollowTheCurrentCultureWithoutALanguageSetting()
        {
            // The culture is restored in finally so that later tests run under the original one.
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                // The control is rebuilt after the culture change so its texts load under de-DE.
                // The old instance is disposed here because Dispose handles only the current one.
                _queryBuilder.Dispose();
                _queryBuilder = new QueryBuilder();
                _queryBuilder.AddStringCriteriaSpec("Title");
                Show();
                Select(0);

                Assert.Equal("Speichern", _queryBuilder.SaveButton.Text);
                // Properties.Resources follows the current culture too.
                Assert.Equal("Hier klicken, um ein Kriterium hinzuzufügen", Properties.Resources.ClickHere);
                // Operator names are localized as well: the operator of the row added through the
                // placeholder reads in German.
                Assert.Equal("gleich", _queryBuilder.GetOperator(0));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
