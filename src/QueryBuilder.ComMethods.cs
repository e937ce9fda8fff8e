/*
 * These are the COM-callable members of the query builder control, and each one forwards to the
 * list control it contains. A host first describes the available fields with the
 * Add...CriteriaSpec calls. It then adds saved rows with the Add...Row calls, which insert each
 * row just above the trailing placeholder row, and finishes with OnInitFinished. It reads the
 * query back row by row through GetRowCount and the Get... accessors, whose indexes count from the
 * top row. Each DispId fixes a member's dispatch number for late-bound callers, so the numbers
 * must stay unique.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System;
using Microsoft.Win32;

namespace QueryBuilder
{
    /// <summary>
    /// Summary description for QueryBuilder.
    /// </summary>
    public partial class QueryBuilder
    {
        [System.Runtime.InteropServices.DispIdAttribute(1)] 
        public void AddIntegerRow(string fieldName, string oprator, int value, int depth)
        {
            // The int is boxed as a decimal, which is what the numeric editor stores and what
            // ShowHideValueEditor unboxes. A boxed int would fail that (decimal) cast.
            _queryBuilderList.AddLeafRow(fieldName, oprator, (decimal)value, depth);
            return;
        }

        [System.Runtime.InteropServices.DispIdAttribute(3)] 
        public void AddFloatRow(string fieldName, string oprator, float value, int depth)
        {
            // Decimal's float constructor keeps at most seven significant digits, so 0.1f is
            // stored as exactly 0.1.
            Decimal val = new Decimal(value);
            _queryBuilderList.AddLeafRow(fieldName, oprator, val, depth);
            return;
        }

        [System.Runtime.InteropServices.DispIdAttribute(2)] 
        public void AddDateRow(string fieldName, string oprator, int value, int depth)
        {
            // The date arrives as seconds since 1970-01-01 00:00, and the list turns it into a
            // local date. GetDateValue does the reverse.
            _queryBuilderList.AddDateRow(fieldName, oprator, value, depth);
		}

		[System.Runtime.InteropServices.DispIdAttribute(32)]
		public int AddMSListRow(string fieldName, string oprator, int depth)
		{
			// Returns the new row's index, which the host passes to SetCheckedID to fill in the
			// row's checked entries.
			return _queryBuilderList.AddMSListRow(fieldName, oprator, depth);
		}

        [System.Runtime.InteropServices.DispIdAttribute(33)]
        public void SetCheckedID(int index, int id)
        {
            // Each call appends the entries of the row's field whose ID matches id, so calling
            // twice with one ID adds that entry twice.
            _queryBuilderList.SetCheckedID(index, id);
		}

		[System.Runtime.InteropServices.DispIdAttribute(34)]
		public void SetParentHandle(int handle, uint clientID)
		{
            // The window handle is where the save buttons send their messages, and the client ID
            // is both parameters of those messages. Until this call both are 0.
            parentHandle = handle;
            this.clientID = clientID;
		}

		[System.Runtime.InteropServices.DispIdAttribute(35)]
		public void HideSaveButtons()
		{
			// The separator after the two save buttons is hidden as well, so the toolbar does not
			// open with a separator. Hidden buttons also ignore Ctrl+S, because the click handlers
			// check Visible.
			_saveAsButton.Visible = false;
			_saveButton.Visible = false;
			_toolStripSeparator3.Visible = false;
		}

		[System.Runtime.InteropServices.DispIdAttribute(36)]
		public bool Dirty
		{
			get { return _dirty; }
			set
			{
				_dirty = value;
				// The save button is enabled exactly when there are unsaved changes. The list sets
				// this flag on each edit.
				_saveButton.Enabled = _dirty;
			}
		}

		/// <summary>
		/// Selects the first row, or nothing when only the placeholder exists, and brings the
		/// toolbar buttons up to date. Call it after all rows have been added.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(37)]
		public void OnInitFinished()
		{
			// code to run after initialization of browser has finished
			_queryBuilderList.OnInitFinished();
		}


        [System.Runtime.InteropServices.DispIdAttribute(4)] 
        public void AddTextRow(string fieldName, string oprator, string value, int depth)
        {
            _queryBuilderList.AddLeafRow(fieldName, oprator, value, depth);
            return;
        }

        [System.Runtime.InteropServices.DispIdAttribute(5)] 
        public void AddTraceRow(string fieldName, int depth)
        {
            _queryBuilderList.AddTraceRow(fieldName, depth);
        }

        [System.Runtime.InteropServices.DispIdAttribute(6)] 
        public void AddAndRow(int depth)
        {
            _queryBuilderList.AddAndRow(depth);
        }

        [System.Runtime.InteropServices.DispIdAttribute(7)] 
        public void AddOrRow(int depth)
        {
            _queryBuilderList.AddOrRow(depth);
        }

        [System.Runtime.InteropServices.DispIdAttribute(8)] 
        public void AddNotRow(int depth)
        {
            _queryBuilderList.AddNotRow(depth);
        }

        [System.Runtime.InteropServices.DispIdAttribute(11)]
        public void AddNumericCriteriaSpec(string fieldName, int decimalPlaces, int minimum, int maximum)
        {
            _queryBuilderList.AddNumericCriteriaSpec(fieldName, decimalPlaces, minimum, maximum);
        }

        [System.Runtime.InteropServices.DispIdAttribute(12)] 
        public void AddStringCriteriaSpec(string fieldName)
        {
            _queryBuilderList.AddStringCriteriaSpec(fieldName);
        }

        [System.Runtime.InteropServices.DispIdAttribute(13)] 
        public void AddTraceCriteriaSpec(string fieldName)
        {
            _queryBuilderList.AddTraceCriteriaSpec(fieldName);
        }

        [System.Runtime.InteropServices.DispIdAttribute(14)] 
        public void AddValueToListCriteriaSpec(string fieldName, string value)
        {
            // Appends a choice to each list field already added under that name. Call
            // AddListCriteriaSpec first, or the value has nowhere to go.
            _queryBuilderList.AddValueToListCriteriaSpec(fieldName, value);
        }

        [System.Runtime.InteropServices.DispIdAttribute(15)] 
        public void AddListCriteriaSpec(string fieldName, int iconHandle, bool sorted)
        {
            // iconHandle is a native icon handle, copied into a 16x16 icon. A handle that the Icon
            // class rejects leaves the field without an icon.
            _queryBuilderList.AddListCriteriaSpec(fieldName, iconHandle, sorted);
        }

        [System.Runtime.InteropServices.DispIdAttribute(27)]
        public void AddMSListCriteriaSpec(string fieldName, int iconHandle)
        {
            _queryBuilderList.AddMSListCriteriaSpec(fieldName, iconHandle);
        }

        [System.Runtime.InteropServices.DispIdAttribute(28)]
        public void AddMSListCriteriaSpec(string fieldName)
        {
            _queryBuilderList.AddMSListCriteriaSpec(fieldName);
        }

        [System.Runtime.InteropServices.DispIdAttribute(29)]
        public void AddValueToMSListCriteriaSpec(string fieldName, string text, int id)
        {
            // The entry's position in the field's list is stored with it, and SetCheckedID later
            // matches entries by id.
            _queryBuilderList.AddValueToMSListCriteriaSpec(fieldName, text, id);
        }

        [System.Runtime.InteropServices.DispIdAttribute(16)] 
        public void AddBooleanCriteriaSpec(string fieldName)
        {
            _queryBuilderList.AddBooleanCriteriaSpec(fieldName);
        }

        [System.Runtime.InteropServices.DispIdAttribute(17)] 
        public void AddDateCriteriaSpec(string fieldName)
        {
            _queryBuilderList.AddDateCriteriaSpec(fieldName);
        }

        [System.Runtime.InteropServices.DispIdAttribute(18)] 
        public int GetRowCount()
        {
            // The last list item is the placeholder row, so it is not counted.
            return _queryBuilderList.Items.Count - 1;
        }

        [System.Runtime.InteropServices.DispIdAttribute(19)] 
        public int GetRowType(int row)
        {
            QueryBuilderList.Node node = (QueryBuilderList.Node) _queryBuilderList.Items[row];
            // Converting the enum gives its declared position in Node.Type: Or is 0, And 1, Not 2,
            // String 3, and so on up to Float at 10. Reordering that enum changes the numbers the
            // host receives.
            return Convert.ToInt32(node.FieldType);
        }

		[System.Runtime.InteropServices.DispIdAttribute(38)]
		public int GetRowDepth(int row)
		{
			QueryBuilderList.Node node = (QueryBuilderList.Node)_queryBuilderList.Items[row];
			return node.Depth;
		}

		[System.Runtime.InteropServices.DispIdAttribute(20)] 
        public string GetFieldName(int row)
        {
            QueryBuilderList.Node node = (QueryBuilderList.Node) _queryBuilderList.Items[row];
            return node.FieldName;
        }

        [System.Runtime.InteropServices.DispIdAttribute(21)] 
        public string GetOperator(int row)
        {
            QueryBuilderList.Node node = (QueryBuilderList.Node) _queryBuilderList.Items[row];
            return node.Operator;
        }

        [System.Runtime.InteropServices.DispIdAttribute(22)] 
        public string GetStringValue(int row)
        {
            QueryBuilderList.Node node = (QueryBuilderList.Node) _queryBuilderList.Items[row];
            return node.Value.ToString();
        }

        [System.Runtime.InteropServices.DispIdAttribute(23)] 
        public int GetIntValue(int row)
        {
            QueryBuilderList.Node node = (QueryBuilderList.Node) _queryBuilderList.Items[row];
            // Convert.ToInt32 rounds a decimal to the nearest integer with ties going to the even
            // one, so 2.5 gives 2 and 3.5 gives 4.
            return Convert.ToInt32(node.Value);
        }

		[System.Runtime.InteropServices.DispIdAttribute(39)]
		public float GetFloatValue(int row)
		{
			QueryBuilderList.Node node = (QueryBuilderList.Node)_queryBuilderList.Items[row];
			return (float) Convert.ToDouble(node.Value);
		}


        [System.Runtime.InteropServices.DispIdAttribute(24)] 
        public int GetDateValue(int row)
        {
            QueryBuilderList.Node node = (QueryBuilderList.Node) _queryBuilderList.Items[row];
            DateTime temp = (System.DateTime) node.Value;
        
            // The time of day is dropped first, so any time on a given date gives the same number.
            temp = new DateTime(temp.Year, temp.Month, temp.Day, 0, 0, 0);

            System.TimeZone localZone = System.TimeZone.CurrentTimeZone;
            // The offset is taken at that local midnight, so daylight saving in force on that date
            // is applied. Example with +2 hours: local midnight of 1970-01-02 is 86400 seconds
            // past the epoch, and minus 7200 gives 79200.
            System.TimeSpan currentOffset = localZone.GetUtcOffset(temp);

            //Adjust the time so that its in the right timezone
            int time = (int)((temp - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds - currentOffset.TotalSeconds);

            return time;
        }

		[System.Runtime.InteropServices.DispIdAttribute(30)]
		public int GetCheckedIDCount(int row)
		{
			QueryBuilderList.Node node = (QueryBuilderList.Node)_queryBuilderList.Items[row];
			List<QueryBuilderList.MSListItem> val = (List<QueryBuilderList.MSListItem>)node.Value;
			return val.Count;
		}

		[System.Runtime.InteropServices.DispIdAttribute(31)]
		public int GetCheckedID(int row, int index)
		{
			QueryBuilderList.Node node = (QueryBuilderList.Node)_queryBuilderList.Items[row];
			List<QueryBuilderList.MSListItem> val = (List<QueryBuilderList.MSListItem>)node.Value;
			// index runs from 0 to GetCheckedIDCount(row) - 1, and entries come in the order they
			// were checked or added.
			return val[index].ID;
		}

        [System.Runtime.InteropServices.DispIdAttribute(9)] 
        public void Clear()
        {
            // Leaves only the placeholder row; the field definitions stay.
            _queryBuilderList.Clear();
        }

        [System.Runtime.InteropServices.DispIdAttribute(10)] 
        public void AddSeperator()
        {
            // Fields added after this go into a new group below the separator, sorted on their
            // own.
            _queryBuilderList.AddSeperator();
        }

        [System.Runtime.InteropServices.DispIdAttribute(25)] 
        public bool Enabled
        {
            set
            {
                _queryBuilderList.Enabled = value;
            }
            get
            {
                return _queryBuilderList.Enabled;
            }
        }

        [System.Runtime.InteropServices.DispIdAttribute(26)] 
        public bool ValidateQuery(string name)
        {
            // When any row is invalid, this shows a message box listing the invalid rows, with
            // name worked into the text, and returns false.
            return _queryBuilderList.ValidateQuery(name);
        }


    }
}
