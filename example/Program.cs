/*
 * Builds a window that hosts the query builder control and registers the fields a filter can use.
 * It then loads a saved filter as a sequence of rows and prints each row to the console when the
 * window closes. The field specs are added before the rows that name them. Rows are later read
 * back by index, up to GetRowCount.
 */
using System;
using System.Windows.Forms;
using RowType = QueryBuilder.QueryBuilderList.Node.Type;

namespace Example
{
    /// <summary>
    /// Stands in for the host application: it defines the fields, loads a saved filter, shows the
    /// control and prints the filter back when the window closes.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Form form = new Form();
            form.Text = "Query builder example";
            form.Size = new System.Drawing.Size(700, 350);
            QueryBuilder.QueryBuilder queryBuilder = new QueryBuilder.QueryBuilder();
            queryBuilder.Dock = DockStyle.Fill;
            form.Controls.Add(queryBuilder);
            queryBuilder.SetParentHandle(form.Handle.ToInt32(), 7);

            queryBuilder.AddStringCriteriaSpec("Title");
            queryBuilder.AddNumericCriteriaSpec("Priority", 0, 1, 5);
            queryBuilder.AddNumericCriteriaSpec("Estimate", 1, 0, 1000);
            queryBuilder.AddDateCriteriaSpec("Due date");
            queryBuilder.AddBooleanCriteriaSpec("Blocked");
            queryBuilder.AddSeperator();
            queryBuilder.AddListCriteriaSpec("Status", 0, true);
            queryBuilder.AddValueToListCriteriaSpec("Status", "Open");
            queryBuilder.AddValueToListCriteriaSpec("Status", "Closed");
            queryBuilder.AddValueToListCriteriaSpec("Status", "Deferred");
            queryBuilder.AddMSListCriteriaSpec("Platforms");
            queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Linux", 10);
            queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Mac", 20);
            queryBuilder.AddValueToMSListCriteriaSpec("Platforms", "Windows", 30);
            queryBuilder.AddTraceCriteriaSpec("Traced to");

            queryBuilder.AddAndRow(0);
            queryBuilder.AddTextRow("Title", "contains", "login", 1);
            queryBuilder.AddIntegerRow("Priority", ">=", 2, 1);
            queryBuilder.AddFloatRow("Estimate", "<", 8.5f, 1);
            queryBuilder.AddNotRow(1);
            queryBuilder.AddTextRow("Status", "=", "Closed", 2);
            // AddMSListRow returns an int that SetCheckedID takes as the row to change. The IDs 10
            // and 30 are the ones registered above for "Linux" and "Windows".
            int platforms = queryBuilder.AddMSListRow("Platforms", "contains", 1);
            queryBuilder.SetCheckedID(platforms, 10);
            queryBuilder.SetCheckedID(platforms, 30);
            queryBuilder.AddDateRow("Due date", "before", 1798761600, 1);

            // OnInitFinished runs from Shown, so it is called once the form is displayed and after
            // every spec and row above has been added.
            form.Shown += delegate { queryBuilder.OnInitFinished(); };
            form.FormClosing += delegate
            {
                // When validation fails, the handler only skips printing. It never sets the
                // closing event's Cancel flag, so the window still closes.
                if (!queryBuilder.ValidateQuery("Example"))
                    return;
                for (int row = 0; row < queryBuilder.GetRowCount(); row++)
                {
                    // GetRowType returns an int, which is cast to the node's Type enum so it can
                    // be compared with its members.
                    RowType type = (RowType)queryBuilder.GetRowType(row);
                    // Any row type not matched below prints with an empty value.
                    string value = "";
                    if (type == RowType.String)
                        value = queryBuilder.GetStringValue(row);
                    else if (type == RowType.Numeric)
                        value = queryBuilder.GetIntValue(row).ToString();
                    else if (type == RowType.Float)
                        value = queryBuilder.GetFloatValue(row).ToString();
                    else if (type == RowType.Date)
                        value = queryBuilder.GetDateValue(row).ToString();
                    else if (type == RowType.MSList)
                        for (int i = 0; i < queryBuilder.GetCheckedIDCount(row); i++)
                            value += queryBuilder.GetCheckedID(row, i) + " ";
                    // The row number is printed one-based, so the first row prints as 1.
                    Console.WriteLine("{0} {1} {2} {3} {4} {5}", row + 1, type, queryBuilder.GetRowDepth(row),
                        queryBuilder.GetFieldName(row), queryBuilder.GetOperator(row), value);
                }
            };
            // Application.Run blocks until the form closes, after the FormClosing handler has run.
            Application.Run(form);
        }
    }
}
