/*
 * A COM-visible user control that places a toolbar above the query list and lets a host window
 * save the query. The constructor picks the resource culture before it builds the controls. The
 * list control then wires itself to the toolbar buttons through the internal getters. Save and
 * Save As do no saving themselves; they send a user message to the host window set through
 * SetParentHandle. The register and unregister hooks add and remove the registry entries that let
 * the assembly load as an embedded control.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using System.Collections.Generic;

namespace QueryBuilder
{
    [System.Runtime.InteropServices.Guid("941584DC-22E9-4de8-8660-05E00B884F79")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual),
       System.Runtime.InteropServices.ProgId("CaliberRM.QueryBuilderControl")]


    public partial class QueryBuilder : UserControl
    {
        /// <summary>
        /// The Windows WM_USER value; message numbers from here upward are free for application
        /// use. Save sends WM_USER + 1 and Save As sends WM_USER + 2.
        /// </summary>
        private const int WINDOWS_USER_MESSAGE_BASE = 1024;
        /// <summary>
        /// Host window handle and client ID, both set by SetParentHandle and used by the save
        /// messages.
        /// </summary>
        private int parentHandle;
        private uint clientID;
        private QueryBuilderList _queryBuilderList;
        private System.Windows.Forms.ToolStrip _toolStrip;
        private System.Windows.Forms.ToolStripButton _decreaseIndentButton;
        private System.Windows.Forms.ToolStripButton _increaseIndentButton;
        private System.Windows.Forms.ToolStripButton _moveRowUpButton;
        private System.Windows.Forms.ToolStripButton _moveRowDownButton;
        private System.Windows.Forms.ToolStripButton _saveButton;
        private System.Windows.Forms.ToolStripButton _saveAsButton;
        private System.Windows.Forms.ToolStripButton _insertRowBelowButton;
        private System.Windows.Forms.ToolStripSeparator _toolStripSeparator;
        private System.Windows.Forms.ToolStripSeparator _toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator _toolStripSeparator3;
        private System.Windows.Forms.ToolStripButton _deleteButton;
        /// <summary>
        /// Unsaved-changes flag behind the Dirty property; the property's setter also enables or
        /// disables the save button.
        /// </summary>
        private bool _dirty;

        [System.Runtime.InteropServices.DllImport("USER32.DLL", SetLastError = true)]
        public extern static long SendMessage(int hWnd, UInt32 msg, UInt32 wparam, UInt32 lparam);

        /// <summary>
        /// Registration passes this class's key path under HKEY_CLASSES_ROOT, with the hive name in
        /// front, so the prefix is removed before the key is opened.
        /// </summary>
        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void RegisterClass(string key)
        {
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it
            System.Text.StringBuilder sb = new System.Text.StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open the CLSID\{guid} for the component and add the control key - this
            // tells the WebBrowser control that it is an activex component
            Microsoft.Win32.RegistryKey classes = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            Microsoft.Win32.RegistryKey k = classes.CreateSubKey("Control");
            k.Close();

            Microsoft.Win32.RegistryKey inprocServer32 = classes.OpenSubKey("InprocServer32", true);
            // CodeBase records the assembly file's location, so the class can be loaded without
            // the assembly being in the global assembly cache.
            inprocServer32.SetValue("CodeBase", System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            inprocServer32.Close();
            classes.Close();
        }

        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void UnregisterClass(string key)
        {
            // Strip off HKEY_CLASSES_ROOT\ from the passed key as I don't need it
            System.Text.StringBuilder sb = new System.Text.StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // Open the CLSID\{guid} for the component and remove the control key
            Microsoft.Win32.RegistryKey classes = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);

            // The false arguments make a missing key or value no error, so unregistering twice
            // does not throw.
            classes.DeleteSubKey("Control", false);

            // CodeBase is a value of InprocServer32, so it is removed there.
            Microsoft.Win32.RegistryKey inprocServer32 = classes.OpenSubKey("InprocServer32", true);
            inprocServer32.DeleteValue("CodeBase", false);
            inprocServer32.Close();
            classes.Close();
        }

        /// <summary>
        /// The culture must be set before InitializeComponent, because that method reads the button
        /// tooltips from the resources. Any failure while reading the language setting falls back
        /// to the thread's current culture: OpenSubKey returns null for a missing key, so GetValue
        /// then throws.
        /// </summary>
        public QueryBuilder()
        {
            try
            {
				Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine;

				key = key.OpenSubKey(@"SOFTWARE\Elrevia\CaliberRM\10.0\Language");
	
				string language = (string)key.GetValue("");
				key.Close();

				// Each known two-letter code maps to one fixed region; any other value uses the
				// current culture.
				if (language == "en")
					Properties.Resources.Culture = new global::System.Globalization.CultureInfo("en-US");
				else if (language == "de")
					Properties.Resources.Culture = new global::System.Globalization.CultureInfo("de-DE");
				else if (language == "ja")
					Properties.Resources.Culture = new global::System.Globalization.CultureInfo("ja-JP");
				else if (language == "fr")
					Properties.Resources.Culture = new global::System.Globalization.CultureInfo("fr-FR");
				else
					Properties.Resources.Culture = System.Globalization.CultureInfo.CurrentCulture;
            }
            catch (Exception)
            {
				Properties.Resources.Culture = System.Globalization.CultureInfo.CurrentCulture;
            }

            InitializeComponent();
        }

        #region " Designer generated code "

        /// <summary>
        /// Builds the toolbar first and the list second. The list's constructor subscribes to the
        /// toolbar buttons through the getters, so the buttons must exist before it runs. The list
        /// is added before the toolbar, so docking gives the top edge to the toolbar and the rest
        /// to the fill-docked list. Save and Insert Row Below start disabled, and the Dirty setter
        /// and ResetButtonStates enable them later.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(QueryBuilder));
            this._toolStrip = new System.Windows.Forms.ToolStrip();
            this._decreaseIndentButton = new System.Windows.Forms.ToolStripButton();
            this._increaseIndentButton = new System.Windows.Forms.ToolStripButton();
            this._moveRowDownButton = new System.Windows.Forms.ToolStripButton();
            this._saveButton = new System.Windows.Forms.ToolStripButton();
            this._saveAsButton = new System.Windows.Forms.ToolStripButton();
            this._moveRowUpButton = new System.Windows.Forms.ToolStripButton();
            this._toolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this._toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this._toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this._insertRowBelowButton = new System.Windows.Forms.ToolStripButton();
            this._deleteButton = new System.Windows.Forms.ToolStripButton();

            this._toolStrip.SuspendLayout();
            this.SuspendLayout();

            this._toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._saveButton,
            this._saveAsButton,
            this._toolStripSeparator3,
            this._decreaseIndentButton,
            this._increaseIndentButton,
            this._moveRowUpButton,
            this._moveRowDownButton,
            this._toolStripSeparator,
            this._insertRowBelowButton,
            this._toolStripSeparator2,
            this._deleteButton});

            this._toolStrip.Location = new System.Drawing.Point(0, 0);
            this._toolStrip.TabIndex = 1;
            this._toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;

            this._decreaseIndentButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._decreaseIndentButton.Image = Properties.Resources.decreaseIndentIcon.ToBitmap();
            this._decreaseIndentButton.Size = new System.Drawing.Size(23, 22);
            this._decreaseIndentButton.Text = global::QueryBuilder.Properties.Resources.DecreaseIndent;

            this._increaseIndentButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._increaseIndentButton.Image = Properties.Resources.increaseIndentIcon.ToBitmap();
            this._increaseIndentButton.Size = new System.Drawing.Size(23, 22);
            this._increaseIndentButton.Text = global::QueryBuilder.Properties.Resources.IncreaseIndent;

            this._moveRowUpButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._moveRowUpButton.Image = Properties.Resources.moveRowUpIcon.ToBitmap();
            this._moveRowUpButton.Size = new System.Drawing.Size(23, 22);
            this._moveRowUpButton.Text = global::QueryBuilder.Properties.Resources.MoveRowUp;

            this._moveRowDownButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._moveRowDownButton.Image = Properties.Resources.moveRowDownIcon.ToBitmap();
            this._moveRowDownButton.Size = new System.Drawing.Size(23, 22);
            this._moveRowDownButton.Text = global::QueryBuilder.Properties.Resources.MoveRowDown;

            this._saveButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._saveButton.Image = Properties.Resources.saveIcon.ToBitmap();
            this._saveButton.Size = new System.Drawing.Size(23, 22);
            this._saveButton.Text = global::QueryBuilder.Properties.Resources.SaveButton;

            this._saveAsButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._saveAsButton.Image = Properties.Resources.saveAsIcon.ToBitmap();
            this._saveAsButton.Size = new System.Drawing.Size(23, 22);
            this._saveAsButton.Text = global::QueryBuilder.Properties.Resources.SaveAsButton;

            this._insertRowBelowButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._insertRowBelowButton.Size = new System.Drawing.Size(23, 22);
            this._insertRowBelowButton.Image = Properties.Resources.insertRowBelowIcon.ToBitmap();
            this._insertRowBelowButton.Text = global::QueryBuilder.Properties.Resources.InsertRowBelow;
            this._insertRowBelowButton.Enabled = false;

            this._deleteButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._deleteButton.Size = new System.Drawing.Size(23, 22);
            this._deleteButton.Image = Properties.Resources.deleteIcon.ToBitmap();
            this._deleteButton.Text = global::QueryBuilder.Properties.Resources.DeleteCurrentRow;

            this._toolStripSeparator.Size = new System.Drawing.Size(6, 25);
            this._toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            
            this._queryBuilderList = new QueryBuilderList(this);

            this._queryBuilderList.Dock = System.Windows.Forms.DockStyle.Fill;
            this._queryBuilderList.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this._queryBuilderList.FormattingEnabled = true;
            this._queryBuilderList.HorizontalScrollbar = true;
            this._queryBuilderList.ItemHeight = 23;
            this._queryBuilderList.TabIndex = 0;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6.0F, 13.0F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this._queryBuilderList.IntegralHeight = true;
            this.Controls.Add(this._queryBuilderList);
            this.Controls.Add(this._toolStrip);
            this.Name = "QueryBuilder";
            this.Size = new System.Drawing.Size(460, 183);
            this._toolStrip.ResumeLayout(false);
            this._toolStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

            this._saveAsButton.Click += new System.EventHandler(this._saveAsButton_Click);
            this._saveButton.Click += new System.EventHandler(this._saveButton_Click);

            this._saveButton.Enabled = false;
            this._insertRowBelowButton.Enabled = false;
        }
        #endregion



        /// <summary>
        /// Internal so that Ctrl+S in the list can call it with null arguments. The enabled and
        /// visible check makes the shortcut follow the button's state. The host receives the client
        /// ID as both message parameters.
        /// </summary>
        internal void _saveButton_Click(object sender, EventArgs e)
        {
            if (!_saveButton.Enabled || !this._saveButton.Visible)
                return;

            SendMessage(
                parentHandle,
                WINDOWS_USER_MESSAGE_BASE + 1,
                clientID,
                clientID);
        }

        /// <summary>
        /// Works like Save, but sends message number WM_USER + 2.
        /// </summary>
        internal void _saveAsButton_Click(object sender, EventArgs e)
        {
            if (!_saveAsButton.Enabled || !this._saveAsButton.Visible)
                return;

            SendMessage(
                parentHandle,
                WINDOWS_USER_MESSAGE_BASE + 2,
                clientID,
                clientID);
        }

        #region " Getters "

        /// <summary>
        /// These internal getters let the list control wire up and enable the toolbar buttons it
        /// acts on.
        /// </summary>
        internal ToolStripButton IncreaseIndentButton
        {
            get
            {
                return _increaseIndentButton;
            }
        }

        internal ToolStripButton DecreaseIndentButton
        {
            get
            {
                return _decreaseIndentButton;
            }
        }

        internal ToolStripButton MoveRowUpButton
        {
            get
            {
                return _moveRowUpButton;
            }
        }

        internal ToolStripButton MoveRowDownButton
        {
            get
            {
                return _moveRowDownButton;
            }
        }

        internal ToolStripButton InsertRowBelowButton
        {
            get
            {
                return _insertRowBelowButton;
            }
        }

        internal ToolStripButton DeleteButton
        {
            get
            {
                return _deleteButton;
            }
        }

        internal ToolStripButton SaveButton
        {
            get
            {
                return _saveButton;
            }
        }

        internal ToolStripButton SaveAsButton
        {
            get
            {
                return _saveAsButton;
            }
        }

        #endregion
    }
}
