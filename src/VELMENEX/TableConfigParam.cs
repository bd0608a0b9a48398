using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;

/* This class represents configuration parameters that are tables */

namespace VELMENEX
{

	/// <summary>
	/// Holds a default table plus an optional display table whose rows and columns may be fewer
	/// than the default's. Changes to the display table are interpolated back into the default
	/// grid.
	/// </summary>
	public class TableConfigParam<TAxis, TData> : ConfigParam
	{

		TableDescr<TAxis, TData> _dflt_table;
		TableDescr<TAxis, TData> _display_table;

		/* handle the display of tables that are bigger than the default
		table. (e.g. modified tables from data download) */
		public TableDescr<TAxis, TData> DisplayTable
		{
			get
			{
				// With no display table set, callers get the default table. ToDefault clears the
				// display table to return to this state.
				if(_display_table != null)
				{
					return _display_table;
				}
				return _dflt_table;
			}
		}

		public TableDescr<TAxis, TData> DefaultTable
		{
			get
			{
				return _dflt_table;
			}
		}

		public TableConfigParam(
			string name, string descr, bool restricted,
			TableDescr<TAxis, TData> dflt_table
			) : base(name, descr, restricted)
		{
			_dflt_table = dflt_table;
		}

		public override string ParamType()
		{
			return "tablep";
		}

		public override string ValueAsString()
		{
			return null;
		}

		// Setting a table from a single string is not supported.

		public override Boolean SetValue(String v)
		{
			return false;
		}

		/* Set's the display value to be this one */
		public Boolean SetValue(TableDescr<TAxis, TData> dispt)
		{
			// Rules: same concrete table type, no more rows or columns than the default, and an
			// equal page count for 3D tables. On failure it prints a message, returns false and
			// leaves both tables as they were.
			if (dispt.GetType() != _dflt_table.GetType())
			{
				Console.WriteLine("Attempt to set table with different types!");
				return false;
			}
			if(dispt.RowAxis.NElems > _dflt_table.RowAxis.NElems || dispt.ColAxis.NElems > _dflt_table.ColAxis.NElems)
			{
				Console.WriteLine("Attempt to set table with too big dimensions!");
				return false;
			}
			if (_dflt_table is TableDescr3D<TAxis, TData> && dispt.PageAxis.NElems != _dflt_table.PageAxis.NElems)
			{
				Console.WriteLine("Attempt to set table with differing page axes!");
				return false;
			}
			_display_table = dispt;
			TransferDisplayTable();
			return true;
		}

		/* Set the both default and display value to these values (used when fetching table from tuner). */
		public Boolean SetValue(TableDescr<TAxis, TData> dispt, TableDescr<TAxis, TData> dfltt)
		{
			if (dispt.GetType() != _dflt_table.GetType())
			{
				Console.WriteLine("Attempt to set table with different types!");
				return false;
			}
			if (dispt.RowAxis.NElems > _dflt_table.RowAxis.NElems || dispt.ColAxis.NElems > _dflt_table.ColAxis.NElems)
			{
				Console.WriteLine("Attempt to set table with too big dimensions!");
				return false;
			}
			if (_dflt_table is TableDescr3D<TAxis, TData> && dispt.PageAxis.NElems != _dflt_table.PageAxis.NElems)
			{
				Console.WriteLine("Attempt to set table with differing page axes!");
				return false;
			}
			// Both tables are stored as given, without interpolation. Only dispt is checked
			// against the current default.
			_display_table = dispt;
			_dflt_table = dfltt;
			return true;
		}

		/* Set the row axis, column axis and replace the rows in the display table */
		public Boolean SetValue(TAxis[] row_axis_values, TAxis[] col_axis_values, List<TData[]> rows)
		{
			// This needs a display table already set. SetValues is short-circuited, so an axis set
			// before a failing step is not restored here.
			if (_display_table.RowAxis.SetValues(row_axis_values) &&
				_display_table.ColAxis.SetValues(col_axis_values) &&
				_display_table.SetRows(rows))
			{
				TransferDisplayTable();
				return true;
			}
			return false;
		}

		/* Set the row axis, column axis, page axis and replace the rows in the display table (3D tables only) */
		public Boolean SetDispTValue(TAxis[] row_axis_values, TAxis[] col_axis_values, TAxis[] page_axis_values, List<TData[]> rows)
		{
			// Only for 3D tables; a 2D default is rejected before anything is changed.
			if (_dflt_table is TableDescr2D<TAxis, TData>)
			{
				Console.WriteLine("Error, trying to set 2d table with 3d values");
				return false;
			}
			if (_display_table.RowAxis.SetValues(row_axis_values) &&
				_display_table.ColAxis.SetValues(col_axis_values) &&
				_display_table.PageAxis.SetValues(page_axis_values) &&
				_display_table.SetRows(rows))
			{
				TransferDisplayTable();
				return true;
			}
			return false;
		}

		/* Retranslate table from display into default. Used to handle the possability
		that the display table is larger than the default table. */
		private void TransferDisplayTable()
		{
			// Rows are stored page-major, at index row + pg * NRows. For example, with NRows = 4,
			// page 2 row 1 is Rows[9]. The default rows are overwritten in place, but a cell outside
			// the display table's axis ranges keeps its value.
			for(int pg = 0; pg < _dflt_table.NPages; pg++)
			{
				for (int row = 0; row < _dflt_table.NRows; row++)
				{
					TData[] modrow = _dflt_table.Rows[row + pg * _dflt_table.NRows];
					for (int col = 0; col < _dflt_table.NCols; col++)
					{
						modrow[col] = Lookup2D((TableDescr2D<TAxis, TData>)_display_table, 
							_dflt_table.RowAxis.RealValues[col], 
							_dflt_table.ColAxis.RealValues[row], 
							pg, modrow[col]);
					}
				}
			}
		}

		/* Interpolation lookup for 1d tables */
		private TData Lookup1D(TableDescr1D<TAxis, TData> table, dynamic row_axis_val, int page_idx)
		{
			return Lookup1DRow(table, row_axis_val, 0, page_idx);
		}

		/* Interpolation lookup for rows of 1D tables */
		private TData Lookup1DRow(TableDescr1D<TAxis, TData> table, dynamic row_axis_val, int row_idx, int page_idx, TData outside = default(TData))
		{
			TAxis[] ax = table.RowAxis.RealValues;
			TData[] rowvals = table.Rows[row_idx + page_idx * table.NRows];
			Console.WriteLine("table.Ncols is " + table.NCols);
			// A point below the first axis value or above the last one yields outside (zero unless
			// given) rather than the edge value.
			if (row_axis_val < ax[0])
			{
				return outside;
			}
			if (row_axis_val > ax[table.NCols - 1])
			{
				return outside;
			}
			int i = 1;
			while (row_axis_val > ax[i] && i < table.RowAxis.NElems)
			{
				i++;
			}
			// Linear interpolation between the bracketing points. For example, with double values,
			// axis 10 and 20, values 100 and 200, and input 15: 100 + 5/10 * 100 = 150.
			return rowvals[i - 1] + (row_axis_val - ax[i-1]) / ((dynamic)ax[i] - ax[i-1]) * ((dynamic)rowvals[i] - rowvals[i-1]);
		}


		/* Interpolation lookup for 2D tables */
		private TData Lookup2D(TableDescr2D<TAxis, TData> table, dynamic row_axis_val, dynamic col_axis_val, int page_idx, TData outside)
		{
			TAxis[] axy = table.ColAxis.RealValues;
			if (col_axis_val < axy[0])
			{
				return outside;
			}
			if (col_axis_val > axy[table.NRows - 1])
			{
				return outside;
			}
			int j = 1;
			while (col_axis_val > axy[j] && j < table.ColAxis.NElems)
			{
				j++;
			}
			// Bilinear interpolation: interpolate along the row axis in the two bracketing rows
			// j-1 and j, then blend the two results along the column axis.
			dynamic row_interp_lo = Lookup1DRow(table, row_axis_val, j - 1, page_idx, outside);
			dynamic row_interp_hi = Lookup1DRow(table, row_axis_val, j, page_idx, outside);
			return row_interp_lo + (col_axis_val - axy[j - 1]) / ((dynamic)axy[j] - axy[j - 1]) * (row_interp_hi - row_interp_lo);
		}

		public override void ToDefault()
		{
			_display_table = null;
		}

		protected override void AddParamXML(XmlDocument doc, XmlNode parent)
		{
			// en-US is set so that the ToString calls on axis and row values write numbers the
			// same way on every machine. The previous culture is put back afterwards.
			System.Globalization.CultureInfo xml_saved_culture = CultureInfo.CurrentCulture;
			CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);

			/* We will always store the default table, and then we
			will store the display table (the default one if no display table is set) */
			AddTableXML(DefaultTable, "Default", doc, parent);
			// The file always holds two tables. "Display" repeats the default when no display
			// table is set.
			AddTableXML(DisplayTable, "Display", doc, parent);

			/* change back the language to display culture */
			CultureInfo.CurrentCulture = xml_saved_culture;
		}

		// add a single table to the XML
		void AddTableXML(TableDescr<TAxis, TData> table, string xmlname, XmlDocument doc, XmlNode parent)
		{
			XmlNode tabn = doc.CreateNode(XmlNodeType.Element, "table", "");

			XmlNode namen = doc.CreateNode(XmlNodeType.Element, "name", "");
			namen.InnerText = xmlname;
			tabn.AppendChild(namen);

			AddTableAxis(table.RowAxis, doc, tabn);
			AddTableAxis(table.ColAxis, doc, tabn);
			// Only 3D tables write a third (page) axis.
			if (table is TableDescr3D<TAxis, TData>)
			{
				AddTableAxis(table.PageAxis, doc, tabn);
			}
			XmlNode rowsn = doc.CreateNode(XmlNodeType.Element, "rows", "");
			foreach (string[] row in Rows(table))
			{
				XmlNode tn = doc.CreateNode(XmlNodeType.Element, "row", "");
				tn.InnerText = String.Join(",", row);
				rowsn.AppendChild(tn);
			}
			// The units element goes inside rows, after the last row.
			XmlNode unitsn = doc.CreateNode(XmlNodeType.Element, "units", "");
			unitsn.InnerText = table.DataUnits;
			rowsn.AppendChild(unitsn);
			tabn.AppendChild(rowsn);
			parent.AppendChild(tabn);
		}

		// Add a table axis to the XML
		void AddTableAxis(AxisDescr<TAxis> axis, XmlDocument doc, XmlNode parent)
		{
			XmlNode axn = doc.CreateNode(XmlNodeType.Element, "axis", "");

			XmlAttribute axd = doc.CreateAttribute("mutabledimensions");
			axd.Value = axis.MutableDimension ? "yes" : "no";
			axn.Attributes.Append(axd);

			XmlAttribute axv = doc.CreateAttribute("mutablevalues");
			axv.Value = axis.MutableValues ? "yes" : "no";
			axn.Attributes.Append(axv);

			// type
			{
				XmlNode typen = doc.CreateNode(XmlNodeType.Element, "type", "");
				typen.InnerText = axis.TypeXMLString;
				axn.AppendChild(typen);
			}

			// name
			{
				XmlNode namen = doc.CreateNode(XmlNodeType.Element, "name", "");
				namen.InnerText = axis.Name;
				axn.AppendChild(namen);
			}

			// units
			{
				XmlNode unitsn = doc.CreateNode(XmlNodeType.Element, "units", "");
				unitsn.InnerText = axis.Units;
				axn.AppendChild(unitsn);
			}

			// axis
			if (axis.RefName != null)
			{
				XmlNode refnn = doc.CreateNode(XmlNodeType.Element, "ref", "");
				refnn.InnerText = axis.RefName;
				axn.AppendChild(refnn);
			}
			else
			{
				XmlNode vn = doc.CreateNode(XmlNodeType.Element, "values", "");
				vn.InnerText = axis.ValuesXMLString;
				axn.AppendChild(vn);
			}

			// PURef
			if (axis.PuRefName != null)
			{
				XmlNode punn = doc.CreateNode(XmlNodeType.Element, "puref", "");
				punn.InnerText = axis.PuRefName;
				axn.AppendChild(punn);
			}
			parent.AppendChild(axn);
		}

		// iterator for the rows of the table in string format
		public IEnumerable<string[]> Rows(TableDescr<TAxis, TData> table)
		{
			// Yields page-major, one string array per row, in the same order as the Rows storage.
			for (int i = 0; i < table.NPages; i++)
			{
				for (int j = 0; j < table.NRows; j++)
				{
					TData[] vs = table.Rows[i * table.NRows + j];
					var strs = new string[vs.Length];
					for (var col = 0; col < vs.Length; col++)
					{
						strs[col] = vs[col].ToString();
					}
					yield return strs;
				}
			}
		}

	}
}
