/*
 * Draws one logical processor's recent CPU usage as a small scrolling chart on a WPF Canvas. The
 * constructor sets an ID and a default placement. CreateImage builds a fixed 100x100 canvas with a
 * background, border lines, an ID label and three empty plot shapes, and GetImage hands that
 * canvas out. CreateImage must run before SetPcts; otherwise the shapes are null, SetPcts' drawing
 * steps throw inside their empty catch blocks, and nothing is plotted. Each SetPcts call stores a
 * guest/hypervisor sample in a rolling list, computes a running average, scrolls the plotted
 * points left one slot and appends the new values at the right edge. SetHeight and SetWidth
 * rescale the whole canvas through its layout transform instead of resizing its children.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HyperV_Mon
{
    class Class_Visual_LogicalProc
    {
        /// <summary>
        /// Shown as the text of the label in the middle of the chart.
        /// </summary>
        private int Number_ID;
        /// <summary>
        /// Height and Width are the canvas's own drawing size; every coordinate below is computed
        /// in these units.
        /// </summary>
        private double Height;
        private double Width;
        /// <summary>
        /// TransHeight and TransWidth are the on-screen size; divided by Height and Width they give
        /// the scale factors, so 50 over 100 gives a scale of 0.5.
        /// </summary>
        private double TransHeight;
        private double TransWidth;
        /// <summary>
        /// The offsets are only stored here and read back through the getters; this class does not
        /// use them to place anything itself.
        /// </summary>
        private double X_Offset;
        private double Y_Offset;

        /// <summary>
        /// Border stroke thickness, also subtracted from the plot area so the shapes stay inside
        /// the border.
        /// </summary>
        private double EdgeWidth = 1.0;
        private double Inset = 1.0;    // Inset the visualization of the Cpu's by this value, makes it easier to see in some cases
        /// <summary>
        /// Sets both the length of the sample window and the horizontal spacing of the plotted
        /// points.
        /// </summary>
        private int PolyPoints = 60;  // sixty, looks nice...
        private SolidColorBrush BrushCanvasBackground = new SolidColorBrush(Color.FromRgb(0,0,0));
        private SolidColorBrush BrushProcBackground = new SolidColorBrush(Color.FromRgb(0,5,0));
        private Brush BrushProcEdge = Brushes.SlateBlue;
        private SolidColorBrush BrushHvFill = new SolidColorBrush(Color.FromRgb(0,96,0));
        private SolidColorBrush BrushGuestFill = new SolidColorBrush(Color.FromRgb(0,160,0));
        private SolidColorBrush BrushLabelFore = new SolidColorBrush(Color.FromRgb(255,128,255));
        private SolidColorBrush BrushPolyGuestStroke = new SolidColorBrush(Color.FromRgb(48,176,48));
        private SolidColorBrush BrushPolyHvStroke = new SolidColorBrush(Color.FromRgb(32,112,32));
        private SolidColorBrush BrushLineAvgTotal = new SolidColorBrush(Color.FromArgb(192,32,32,255));
        
        private Canvas MyCanvas;
        private Rectangle MyRect;
        private Polygon MyPolyPctHv;
        private Polygon MyPolyPctGuest;
        private Polyline MyPolyAvg;
        private Label MyLabel;
        private Line MyEdgeLeft;
        private Line MyEdgeBottom;
        private Line MyEdgeRight;
        private int ValidPoints;       // for to remember how many datums collected to the canvas

        // to remember avg usage of cpu
        private List<Class_Remember_CPU> List_Remember_CPU =
            new List<Class_Remember_CPU>();

        /// <summary>
        /// The default X offset spaces charts 74 units apart by ID, so id 0 gives 74 and id 2 gives
        /// 222.
        /// </summary>
        public Class_Visual_LogicalProc(int id)
        {
            Number_ID = id;
            Height = 100;
            Width = 100;
            TransHeight = 100;
            TransWidth = 100;
            X_Offset = (74 * (id + 1));
            Y_Offset = 20;
        }


        /// <summary>
        /// If the canvas already exists, the scale is rebuilt at once; otherwise CreateImage
        /// applies the stored size when it builds the canvas.
        /// </summary>
        public void SetHeight(double h)
        {
            TransHeight = h;
            if (MyCanvas != null)
            {
                MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width,
                    TransHeight / Height);
            }
        }

        public void SetWidth(double w)
        {
            TransWidth = w;
            if (MyCanvas != null)
            {
                MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width,
                    TransHeight / Height);
            }

        }

        public void SetX_Offset(double x)
        {
            this.X_Offset = x;
        }

        public void SetY_Offset(double y)
        {
            this.Y_Offset = y;
        }

        /// <summary>
        /// Calling this again builds a new canvas and empties the sample history, so earlier plot
        /// data is discarded.
        /// </summary>
        public void CreateImage()
        {
            // https://stackoverflow.com/questions/300374/is-there-a-simple-way-to-resize-wpf-width-and-height-proportionally-preserving

            MyCanvas = new Canvas();
            MyCanvas.Height = Height;
            MyCanvas.Width = Width;
            MyCanvas.Background = BrushCanvasBackground;

            // resize the canvas as a whole
            MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width,
                TransHeight / Height);

            // adjust for line thickness
            double w = Width - (2.0 * EdgeWidth);
            // Only one edge width comes off the height because there is no top border line.
            double h = Height - EdgeWidth;

            MyRect = new Rectangle();
            MyRect.Height = h;
            MyRect.Width = w;
            MyRect.Fill = BrushProcBackground;
            // Starts the background one unit in, just right of the left border stroke.
            Canvas.SetLeft(MyRect, EdgeWidth);

            List_Remember_CPU = new List<Class_Remember_CPU>();

            MyPolyPctGuest = new Polygon();
            MyPolyPctGuest.Fill = BrushGuestFill;
            MyPolyPctGuest.Stroke = BrushPolyGuestStroke;
            MyPolyPctGuest.HorizontalAlignment =
                System.Windows.HorizontalAlignment.Left;
            // Each plot shape is anchored to the canvas bottom and inset from the left. Its points
            // use negative Y values, so larger percentages plot higher, because WPF's Y axis grows
            // downward.
            Canvas.SetBottom(MyPolyPctGuest, EdgeWidth + Inset);
            Canvas.SetLeft(MyPolyPctGuest, EdgeWidth + Inset);
            // The HV polygon (8) sits above the guest polygon (7). The guest polygon is drawn at
            // the guest+HV total, so only the guest share shows above the HV area. The average
            // line (9) is on top.
            Panel.SetZIndex(MyPolyPctGuest, 7);

            MyPolyPctHv = new Polygon();
            MyPolyPctHv.Fill =BrushHvFill;
            MyPolyPctHv.Stroke = BrushPolyHvStroke;
            MyPolyPctHv.HorizontalAlignment =
                System.Windows.HorizontalAlignment.Left;
            Canvas.SetBottom(MyPolyPctHv, EdgeWidth + Inset);
            Canvas.SetLeft(MyPolyPctHv, EdgeWidth + Inset);
            Panel.SetZIndex(MyPolyPctHv, 8);

            MyPolyAvg = new Polyline();
            MyPolyAvg.Stroke = BrushLineAvgTotal;
            MyPolyAvg.StrokeThickness = 2;
            Canvas.SetBottom(MyPolyAvg, EdgeWidth + Inset);
            Canvas.SetLeft(MyPolyAvg, EdgeWidth + Inset);
            Panel.SetZIndex(MyPolyAvg, 9);

            MyEdgeLeft = new Line();
            // At x = 0.5 with a thickness of 1, the stroke covers x from 0 to 1, inside the
            // canvas.
            MyEdgeLeft.X1 = EdgeWidth / 2.0; MyEdgeLeft.Y1 = 0;
            MyEdgeLeft.X2 = EdgeWidth / 2.0; MyEdgeLeft.Y2 = Height;
            MyEdgeLeft.StrokeThickness = EdgeWidth;
            MyEdgeLeft.Stroke = BrushProcEdge;

            MyEdgeRight = new Line();
            MyEdgeRight.X1 = Width; MyEdgeRight.Y1 = 0;
            MyEdgeRight.X2 = Width; MyEdgeRight.Y2 = Height;
            MyEdgeRight.StrokeThickness = EdgeWidth;
            MyEdgeRight.Stroke = BrushProcEdge;

            MyEdgeBottom = new Line();
            MyEdgeBottom.X1 = 0; MyEdgeBottom.Y1 = Height - EdgeWidth;
            MyEdgeBottom.X2 = Width; MyEdgeBottom.Y2 = Height - EdgeWidth;
            MyEdgeBottom.StrokeThickness = EdgeWidth;
            MyEdgeBottom.Stroke = BrushProcEdge;

            MyLabel = new Label();
            MyLabel.Content = this.Number_ID.ToString();
            MyLabel.Foreground = BrushLabelFore;
            // With h = 99 the label sits 14.85 units down and about the middle across (45).
            Canvas.SetTop(MyLabel, h * 0.15);
            Canvas.SetLeft(MyLabel, (Width * 0.5) - 5);

            MyCanvas.Children.Add(MyRect);

            MyCanvas.Children.Add(MyPolyPctGuest);
            MyCanvas.Children.Add(MyPolyPctHv);
            MyCanvas.Children.Add(MyPolyAvg);
            MyCanvas.Children.Add(MyEdgeLeft);
            MyCanvas.Children.Add(MyEdgeBottom);
            MyCanvas.Children.Add(MyEdgeRight);
            MyCanvas.Children.Add(MyLabel);

            ValidPoints = 0;  // no data yet
        }

        public Canvas GetImage()
        {
            return (MyCanvas);
        }

        public double GetX_Offset()
        {
            return (X_Offset);
        }

        public double GetY_Offset()
        {
            return (Y_Offset);
        }

        public void SetPcts(int Guest, int Hv)
        {
            // adding this value to the old ones
            Class_Remember_CPU cpu = new Class_Remember_CPU(Guest, Hv, 0);

            try
            {
                // The first try block holds the averaging; if it fails, the sample is not stored
                // and c_CurAvg keeps the value the constructor gave it.
                double totalCpu = cpu.c_Guest + cpu.c_HV;

                foreach (Class_Remember_CPU cprcpu in List_Remember_CPU)
                {
                    totalCpu += cprcpu.c_Guest + cprcpu.c_HV;
                }

                // Average of guest+HV totals over the stored samples plus this one. For example,
                // stored totals 30 and 50 with a new 40 give 120 / 3 = 40.
                cpu.c_CurAvg = totalCpu / (List_Remember_CPU.Count + 1);

                List_Remember_CPU.Add(cpu);

                // The cap is applied after the average, so a full window averages 60 stored
                // samples plus the new one, 61 in all.
                if (List_Remember_CPU.Count > this.PolyPoints)
                    List_Remember_CPU.RemoveAt(0);
            }
            catch
            { }


            try
            {
                double used = cpu.c_Guest + cpu.c_HV;
                // Percentages map onto 98 units of height, so Guest 30 and Hv 10 give yh = 9.8 and
                // yg = 39.2.
                double yh = (Height - Inset - EdgeWidth) * cpu.c_HV / 100.0;
                double yg = (Height - Inset - EdgeWidth) * used / 100.0;
                // Usable width 100 - 2 - 2 = 96, giving slots of 96 / 60 = 1.6 units.
                double w1 = Width - (Inset * 2) - (EdgeWidth * 2);
                double wleft = w1 / PolyPoints;

                // create polylines/polyns if not existing
                if (MyPolyPctGuest.Points.Count == 0)
                {
                    // Both polygons start with two base points along the bottom, from right to
                    // left, so the data points that follow run left to right and the shape closes
                    // back to the base.
                    PointCollection pghv = new PointCollection(PolyPoints + 2);
                    PointCollection pall = new PointCollection(PolyPoints + 2);
                    PointCollection pavg = new PointCollection(PolyPoints);

                    Point p1 = new Point(w1, 0.01);
                    pghv.Add(p1); pall.Add(p1);
                    // straight line needed, so
                    p1 = new Point(0, 0.01);
                    pghv.Add(p1); pall.Add(p1);

                    // Adds 59 flat points, for 61 in all. The first sample then brings the count
                    // to 62 without any shift, and every later sample hits the shift branch below.
                    for (int i = 0; i < (PolyPoints - 1); i++)
                    {
                        // create a flatline
                        Point p = new Point(i * wleft, 0);
                        pghv.Add(p);
                        pall.Add(p);
                    }

                    MyPolyPctGuest.Points = pghv;
                    MyPolyPctHv.Points = pall;
                    MyPolyAvg.Points = pavg;
                }

                // move items over and limit number of points to our polyline
                if (MyPolyPctGuest.Points.Count >= (PolyPoints + 2))
                {
                    // Index 2 is the oldest data point because indexes 0 and 1 are the base
                    // points. The shift loop starts at 2 for the same reason, leaving the base
                    // fixed while every data point moves one 1.6-unit slot left.
                    MyPolyPctGuest.Points.RemoveAt(2);
                    MyPolyPctHv.Points.RemoveAt(2);
                    for (int i = 2; i < MyPolyPctGuest.Points.Count; i++)
                    {
                        Point pnt = new Point(MyPolyPctGuest.Points[i].X,
                            MyPolyPctGuest.Points[i].Y);
                        pnt.X -= w1 / PolyPoints;
                        MyPolyPctGuest.Points[i] = pnt;

                        pnt = new Point(MyPolyPctHv.Points[i].X, MyPolyPctHv.Points[i].Y);
                        pnt.X -= w1 / PolyPoints;
                        MyPolyPctHv.Points[i] = pnt;
                    }
                }

                // The average line has no base points, so its oldest point is index 0 and it holds
                // at most PolyPoints points.
                if (MyPolyAvg.Points.Count >= PolyPoints && MyPolyAvg.Points.Count > 0)
                    MyPolyAvg.Points.RemoveAt(0);

                for (int i = 0; i < (MyPolyAvg.Points.Count); i++)
                {

                    Point xavg = new Point(MyPolyAvg.Points[i].X,
                        MyPolyAvg.Points[i].Y);
                    xavg.X -= w1 / PolyPoints;
                    MyPolyAvg.Points[i] = xavg;
                }

                // New values always go in at the right edge, x = w1.
                Point p2 = new Point(w1, 0 - yg);
                MyPolyPctGuest.Points.Add(p2);

                Point p3 = new Point(w1, 0 - yh);
                MyPolyPctHv.Points.Add(p3);

                // Unlike the polygons, the average is not scaled by 98/100, so an average of 40
                // plots 40 units up.
                Point p4 = new Point(w1, 0.0 - cpu.c_CurAvg);
                MyPolyAvg.Points.Add(p4);

                // Capped at PolyPoints, matching the sample window.
                if (ValidPoints < PolyPoints)
                    ValidPoints++;
            }
            catch
            {
                // do nothing, but who cares
            }

            try
            {
                // show what we have in tool tip..
                double AvgTot = cpu.c_CurAvg;

                // The tooltip shows the raw integer inputs and the unrounded average, and it is
                // set on the background and both polygons but not on the average line.
                string strtt = "Guest="  +  Guest.ToString() +
                    "%\nHyperV=" + Hv.ToString() + 
                    "%\nTotal=" + (Guest + Hv).ToString() +
                    "%\nAvgTot=" + AvgTot.ToString() +
                    "%";

                MyRect.ToolTip = strtt;
                MyPolyPctGuest.ToolTip = strtt;
                MyPolyPctHv.ToolTip = strtt;
            }
            catch
            {
                // do nothing but stop fault
            }
        }
    }
}
