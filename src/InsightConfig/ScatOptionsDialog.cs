using System;
using LanviVel.IV;

namespace InsightConfig
{
	/// <summary>
	/// Edits the scatter options it is given, in place. OK raises ScatPlotConfig_CHANGED so the
	/// main window refreshes the plot from them (ScatOptionsUpdated).
	/// </summary>
	public partial class ScatOptionsDialog : Gtk.Dialog
	{
		ScatOptions _options;

		public ScatOptionsDialog (ScatOptions options)
		{
			_options = options;
			Build ();
			// Both combos list their entries in enum order.
			persistCombo.Active = (int)options.Persist;
			tsrcCombo.Active = (int)options.PlotOptions.TempSource;
			iMinSpin.Value = options.PlotOptions.RangeI.Min;
			iMaxSpin.Value = options.PlotOptions.RangeI.Max;
			vceMinSpin.Value = options.PlotOptions.RangeVce.Min;
			vceMaxSpin.Value = options.PlotOptions.RangeVce.Max;
			tMinSpin.Value = options.PlotOptions.RangeTRef.Min;
			tMaxSpin.Value = options.PlotOptions.RangeTRef.Max;
		}

		/// <summary>
		/// The ranges are set on the existing Range objects, which the plot layers share.
		/// </summary>
		protected void OnButtonOkClicked (object sender, EventArgs e)
		{
			_options.Persist = (ScatPersist)persistCombo.Active;
			_options.PlotOptions.TempSource = (ScatterTempSource)tsrcCombo.Active;
			_options.PlotOptions.RangeI.Set (iMinSpin.Value, iMaxSpin.Value);
			_options.PlotOptions.RangeVce.Set (vceMinSpin.Value, vceMaxSpin.Value);
			_options.PlotOptions.RangeTRef.Set (tMinSpin.Value, tMaxSpin.Value);
			Insight.Event.RaiseEvent (Insight.Event.Values.ScatPlotConfig_CHANGED, "");
			Destroy ();
		}

		protected void OnButtonCancelClicked (object sender, EventArgs e)
		{
			Destroy ();
		}
	}
}
