/*
 * Describes tables with one, two or three axes through an inheritance chain. The abstract base
 * answers null or zero for every shape property, and each level overrides the sizes and the axis
 * it adds. Row data is kept as a list of arrays, which is copied into a new list on construction
 * and on SetRows.
 */
using System.Collections.Generic;

namespace VELMENEX
{
	public abstract class TableDescr<TAxis, TData>
	{
		public abstract bool SetRows(List<TData[]> values);

		public string Name { get; }

		public string DataUnits { get; }

		public virtual List<TData[]> Rows { get { return null; } }

		public virtual AxisDescr<TAxis> RowAxis { get { return null; } }

		public virtual AxisDescr<TAxis> ColAxis { get { return null; } }

		public virtual AxisDescr<TAxis> PageAxis { get { return null; } }

		public virtual int NRows { get { return 0; } }

		public virtual int NCols { get { return 0; } }

		public virtual int NPages { get { return 0; } }

		public TableDescr(string name, string data_units)
		{
			Name = name;
			DataUnits = data_units;
		}
	}

	/// <summary>
	/// NCols comes from the row axis count, while NRows and NPages are fixed at 1 until the
	/// subclasses replace them. The new list still shares the row arrays themselves with the
	/// caller.
	/// </summary>
	public abstract class TableDescr1D<TAxis, TData> : TableDescr<TAxis, TData>
	{
		private List<TData[]> _rows;
		private AxisDescr<TAxis> _row_axis;

		public override int NCols { get { return _row_axis.NElems; } }

		public override int NRows { get { return 1; } }

		public override int NPages { get { return 1; } }

		public override List<TData[]> Rows { get { return _rows; } }

		public override AxisDescr<TAxis> RowAxis { get { return _row_axis; } }

		public TableDescr1D(string name, string data_units, List<TData[]> values, AxisDescr<TAxis> axis) : base(name, data_units)
		{
			_rows = new List<TData[]>(values);
			_row_axis = axis;
		}

		/// <summary>
		/// Does not check the row count or lengths against the axes, so it always reports success.
		/// </summary>
		public override bool SetRows(List<TData[]> values)
		{
			_rows = new List<TData[]>(values);
			return true;
		}
	}

	/// <summary>
	/// Overrides only NRows, taking it from the column axis. With a 4-element row axis and a
	/// 3-element column axis, the table reports 4 columns, 3 rows and 1 page.
	/// </summary>
	public class TableDescr2D<TAxis, TData> : TableDescr1D<TAxis, TData>
	{
		private AxisDescr<TAxis> _col_axis;

		public override AxisDescr<TAxis> ColAxis { get { return _col_axis; } }

		public override int NRows { get { return _col_axis.NElems; } }

		public TableDescr2D(string name, string data_units, List<TData[]> values, AxisDescr<TAxis> row_axis, AxisDescr<TAxis> col_axis) : base(name, data_units, values, row_axis)
		{
			_col_axis = col_axis;
		}
	}

	public class TableDescr3D<TAxis, TData> : TableDescr2D<TAxis, TData>
	{	
		private AxisDescr<TAxis> _page_axis;

		public override AxisDescr<TAxis> PageAxis { get { return _page_axis; } }

		public override int NPages { get { return _page_axis.NElems; } }


		public TableDescr3D(string name, string data_units, List<TData[]> values, AxisDescr<TAxis> row_axis, AxisDescr<TAxis> col_axis, AxisDescr<TAxis> page_axis) : base(name, data_units, values, row_axis, col_axis)
		{
			_page_axis = page_axis;
		}
	}
}
