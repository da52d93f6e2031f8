/*
 * Draws one logical processor as a fixed 100 by 100 WPF canvas of rolling graphs of CPU load and
 * C-state time, scaled by a LayoutTransform to the requested display size. CreateImage must run
 * first: it builds the canvas, the shapes and the shared tooltip and clears the sample history,
 * and SetViewMode uses those shapes without a null check. Each SetPcts call records one sample in
 * two history lists, slides every graph point left by one step and appends the new value at the
 * right edge, so each polygon keeps a fixed point count. Guest and hypervisor load stack up from
 * the bottom with a running-average line, while the C1 to C3 bands hang down from the top.
 * SetToolTip reads the average that SetPcts last stored, so it belongs after SetPcts.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HyperV_Mon {
    /// <summary>
    /// One instance per processor id; all geometry is worked out in the fixed Width by Height
    /// drawing space, and only the LayoutTransform maps it to screen size.
    /// </summary>
    internal class Class_Visual_HVLogicalProc {
        /// <summary>
        /// Brushes are per instance and are not reassigned after construction; each C-state fill
        /// and its stroke share a colour, while the guest and hypervisor strokes are lighter than
        /// their fills.
        /// </summary>
        private readonly SolidColorBrush BrushAltBackground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private readonly SolidColorBrush BrushC1Fill = new SolidColorBrush(Color.FromRgb(64, 32, 240));
        private readonly SolidColorBrush BrushC2Fill = new SolidColorBrush(Color.FromRgb(192, 192, 0));
        private readonly SolidColorBrush BrushC3Fill = new SolidColorBrush(Color.FromRgb(96, 0, 0));
        private readonly SolidColorBrush BrushCanvasBackground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        private readonly SolidColorBrush BrushGuestFill = new SolidColorBrush(Color.FromRgb(0, 160, 0));
        private readonly SolidColorBrush BrushHvFill = new SolidColorBrush(Color.FromRgb(0, 96, 0));
        private readonly SolidColorBrush BrushLabelFore = new SolidColorBrush(Color.FromRgb(255, 128, 255));
        private readonly SolidColorBrush BrushLineAvgTotal = new SolidColorBrush(Color.FromArgb(192, 32, 32, 255));
        private readonly SolidColorBrush BrushPolyC1Stroke = new SolidColorBrush(Color.FromRgb(64, 32, 240));
        private readonly SolidColorBrush BrushPolyC2Stroke = new SolidColorBrush(Color.FromRgb(192, 192, 0));
        private readonly SolidColorBrush BrushPolyC3Stroke = new SolidColorBrush(Color.FromRgb(96, 0, 0));
        private readonly SolidColorBrush BrushPolyGuestStroke = new SolidColorBrush(Color.FromRgb(48, 176, 48));
        private readonly SolidColorBrush BrushPolyHvStroke = new SolidColorBrush(Color.FromRgb(32, 112, 32));
        private readonly SolidColorBrush BrushProcBackground = new SolidColorBrush(Color.FromRgb(0, 5, 0));
        private readonly Brush BrushProcEdge = Brushes.SlateBlue;
        /// <summary>
        /// Per-sample history, reset by CreateImage and capped at PolyPoints entries by SetPcts;
        /// the CPU list feeds the running average and the tooltip's AvgTot line.
        /// </summary>
        private List<Class_Remember_CNum> List_Remember_CNum = new List<Class_Remember_CNum>();
        private List<Class_Remember_CPU> List_Remember_CPU = new List<Class_Remember_CPU>();
        private readonly int Number_ID;
        /// <summary>
        /// Samples kept per graph; it fixes the point count of every polygon and the horizontal
        /// step, drawWidth / PolyPoints.
        /// </summary>
        private readonly int PolyPoints = 120;
        /// <summary>
        /// EdgeWidth is the stroke of the left, right and bottom edge lines and is taken off the
        /// drawable area; Inset adds a further left offset, so the graphs start at x = EdgeWidth +
        /// Inset = 2.
        /// </summary>
        private double EdgeWidth = 1;
        /// <summary>
        /// Height and Width are the drawing-space size of the canvas; TransHeight and TransWidth
        /// are the display size, and their ratio gives the scale.
        /// </summary>
        private double Height;
        private double Inset = 1;
        private Label MyLabel;
        private Line MyEdgeBottom;
        private Line MyEdgeLeft;
        private Line MyEdgeRight;
        private Canvas MyCanvas;
        private Polyline MyPolyAvg;
        private Polygon MyPolyPctC1;
        private Polygon MyPolyPctC2;
        private Polygon MyPolyPctC3;
        private Polygon MyPolyPctGuest;
        private Polygon MyPolyPctHv;
        private Rectangle MyRect;
        private ToolTip MyToolTip;
        /// <summary>
        /// Counts samples added since CreateImage, stopping at PolyPoints.
        /// </summary>
        private int ValidPoints;
        private double Width;
        private double TransHeight;
        private double TransWidth;
        /// <summary>
        /// Kept for the caller: the class stores and returns the offsets but does not place the
        /// canvas with them.
        /// </summary>
        private double X_Offset;
        private double Y_Offset;
        /// <summary>
        /// Every tile starts as 100 by 100 with no scaling, and X_Offset places tiles side by side
        /// by id, e.g. id 3 gives 300.
        /// </summary>
        public Class_Visual_HVLogicalProc(int id) {
            Number_ID = id;
            Height = 100;
            Width = 100;
            TransHeight = 100;
            TransWidth = 100;
            X_Offset = 100 * id;
            Y_Offset = 0;
        }

        /// <summary>
        /// Before CreateImage the height is only stored and is applied when the canvas is built;
        /// afterwards the canvas is rescaled at once, e.g. SetHeight(50) with Height 100 gives a
        /// vertical scale of 0.5.
        /// </summary>
        public void SetHeight(double h) {
            TransHeight = h;
            if (MyCanvas != null)
                MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width, TransHeight / Height);
        }

        /// <summary>
        /// Same as SetHeight for the horizontal scale TransWidth / Width, e.g. SetWidth(200)
        /// doubles the tile's width.
        /// </summary>
        public void SetWidth(double w) {
            TransWidth = w;
            if (MyCanvas != null)
                MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width, TransHeight / Height);
        }

        public void SetX_Offset(double x) {
            X_Offset = x;
        }

        public void SetY_Offset(double y) {
            Y_Offset = y;
        }
        // ========================================================
        public void CreateImage() {
            // Builds a new canvas and new shapes on each call, so calling it again replaces the
            // old image and restarts its history; the scale comes from whatever SetWidth and
            // SetHeight stored.
            MyCanvas = new Canvas();
            MyCanvas.Height = Height;
            MyCanvas.Width = Width;
            MyCanvas.Background = BrushCanvasBackground;
            MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width, TransHeight / Height);
            // The background rectangle leaves EdgeWidth on both sides and at the bottom for the
            // edge lines: 98 wide by 99 high, placed at x = 1.
            double w = Width - 2 * EdgeWidth;
            double h = Height - EdgeWidth;
            MyRect = new Rectangle();
            MyRect.Height = h;
            MyRect.Width = w;
            MyRect.Fill = BrushProcBackground;
            Canvas.SetLeft(MyRect, EdgeWidth);
            // ===
            List_Remember_CPU = new List<Class_Remember_CPU>();
            // Clearing both histories here means the running average starts over with the new
            // image.
            List_Remember_CNum = new List<Class_Remember_CNum>();
            // ========================================================
            MyPolyPctGuest = new Polygon();
            // Guest, hypervisor and C-state polygons are anchored to the canvas bottom and to x =
            // 2; their Points stay empty until the first SetPcts call fills them.
            MyPolyPctGuest.Fill = BrushGuestFill;
            MyPolyPctGuest.Stroke = BrushPolyGuestStroke;
            MyPolyPctGuest.HorizontalAlignment = HorizontalAlignment.Left;
            Canvas.SetBottom(MyPolyPctGuest, 0);
            Canvas.SetLeft(MyPolyPctGuest, EdgeWidth + Inset);
            // ZIndex sets the drawing order whatever the Add order: hypervisor (8) draws over
            // guest (7), and C3 (12) over C2 (11) over C1 (10), so each smaller stacked band stays
            // visible on top of the larger one.
            Panel.SetZIndex(MyPolyPctGuest, 7);
            MyPolyPctHv = new Polygon();
            MyPolyPctHv.Fill = BrushHvFill;
            MyPolyPctHv.Stroke = BrushPolyHvStroke;
            MyPolyPctHv.HorizontalAlignment = HorizontalAlignment.Left;
            Canvas.SetBottom(MyPolyPctHv, 0);
            Canvas.SetLeft(MyPolyPctHv, EdgeWidth + Inset);
            Panel.SetZIndex(MyPolyPctHv, 8);
            MyPolyPctC1 = new Polygon();
            MyPolyPctC1.Fill = BrushC1Fill;
            MyPolyPctC1.Stroke = BrushPolyC1Stroke;
            MyPolyPctC1.HorizontalAlignment = HorizontalAlignment.Left;
            Canvas.SetBottom(MyPolyPctC1, 0);
            Canvas.SetLeft(MyPolyPctC1, EdgeWidth + Inset);
            Panel.SetZIndex(MyPolyPctC1, 10);
            MyPolyPctC2 = new Polygon();
            MyPolyPctC2.Fill = BrushC2Fill;
            MyPolyPctC2.Stroke = BrushPolyC2Stroke;
            MyPolyPctC2.HorizontalAlignment = HorizontalAlignment.Left;
            Canvas.SetBottom(MyPolyPctC2, 0);
            Canvas.SetLeft(MyPolyPctC2, EdgeWidth + Inset);
            Panel.SetZIndex(MyPolyPctC2, 11);
            MyPolyPctC3 = new Polygon();
            MyPolyPctC3.Fill = BrushC3Fill;
            MyPolyPctC3.Stroke = BrushPolyC3Stroke;
            MyPolyPctC3.HorizontalAlignment = HorizontalAlignment.Left;
            Canvas.SetBottom(MyPolyPctC3, 0);
            Canvas.SetLeft(MyPolyPctC3, EdgeWidth + Inset);
            Panel.SetZIndex(MyPolyPctC3, 12);
            MyPolyAvg = new Polyline();
            MyPolyAvg.Stroke = BrushLineAvgTotal;
            MyPolyAvg.StrokeThickness = 1;
            Canvas.SetBottom(MyPolyAvg, 0);
            Canvas.SetLeft(MyPolyAvg, EdgeWidth + Inset);
            // The average line has the highest ZIndex, 13, so it stays visible over every filled
            // band.
            Panel.SetZIndex(MyPolyAvg, 13);
            // One tooltip object is shared by the rectangle and all six graphs, so hovering
            // anywhere on the tile shows the text SetToolTip writes; the monospaced font keeps its
            // columns aligned.
            MyToolTip = new ToolTip();
            MyToolTip.FontFamily = new FontFamily("Courier New");
            MyToolTip.StaysOpen = true;
            MyRect.ToolTip = MyToolTip; // add tooltip to rectangle
            MyPolyPctGuest.ToolTip = MyToolTip;
            MyPolyPctHv.ToolTip = MyToolTip;
            MyPolyAvg.ToolTip = MyToolTip;
            MyPolyPctC1.ToolTip = MyToolTip;
            MyPolyPctC2.ToolTip = MyToolTip;
            MyPolyPctC3.ToolTip = MyToolTip;
            // ========================================================
            MyEdgeLeft = new Line();
            // The left edge is centred at x = 0.5, so its 1-unit stroke covers 0 to 1; the right
            // edge is centred on x = Width and the bottom edge on y = Height.
            MyEdgeLeft.X1 = EdgeWidth / 2;
            MyEdgeLeft.Y1 = 0;
            MyEdgeLeft.X2 = EdgeWidth / 2;
            MyEdgeLeft.Y2 = Height;
            MyEdgeLeft.StrokeThickness = EdgeWidth;
            MyEdgeLeft.Stroke = BrushProcEdge;
            MyEdgeRight = new Line();
            MyEdgeRight.X1 = Width;
            MyEdgeRight.Y1 = 0;
            MyEdgeRight.X2 = Width;
            MyEdgeRight.Y2 = Height;
            MyEdgeRight.StrokeThickness = EdgeWidth;
            MyEdgeRight.Stroke = BrushProcEdge;
            MyEdgeBottom = new Line();
            MyEdgeBottom.X1 = 0;
            MyEdgeBottom.Y1 = Height;
            MyEdgeBottom.X2 = Width;
            MyEdgeBottom.Y2 = Height;
            MyEdgeBottom.StrokeThickness = EdgeWidth;
            MyEdgeBottom.Stroke = BrushProcEdge;
            // ========================================================
            MyLabel = new Label();
            // Shows the processor id about 15% down the rectangle (14.85) and near the horizontal
            // centre (x = 45).
            MyLabel.Content = Number_ID.ToString();
            MyLabel.Foreground = BrushLabelFore;
            Canvas.SetTop(MyLabel, h * 0.15);
            Canvas.SetLeft(MyLabel, Width * 0.5 - 5);
            // ========================================================
            MyCanvas.Children.Add(MyRect);
            MyCanvas.Children.Add(MyPolyPctGuest);
            MyCanvas.Children.Add(MyPolyPctHv);
            MyCanvas.Children.Add(MyPolyAvg);
            MyCanvas.Children.Add(MyPolyPctC3);
            MyCanvas.Children.Add(MyPolyPctC2);
            MyCanvas.Children.Add(MyPolyPctC1);
            MyCanvas.Children.Add(MyEdgeLeft);
            MyCanvas.Children.Add(MyEdgeBottom);
            MyCanvas.Children.Add(MyEdgeRight);
            MyCanvas.Children.Add(MyLabel);
            // ValidPoints starts over together with the empty graphs.
            ValidPoints = 0;
        }
        // ========================================================
        public Canvas GetImage() {
            // Null until CreateImage has run.
            return MyCanvas;
        }
        // ========================================================
        public double GetX_Offset() {
            return X_Offset;
        }
        // ========================================================
        public double GetY_Offset() {
            return Y_Offset;
        }
        // ========================================================
        // options for the individual graphs
        public void SetViewMode(HLVP_DisplayTypes mode) {
            // Collapsed graphs are still updated by SetPcts, so a mode switch shows current
            // history at once; any mode other than the two named ones shows all six graphs.
            if (mode == HLVP_DisplayTypes.CPU_Display) {
                MyPolyPctGuest.Visibility = Visibility.Visible;
                MyPolyPctHv.Visibility = Visibility.Visible;
                MyPolyAvg.Visibility = Visibility.Visible;
                MyPolyPctC1.Visibility = Visibility.Collapsed;
                MyPolyPctC2.Visibility = Visibility.Collapsed;
                MyPolyPctC3.Visibility = Visibility.Collapsed;
            } else if (mode == HLVP_DisplayTypes.CNum_Display) {
                MyPolyPctGuest.Visibility = Visibility.Collapsed;
                MyPolyPctHv.Visibility = Visibility.Collapsed;
                MyPolyAvg.Visibility = Visibility.Collapsed;
                MyPolyPctC1.Visibility = Visibility.Visible;
                MyPolyPctC2.Visibility = Visibility.Visible;
                MyPolyPctC3.Visibility = Visibility.Visible;
            } else // all display types
            {
                MyPolyPctGuest.Visibility = Visibility.Visible;
                MyPolyPctHv.Visibility = Visibility.Visible;
                MyPolyAvg.Visibility = Visibility.Visible;
                MyPolyPctC1.Visibility = Visibility.Visible;
                MyPolyPctC2.Visibility = Visibility.Visible;
                MyPolyPctC3.Visibility = Visibility.Visible;
            }
        }
        // ========================================================
        // the graph itself
        public void SetPcts(Class_Data_CPUINFO info) {
            // The average slot starts at 0 and is filled below once the history has been summed.
            Class_Remember_CPU tempRem_CPU = new Class_Remember_CPU(info.Cpu_Pct_Guest, info.Cpu_Pct_Hypervisor, 0);
            Class_Remember_CNum tempRem_Cnum = new Class_Remember_CNum(info.Pct_C1Time, info.Pct_C2Time, info.Pct_C3Time, info.Pct_C1TimeVsTotal, info.Pct_C2TimeVsTotal, info.Pct_C3TimeVsTotal);
            double drawWidth, step, y;
            try {
                // Running average of total load, guest plus hypervisor, over the new sample and
                // every remembered one, summed before the new record is added, so it covers up to
                // PolyPoints + 1 samples; e.g. remembered totals 20 and 40 with a new 60 give (60
                // + 20 + 40) / 3 = 40.
                double accum = tempRem_CPU.c_Guest + tempRem_CPU.c_HV;
                foreach (Class_Remember_CPU curRCPU in List_Remember_CPU)
                    accum += curRCPU.c_Guest + curRCPU.c_HV;
                tempRem_CPU.c_CurAvg = accum / (List_Remember_CPU.Count + 1);
                List_Remember_CPU.Add(tempRem_CPU);
                if (List_Remember_CPU.Count > PolyPoints) // enough to fill display
                    List_Remember_CPU.RemoveAt(0);
                List_Remember_CNum.Add(tempRem_Cnum);
                if (List_Remember_CNum.Count > PolyPoints) // enough to fill display
                    List_Remember_CNum.RemoveAt(0);
            } catch { }
            // drawWidth is the drawable width inside the left and right edges: 100 - 2 * 1 = 98.
            drawWidth = Width - EdgeWidth * 2;
            step = drawWidth / PolyPoints;
            // 100% maps to y units: 99 here, the canvas height less the bottom edge.
            y = Height - EdgeWidth; // height of canvas
            // do polygons for the 2 graphs on the top, PctGuest and PctHV
            // ========
            try {
                // The guest polygon is given guest plus hypervisor, so it outlines the total, and
                // the hypervisor polygon drawn over it shows the hypervisor share at the bottom;
                // e.g. guest 30 and hypervisor 10 give 39.6 and 9.9 units.
                double p_hv_adj = tempRem_CPU.c_HV * y / 100;
                double p_gu_adj = (tempRem_CPU.c_Guest + tempRem_CPU.c_HV) * y / 100;
                // First call only: points go right base corner, left base corner, then data left
                // to right, so the polygon's implicit closing edge runs from the newest point down
                // to the right base corner.
                if (MyPolyPctGuest.Points.Count == 0) {
                    var newCGu = new PointCollection(PolyPoints + 2); // left beginning and end point
                    var newCHV = new PointCollection(PolyPoints + 2); // left beginning and end point
                    var newCAV = new PointCollection(PolyPoints);
                    var newRightPt = new Point(drawWidth, 0.001);
                    newCGu.Add(newRightPt);
                    newCHV.Add(newRightPt);
                    var newLeftPt = new Point(0, 0.001);
                    newCGu.Add(newLeftPt);
                    newCHV.Add(newLeftPt);
                    // 119 zero placeholders plus the two corners make 121 points; the first
                    // appended sample makes 122 = PolyPoints + 2, the steady size, so the shift
                    // below first runs on the second call.
                    for (int i = 0; i < PolyPoints - 1; i++) {
                        var adj_ha = new Point(i * step, 0);
                        newCGu.Add(adj_ha);
                        var adj_ho = new Point(i * step, 0);
                        newCHV.Add(adj_ho);
                    }
                    MyPolyPctGuest.Points = newCGu;
                    MyPolyPctHv.Points = newCHV;
                    MyPolyAvg.Points = newCAV;
                }
                if (MyPolyPctGuest.Points.Count >= PolyPoints + 2) {
                    // Shifting every data point left by one step and appending one at x = drawWidth
                    // keeps the newest sample at the right edge; with drawWidth = 98 and PolyPoints =
                    // 120 each step is about 0.817 units.
                    MyPolyPctGuest.Points.RemoveAt(2); // point #2 is the oldest data point, the first two are the base corners
                    MyPolyPctHv.Points.RemoveAt(2);
                    // Only the data points from index 2 on move; the base corners at indexes 0 and
                    // 1 stay fixed.
                    for (int j = 2; j < MyPolyPctGuest.Points.Count; j++) {
                        var adj_Element = new Point(MyPolyPctGuest.Points[j].X, MyPolyPctGuest.Points[j].Y);
                        adj_Element.X -= drawWidth / PolyPoints; // slide them to the left
                        MyPolyPctGuest.Points[j] = adj_Element;
                        var adj_Element_hv = new Point(MyPolyPctHv.Points[j].X, MyPolyPctHv.Points[j].Y);
                        adj_Element_hv.X -= drawWidth / PolyPoints;
                        MyPolyPctHv.Points[j] = adj_Element_hv;
                    }
                }
                // The average line has no base corners and starts empty, growing leftward from the
                // right edge; once it holds PolyPoints points, the oldest at index 0 is dropped
                // before the shift.
                if (MyPolyAvg.Points.Count >= PolyPoints && MyPolyAvg.Points.Count > 0)
                    MyPolyAvg.Points.RemoveAt(0);
                // slide the other points left
                for (int k = 0; k < MyPolyAvg.Points.Count; k++) {
                    var adj_Element = new Point(MyPolyAvg.Points[k].X, MyPolyAvg.Points[k].Y);
                    adj_Element.X -= drawWidth / PolyPoints; // slide them to the left
                    MyPolyAvg.Points[k] = adj_Element;
                }
                // Clamped to 0..y, then negated because WPF y grows downward; e.g. a 110% total
                // gives 108.9, clamped to 99, plotted at -99.
                double n_gu_l = NormalizeDouble(p_gu_adj, 0, y);
                var pt = new Point(drawWidth, -n_gu_l);
                MyPolyPctGuest.Points.Add(pt); // add right most point
                double n_hv_l = NormalizeDouble(p_hv_adj, 0, y);
                var pt2 = new Point(drawWidth, -n_hv_l);
                MyPolyPctHv.Points.Add(pt2); // add right most point
                double n_av_l = NormalizeDouble(tempRem_CPU.c_CurAvg * y / 100, 0, y);
                var pt3 = new Point(drawWidth, -n_av_l);
                MyPolyAvg.Points.Add(pt3); // add right most point
                if (ValidPoints < PolyPoints)
                    ValidPoints++;
            } catch { }
            // Cnum properties
            // ========
            // do the 3 individual % graphs stacked from the top of the canvas
            try {
                // C-state shares are added up so each band covers the ones before it: C3 alone, C2
                // plus C3, then C1 plus both; e.g. C3 10, C2 20 and C1 5 give 10, 30 and 35%, or
                // 9.9, 29.7 and 34.65 units with y = 99.
                double pct_c3 = info.Pct_C3TimeVsTotal;
                double pct_c2 = pct_c3 + info.Pct_C2TimeVsTotal;
                double pct_c1 = pct_c2 + info.Pct_C1TimeVsTotal;
                double c_c1_l = pct_c1 * y / 100; // normalize to the canvas
                double c_c2_l = pct_c2 * y / 100; // normalize to the canvas
                double c_c3_l = pct_c3 * y / 100; // normalize to the canvas
                // Built on the first call: two corners on the top line at -y, PolyPoints
                // placeholders just below it, and a closing point back at the top right,
                // PolyPoints + 3 = 123 points in all.
                if (MyPolyPctC1.Points.Count == 0) {
                    var newC1 = new PointCollection(PolyPoints + 3);
                    var newC2 = new PointCollection(PolyPoints + 3);
                    var newC3 = new PointCollection(PolyPoints + 3);
                    var newRightPt = new Point(drawWidth, -y);
                    newC1.Add(newRightPt);
                    newC2.Add(newRightPt);
                    newC3.Add(newRightPt);
                    var newLeftPt = new Point(0, -y); // x is 0, y is baseline
                    newC1.Add(newLeftPt);
                    newC2.Add(newLeftPt);
                    newC3.Add(newLeftPt);
                    for (int i = 0; i < PolyPoints; i++) {
                        var c1_p1 = new Point(i * step, -y + 0.001);
                        var c2_p1 = new Point(i * step, -y + 0.001);
                        var c3_p1 = new Point(i * step, -y + 0.001);
                        newC1.Add(c1_p1);
                        newC2.Add(c2_p1);
                        newC3.Add(c3_p1);
                    }
                    var finalPointBack = new Point(drawWidth, -y);
                    newC1.Add(finalPointBack);
                    newC2.Add(finalPointBack);
                    newC3.Add(finalPointBack);
                    MyPolyPctC1.Points = newC1;
                    MyPolyPctC2.Points = newC2;
                    MyPolyPctC3.Points = newC3;
                }
                // Trims the list to 122 points by removing the oldest data point and sliding the
                // rest left; in the steady state the list enters with 123 points and the loop runs
                // once.
                while (MyPolyPctC1.Points.Count >= PolyPoints + 3) {
                    // points #0-1 are the base corners, #2 is the oldest data point
                    MyPolyPctC1.Points.RemoveAt(2);
                    MyPolyPctC2.Points.RemoveAt(2);
                    MyPolyPctC3.Points.RemoveAt(2);
                    // The last point is the closing base point; it stays at x = drawWidth and must not
                    // be shifted.
                    for (int j = 2; j < MyPolyPctC1.Points.Count - 1; j++)
                    // the last point is the base point from the beginning
                    {
                        var adj_Element_C3 = new Point(MyPolyPctC3.Points[j].X, MyPolyPctC3.Points[j].Y);
                        adj_Element_C3.X -= drawWidth / PolyPoints; // slide them to the left
                        MyPolyPctC3.Points[j] = adj_Element_C3;
                        var adj_Element_C2 = new Point(MyPolyPctC2.Points[j].X, MyPolyPctC2.Points[j].Y);
                        adj_Element_C2.X -= drawWidth / PolyPoints; // slide them to the left
                        MyPolyPctC2.Points[j] = adj_Element_C2;
                        var adj_Element_C1 = new Point(MyPolyPctC1.Points[j].X, MyPolyPctC1.Points[j].Y);
                        adj_Element_C1.X -= drawWidth / PolyPoints; // slide them to the left
                        MyPolyPctC1.Points[j] = adj_Element_C1;
                    }
                }
                // After trimming the list has 122 points, so index PolyPoints + 1 = 121 is the
                // last one, the closing point; removing it, adding the new data point and
                // re-adding the closing point brings the count back to 123.
                MyPolyPctC1.Points.RemoveAt(PolyPoints + 1); // remove the closing base point, it is added again after the new data point
                MyPolyPctC2.Points.RemoveAt(PolyPoints + 1);
                MyPolyPctC3.Points.RemoveAt(PolyPoints + 1);
                double n_c1_l = NormalizeDouble(c_c1_l, 0, y);
                // Measured down from the top line at -y, so the C bands hang from the top edge
                // while the CPU graphs rise from the bottom.
                var c1_pt = new Point(drawWidth, -y + n_c1_l);
                MyPolyPctC1.Points.Add(c1_pt); // add right most point
                double n_c2_l = NormalizeDouble(c_c2_l, 0, y);
                var c2_pt = new Point(drawWidth, -y + n_c2_l);
                MyPolyPctC2.Points.Add(c2_pt); // add right most point
                double n_c3_l = NormalizeDouble(c_c3_l, 0, y);
                var c3_pt = new Point(drawWidth, -y + n_c3_l);
                MyPolyPctC3.Points.Add(c3_pt); // add right most point
                var x_pt = new Point(drawWidth, -y);
                MyPolyPctC1.Points.Add(x_pt);
                MyPolyPctC2.Points.Add(x_pt);
                MyPolyPctC3.Points.Add(x_pt);
            } catch { }
        }
        // ========================================================
        public void SetToolTip(Class_Data_CPUINFO info) {
            // Reads the average SetPcts stored for its latest sample, so SetPcts must come first;
            // with an empty history the index -1 throws, and the catch leaves the previous tooltip
            // text in place.
            try {
                double avgGT = List_Remember_CPU[List_Remember_CPU.Count - 1].c_CurAvg;
                string tempTT = "Guest  =" + ToPctInTenths(info.Cpu_Pct_Guest) + "\n" +
                                "HyperV =" + ToPctInTenths(info.Cpu_Pct_Hypervisor) + "\n" +
                                "Total  =" + ToPctInTenths(info.Cpu_Pct_Guest + info.Cpu_Pct_Hypervisor) + "\n" +
                                "AvgTot =" + ToPctInTenths(avgGT);
                // Any nonzero ParkingStatus counts as parked.
                if (info.ParkingStatus == 0) // active info
                    tempTT += "\nNot Currently Parked";
                else // parked at some level
                    tempTT += "\nCurrently Parked";
                // cnum info
                tempTT += "\nC1 Time % =" + ToPctInTenths(info.Pct_C1Time);
                tempTT += "\nC2 Time % =" + ToPctInTenths(info.Pct_C2Time);
                tempTT += "\nC3 Time % =" + ToPctInTenths(info.Pct_C3Time);
                // Rate counters are appended with default ToString formatting, not the percentage
                // format used above.
                tempTT += "\nContextSwitch/s     =" + info.ContextSwitchesPerSecond;
                tempTT += "\nC1 Trans/s          =" + info.C1TransitionsPersec;
                tempTT += "\nC2 Trans/s          =" + info.C2TransitionsPersec;
                tempTT += "\nC3 Trans/s          =" + info.C3TransitionsPersec;
                tempTT += "\nHardware Int/      s=" + info.HardwareInterruptsPerSecond;
                tempTT += "\nInterproc Recv Int/s=" + info.InterProcessorInteruptsPersec;
                tempTT += "\nInterproc Send Int/s=" + info.InterProcessorInteruptsSentPersec;
                tempTT += "\nHV Scheduler Int/s  =" + info.SchedulerInterruptsPersec;
                tempTT += "\nHV Timer Int/s      =" + info.TimerInterruptsPersec;
                tempTT += "\nTotal Interrupts/s  =" + info.TotalInterruptsPersec;
                MyToolTip.Content = tempTT;
                MyToolTip.StaysOpen = true;
            } catch { }
        }
        // ========================================================
        private double NormalizeDouble(double value, double Min, double Max) 
        {
            // Clamps into [Min, Max], checking Min first; e.g. -3 with 0..99 returns 0 and 120
            // returns 99.
            if (value < Min)
                return Min;
            if (value > Max)
                return Max;
            return value;
        }
        // ========================================================
        private string ToPctInTenths(double r) {
            // Two decimal places, then a percent sign, with the current culture's decimal
            // separator; e.g. 5 becomes 5.00% and 45.678 becomes 45.68%.
            return r.ToString("#0.00").PadLeft(4) + "%";
        }
    }
}
