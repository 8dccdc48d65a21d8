/*
 * Draws mass spectra as bar charts on the designer-created ZedGraph control, either one spectrum
 * or a head spectrum above a mirrored tail spectrum for comparison. The constructors chain so each
 * one runs the designer setup and Init before any spectrum is drawn. ShowSpectrum clears the
 * curves and paints the head, AddSpectrum paints the negated tail and fixes the Y range, and the
 * marking methods add thin vertical lines over both. This order matters: marks and the fixed scale
 * assume the head has already been painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using ZedGraph;

using MassSpectra;

namespace garviRa
{
    public partial class MassSpectrumControl : UserControl
    {
        /// <summary>
        /// Both InitializeComponent and Init must run first, because every other member reads
        /// zedGraphControl and its GraphPane.
        /// </summary>
        public MassSpectrumControl()
        {
            InitializeComponent();

            Init();
        }

        public MassSpectrumControl(udtMassSpectra spectrum) : this()
        {
            ShowSpectrum(spectrum);

            // Adds the same caption the designer label shows, inside the chart at the right edge
            // (chart fraction X 1, Y 0).
            var a = new TextObj("metabolome-db.example", 1, 0, CoordType.ChartFraction, AlignH.Right, AlignV.Center);
            a.FontSpec.StringAlignment = StringAlignment.Near;
            this.zedGraphControl.GraphPane.GraphObjList.Add(a);
        }

        public MassSpectrumControl(udtMassSpectra spectrum, int Width, int Height, string title) : this(spectrum)
        {
            // Size is applied after the spectrum is drawn; the width and height arguments hide the
            // control's own properties inside this body.
            this.Width = Width;
            this.Height = Height;

            this.zedGraphControl.GraphPane.Title.Text = title;
        }

        public MassSpectrumControl(udtMassSpectra spectrumHead, udtMassSpectra spectrumTail, int Width, int Height, string title)
            : this(spectrumHead, Width, Height, title)
        {
            // Draws the tail mirrored below the axis and switches the Y axis to a fixed -1 to 1
            // range.
            AddSpectrum(spectrumTail);
        }

        public bool ShowHScrollBar
        {
            get
            {
                return this.zedGraphControl.IsShowHScrollBar;
            }

            set
            {
                this.zedGraphControl.IsShowHScrollBar = value;
            }
        }

        /// <summary>
        /// Overlay bars draw head and tail bars at their own m/z values instead of shifting them
        /// side by side in clusters.
        /// </summary>
        private void Init()
        {
            this.zedGraphControl.GraphPane.XAxis.Title.Text = "m/z";
            this.zedGraphControl.GraphPane.XAxis.Type = AxisType.Linear;

            this.zedGraphControl.GraphPane.YAxis.Title.Text = "rel. abundance";

            this.zedGraphControl.GraphPane.Legend.IsVisible = false;

            this.zedGraphControl.GraphPane.BarSettings.Type = BarType.Overlay;
            this.zedGraphControl.GraphPane.BarSettings.ClusterScaleWidthAuto = false;

            this.zedGraphControl.GraphPane.YAxis.Scale.MaxAuto = true;
            this.zedGraphControl.GraphPane.YAxis.Scale.MinAuto = true;

            this.zedGraphControl.IsShowHScrollBar = false;
            this.zedGraphControl.IsShowVScrollBar = false;
            this.zedGraphControl.IsAutoScrollRange = true;
            this.zedGraphControl.IsScrollY2 = false;
            this.zedGraphControl.IsShowPointValues = true;
        }

        /// <summary>
        /// Only curves are removed; graph objects such as the caption and highlight boxes added to
        /// GraphObjList stay on the pane.
        /// </summary>
        public void ShowSpectrum(udtMassSpectra spectrum)
        {
            this.zedGraphControl.GraphPane.CurveList.Clear();

            if (spectrum == null)
            {
                // Axes are recomputed on the now empty pane so no stale scale from an earlier
                // spectrum remains.
                this.zedGraphControl.AxisChange();
                this.zedGraphControl.Invalidate();

                this.zedGraphControl.GraphPane.Title.Text = "no mass spectrum available";

                return;
            }

            PaintSpectrum(spectrum, Color.Blue);

            //Scale the axes
            this.zedGraphControl.GraphPane.YAxis.Scale.MaxAuto = true;
            this.zedGraphControl.GraphPane.YAxis.Scale.MinAuto = true;
            this.zedGraphControl.AxisChange();
            this.zedGraphControl.Invalidate();
        }

        public void ShowSpectrum(udtMassSpectra spectrumHead, udtMassSpectra spectrumTail)
        {
            ShowSpectrum(spectrumHead);
            AddSpectrum(spectrumTail);
        }

        /// <summary>
        /// Head and tail are painted first, so the marks are added on top of both and the highlight
        /// box goes behind them.
        /// </summary>
        public void ShowSpectrum(udtMassSpectra spectrumHead, udtMassSpectra spectrumTail, bool MarkMatchingPeaks, bool MarkDifferentiatingPeaks)
        {
            ShowSpectrum(spectrumHead, spectrumTail);

            // Without a head there is nothing to mark; ShowSpectrum has titled the chart.
            if (spectrumHead == null)
            {
                return;
            }

            if (MarkMatchingPeaks)
            {
                this.MarkMatchingPeaks(spectrumHead, spectrumTail);
            }

            if (MarkDifferentiatingPeaks)
            {
                this.MarkDifferentiatingPeaks(spectrumHead, spectrumTail);
            }

            //mark from the first non-zero intensity data point of both spectra to the last one
            if (!spectrumHead.Any(x => x.Value > 0) || !spectrumTail.Any(x => x.Value > 0))
            {
                return;
            }
            // The highlight spans only the m/z range where both spectra have positive intensity:
            // head positives from 50 to 300 and tail positives from 70 to 250 give a box from 70
            // to 250, assuming keys are enumerated in ascending order.
            double StartTime = Math.Max(spectrumHead.First(x => x.Value > 0).Key, spectrumTail.First(x => x.Value > 0).Key);
            double EndTime = Math.Min(spectrumHead.Last(x => x.Value > 0).Key, spectrumTail.Last(x => x.Value > 0).Key);

            var box = new BoxObj(StartTime, 1, EndTime - StartTime, -2, Color.Empty, Color.FromArgb(250, 213, 191));
            box.Location.CoordinateFrame = CoordType.AxisXY2Scale;
            box.ZOrder = ZOrder.E_BehindCurves;
            this.zedGraphControl.GraphPane.GraphObjList.Add(box);
        }

        /// <summary>
        /// The negated spectrum puts tail abundances below zero, giving the head-over-tail mirror
        /// plot.
        /// </summary>
        private void AddSpectrum(udtMassSpectra SpectrumTail)
        {
            PaintSpectrum(-SpectrumTail, Color.Red);
            
            // A fixed range of -1 to 1 replaces auto scaling, so intensities outside that range
            // fall outside the visible plot.
            this.zedGraphControl.GraphPane.YAxis.Scale.MaxAuto = false;
            this.zedGraphControl.GraphPane.YAxis.Scale.MinAuto = false;
            this.zedGraphControl.GraphPane.YAxis.Scale.Max = 1;
            this.zedGraphControl.GraphPane.YAxis.Scale.Min = -1;
            this.zedGraphControl.AxisChange();
            this.zedGraphControl.Invalidate();
        }

        private void PaintSpectrum(udtMassSpectra spectrum, Color color)
        {
            // Every bar curve gets the label "query"; the legend is hidden in Init, so the label
            // is not shown.
            BarItem curve = this.zedGraphControl.GraphPane.AddBar("query", 
                                                spectrum.Select(x => Convert.ToDouble(x.Key)).ToArray(), //masses
                                                spectrum.Select(x => Convert.ToDouble(x.Value)).ToArray(), //rel. abundances
                                                color);
            // Outlining each bar in its own color keeps narrow bars visible at low zoom.
            curve.Bar.Border.IsVisible = true;
            curve.Bar.Border.Color = color;
            curve.Bar.Fill.Type = FillType.Solid;
        }

        /// <summary>
        /// Like ShowSpectrum, this removes curves only, leaving graph objects in place.
        /// </summary>
        public void Clear()
        {
            this.zedGraphControl.GraphPane.CurveList.Clear();

            this.zedGraphControl.AxisChange();
            this.zedGraphControl.Invalidate();
        }

        public Bitmap GetBitmap()
        {
            return GmdCommon.GetBitmap(this, Color.White);
        }

        public void UnZoom()
        {
            // Popping the whole zoom stack restores the scale from before the first zoom; Refresh
            // redraws at once instead of waiting for a paint message.
            this.zedGraphControl.GraphPane.ZoomStack.PopAll(this.zedGraphControl.GraphPane);
            this.zedGraphControl.Refresh();
        }

        /// <summary>
        /// Each line runs from the tail base peak (below zero) to the head base peak (above zero)
        /// and is drawn in cyan.
        /// </summary>
        private void MarkMatchingPeaks(udtMassSpectra spectrumHead, udtMassSpectra spectrumTail)
        {
            double BasePeakIntensityHead = spectrumHead.BasePeakIntensity;
            double BasePeakIntensityTail = spectrumTail.BasePeakIntensity;

            //mark each matching mass
            foreach (double Mass in spectrumHead.Select(x => x.Key).Intersect(spectrumTail.Select(x => x.Key)).Select(x => Convert.ToDouble(x)))
            {
                double value = (double)Mass;
                var c = this.zedGraphControl.GraphPane.AddCurve("match", 
                    new double[] { value, value }, 
                    new double[] { -BasePeakIntensityTail, BasePeakIntensityHead }, 
                    Color.Cyan, SymbolType.None);
                c.Line.Width = 0.1F;
            }
        }

        private void MarkDifferentiatingPeaks(udtMassSpectra spectrumHead, udtMassSpectra spectrumTail)
        {
            double BasePeakIntensityHead = spectrumHead.BasePeakIntensity;
            double BasePeakIntensityTail = spectrumTail.BasePeakIntensity;
            // BinarySearch below needs ascending lists, hence OrderBy; a negative result means the
            // mass is absent from the other spectrum.
            List<float> massesUP = spectrumHead.Select(x => x.Key).OrderBy(x => x).ToList();
            List<float> massesDown = spectrumTail.Select(x => x.Key).OrderBy(x => x).ToList();

            LineItem d = null;
            //mark each non-matching mass
            foreach (double Mass in spectrumHead.Where(x => massesDown.BinarySearch(x.Key) < 0).Select(x => Convert.ToDouble(x.Key)))
            {
                double value = (double)Mass;
                d = this.zedGraphControl.GraphPane.AddCurve("different", new double[] { value, value }, new double[] { -BasePeakIntensityTail, 0 }, Color.Yellow, SymbolType.None);
                d.Line.Width = 0.1F;
            }
            // Tail peaks missing from the head are marked on the head side, from zero up to the
            // head base peak.
            foreach (double Mass in spectrumTail.Where(x => massesUP.BinarySearch(x.Key) < 0).Select(x => Convert.ToDouble(x.Key)))
            {
                double value = (double)Mass;
                d = this.zedGraphControl.GraphPane.AddCurve("different", new double[] { value, value }, new double[] { 0, BasePeakIntensityHead }, Color.Yellow, SymbolType.None);
                d.Line.Width = 0.1F;
            }
        }

        public bool ShowTitles
        {
            get
            {
                // Reports true only when the chart title and both axis titles are visible; the
                // setter changes all three together.
                return this.zedGraphControl.GraphPane.Title.IsVisible && this.zedGraphControl.GraphPane.XAxis.Title.IsVisible
                        && this.zedGraphControl.GraphPane.YAxis.Title.IsVisible;
            }

            set
            {
                this.zedGraphControl.GraphPane.Title.IsVisible = value;
                this.zedGraphControl.GraphPane.XAxis.Title.IsVisible = value;
                this.zedGraphControl.GraphPane.YAxis.Title.IsVisible = value;
            }
        }

        public override Color BackColor
        {
            get
            {
                // Maps to the chart area fill of the graph pane, not to the background of the
                // control itself.
                return this.zedGraphControl.GraphPane.Chart.Fill.Color;
            }

            set
            {
                this.zedGraphControl.GraphPane.Chart.Fill.Color = value;
                // A solid fill type is forced, since the fill color has no effect unless the fill
                // type uses it.
                this.zedGraphControl.GraphPane.Chart.Fill.Type = FillType.Solid;
            }
        }
    }
}
