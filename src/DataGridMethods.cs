/*
 * Static helpers for a WinForms DataGridView: add rows and columns, read and write cells by index,
 * find a row by cell text, delete selected rows after confirmation, and size the control to its
 * content. Row headers hold 1-based numbers, set when a row is added and renumbered after
 * deletion.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace JalraRa
{
    class DataGridMethods
    {
        /// <summary>
        /// Returns false if nothing is selected or the user does not answer Yes; otherwise deletes
        /// each row with a selected cell, except the new-row placeholder, and returns true.
        /// </summary>
        public static bool RemoveDataGridViewSelectedRows(DataGridView Grid)

            {
            // C# deleting the highlighted rows of a datagridview - this method does the job

            List<int> RowIndexes= new List<int>() ;

            // get all selected Rows and their indexes    

				int i;
				int j;

            for(i=0;i<Grid.Rows.Count;i++)
                for (j=0; j< Grid.Columns.Count ; j ++)
                    {
                    if (Grid[j, i].Selected && !Grid.Rows[i].IsNewRow)
                        {
                        RowIndexes.Add(i);
                        // One selected cell is enough for a row, so each index is stored once, in
                        // ascending order.
                        break;
                        }

                    }

            if (RowIndexes.Count == 0)
            {
                MessageBox.Show("Markieren Sie bitte die zu löschende Zeile !");
                return false;
            }
            else
                {
                if (RowIndexes.Count >=1)
                    {
                    if (MessageBox.Show("Möchten Sie wirklich die markierte(n) Zeile(n) entfernen ?", Application.ProductName, MessageBoxButtons.YesNo) != DialogResult.Yes)
                        {
                        return false;
                        }
                    }
                }

            // delete them , beginning with the last one

            for(i= RowIndexes.Count-1;i >=0;i--)
                {
                // Deleting from the highest index down keeps the stored indexes valid: with rows 1
                // and 3 selected, removing 1 first would shift the old row 3 to index 2.
                Grid.Rows.RemoveAt(RowIndexes[i]);
               }

            // now adjust the row header text

            for (i = 0; i < Grid.Rows.Count; i++)
            {
                Grid.Rows[i].HeaderCell.Value = Convert.ToString(i + 1);
            }

            return true;

        }

		/// <summary>
		/// An empty caption gives the header the 1-based row number, e.g. index 4 gets "5"; any
		/// exception from Rows.Add returns 0 with no header set.
		/// </summary>
		public static int AddDataGridViewRow (DataGridView Grid, string RowCaption)
			{
			int RowIndex;

			try
				{
                RowIndex = Grid.Rows.Add();
				}
			catch (Exception )
				{
				
				return 0;
				}
			if (RowCaption == "")
				{
				Grid.Rows[RowIndex].HeaderCell.Value = Convert.ToString(RowIndex +1 );
				}
			else
				{
				Grid.Rows[RowIndex].HeaderCell.Value = RowCaption;
				}

			return RowIndex ;

			}
		public static int AddDataGridViewColumn (DataGridView Grid, string ColumnName, string ColumnCaption, int ColumnWidth)
			{
			// Read before the add, this count equals the index of the appended column.
			int ColumnIndex = Grid.Columns.Count ;


			Grid.Columns.Add(ColumnName, ColumnCaption);
   			Grid.Columns[Grid.Columns.Count-1].Width = ColumnWidth;

			return ColumnIndex ;


			}


		public static void SetCellValue(DataGridView Grid, int  Row, int Col, string  Value)
			{

            // A negative Row means the last row, e.g. RowCount 5 gives 4; indexes that are still
            // out of range return without writing.
            if (Row < 0) Row = Grid.RowCount - 1;

            if (Col < 0 || Row > Grid.RowCount - 1 || Col > Grid.ColumnCount - 1)
                {
                return;
                }

			Grid.Rows[Row].Cells[Col].Value = Value;

			}
		public static void SetCellColor(DataGridView Grid, int  Row, int Col, Color  CellColor)
			{

            if (Row < 0) Row = Grid.RowCount - 1;

            if (Col < 0 || Row > Grid.RowCount - 1 || Col > Grid.ColumnCount - 1)
                {
                return;
                }

			Grid.Rows[Row].Cells[Col].Style.BackColor = CellColor ;

			}
		/// <summary>
		/// Uses the same negative-row rule, but without the bounds check of the string overload.
		/// </summary>
		public static void SetCellValue(DataGridView Grid, int  Row, int Col, int   Value)
			{

			if (Row < 0) Row = Grid.RowCount - 1;

			    Grid.Rows[Row].Cells[Col].Value = Value ;

			}


		public static string GetStringValue(DataGridView Grid, int  Row, int Col)
			{
			try
				{
				// The indexer takes the column first; a null Value or a bad index throws and
				// yields "".
				return Grid[Col, Row].Value.ToString ();

				}
			catch (Exception )
				{
			    return  "";
				}

			}


        public static long GetLongValue(DataGridView Grid, int Row, int Col)
            {
            
            try
                {

                // long.MinValue marks text that does not convert, e.g. the "" returned for an
                // empty cell.
                return Convert.ToInt64(GetStringValue(Grid, Row, Col));
                }
            catch (Exception )
                {
                return long.MinValue ;
                }


            }


		public static void BeginEdit(DataGridView Grid, int Row, int Col)
			{

			

                if (Row < 0) Row = Grid.RowCount - 1;



			// BeginEdit works on the current cell, so it is set first; true selects the whole cell
			// content.
			Grid.CurrentCell = Grid[Col, Row];

			Grid.BeginEdit(true);


			}

		public static int SearchRow(DataGridView Grid, int Col,  string Value )
			{
			int Row;

			for (Row = 0;Row< Grid.RowCount ;Row ++)
				{
				try
					{
					// Exact, case-sensitive text match; cells with a null value throw and are
					// skipped, and -1 means no row matched.
					if (Grid[Col, Row].Value.ToString() ==Value)
						{
						return Row ;
						}
					}
				catch (Exception )
					{
					}
			
				}
			return -1 ;
			}

		public static void AutoWidth(DataGridView Grid)
			{
			int i;
			int Width; 


			if (Grid.RowHeadersVisible)
				{
				Width = Grid.RowHeadersWidth ;
				}
			else
				{
				Width = 0 ;
				}

			for (i=0; i < Grid.ColumnCount; i ++)
				{
				Width += Grid.Columns[i].Width ;
				}
            // Row header width when shown plus all column widths, e.g. 40 + 100 + 60 + 2 = 202.
            Grid.Width = Width + 2;   // 2 Randpixel für evtl. scrollbar in der DataGridView
			}

		public static void AutoHeight(DataGridView Grid)
			{
			int i;
			int Height ; 

            if (Grid.ColumnHeadersVisible)
			    {
                Height = Grid.ColumnHeadersHeight;
			    }
			else
                {
                    Height = 0;
			    }

            for (i = 0; i < Grid.RowCount; i++)
			    {
                Height += Grid.Rows[i].Height;
			    }
            Grid.Height = Height + 3;  // 3 Randpixel für evtl. scrollbar in der DataGridView
			}
		}
}
