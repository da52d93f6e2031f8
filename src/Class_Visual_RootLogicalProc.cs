using System; // basic, DateTime
using System.Collections.Generic; // main
using System.Linq; // main
using System.Text; // main
using System.Windows; // Point
using System.Windows.Controls; // Label, canvas
using System.Windows.Media; // brushes
using System.Windows.Shapes; // rectangle
using System.Windows.Media.Animation; // later moved to grapher class

namespace HyperV_Mon
{
	// project: Hyper-V Task Manager
	// file: Class_Visual_RootLogProc.cs
	//
	// iterations:
	// 3.17.9.16: first effort

	class Class_Visual_RootLogicalProc
	{
		// global variables
		private int Number_ID;
		private double Height, Width;
		private double TransHeight, TransWidth;
		private double X_Offset, Y_Offset;

		private Canvas MyCanvas;
		private Rectangle MyRect;
		private Polygon MyPolyPctHv; // performing all hv management
		private Polygon MyPolyPctGuest; // performing all guest
		private Polyline MyPolyAvg;

		private Label MyLabel;

		private Line MyEdgeLeft;
		private Line MyEdgeBottom;
		private Line MyEdgeRight;

		private double EdgeWidth = 1;
		private double Inset = 1;

		private int PolyPoints = 120; // points in the polypctguest
		public int ValidPoints;

		// brushes
		private SolidColorBrush BrushCanvasBackground = new SolidColorBrush (Color.FromRgb (0, 0, 0));
		private SolidColorBrush BrushProcBackground = new SolidColorBrush (Color.FromRgb (0, 5, 0));
		private Brush BrushProcEdge = Brushes.SlateBlue;            
		private SolidColorBrush BrushHvFill = new SolidColorBrush (Color.FromRgb (0, 96, 0));
		private SolidColorBrush BrushGuestFill = new SolidColorBrush (Color.FromRgb (0, 160, 0));
		private SolidColorBrush BrushLabelFore = new SolidColorBrush (Color.FromRgb (255, 128, 255));
		private SolidColorBrush BrushPolyGuestStroke = new SolidColorBrush (Color.FromRgb (48, 176, 48));
		private SolidColorBrush BrushPolyHvStroke = new SolidColorBrush (Color.FromRgb (32, 112, 32));
		private SolidColorBrush BrushLineAvgTotal = new SolidColorBrush (Color.FromArgb (192, 32, 32, 255));

		private List<Class_Remember_CPU> List_Remember_CPU = new List<Class_Remember_CPU>(); 

		/// <summary>
		/// Logical canvas is fixed at 100x100; on-screen size comes only from the ScaleTransform.
		/// Graphs are spaced 74 apart horizontally, so id 0 starts at 74 and id 2 at 222.
		/// </summary>
		public Class_Visual_RootLogicalProc(int id)
		{
			Number_ID = id;
			Height = 100;
            Width = 100;
            TransHeight = 100;
            TransWidth = 100;

			X_Offset = 74 * (id+1);
			Y_Offset = 20;
		}

		// start area of setters******************************
		public void SetHeight(double h)
		{
			// Before CreateImage the canvas is null, so the size is only stored and applied when
			// the canvas is built.
			TransHeight = h;
			if (MyCanvas != null)
				MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width, TransHeight / Height);
		}
        public void SetWidth(double w)
		{
			TransWidth = w;
			if (MyCanvas != null)
				MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width, TransHeight / Height);
		}

		public void SetX_Offset(double x)
		{
			X_Offset = x;
		}
		public void SetY_Offset(double y)
		{
			Y_Offset = y;
		}
		// end area of setters********************************

		// start area of creators******************************
		
		public void CreateImage()
        {
			// Call once before SetPcts; SetPcts dereferences the shapes built here and would fail
			// silently inside its catch blocks otherwise.
			MyCanvas = new Canvas();
			MyCanvas.Height = Height;
			MyCanvas.Width = Width;
			MyCanvas.Background = BrushCanvasBackground;
			MyCanvas.LayoutTransform = new ScaleTransform(TransWidth / Width, TransHeight / Height);

			// create proc rectangle
			double MyWidth = Width - 2 * EdgeWidth;
			// Only the bottom edge is subtracted because there is no top edge line.
			double MyHeight = Height - EdgeWidth;
			
			MyRect = new Rectangle();
            MyRect.Height = MyHeight;
            MyRect.Width = MyWidth;
			MyRect.Fill = BrushProcBackground;
			Canvas.SetLeft(MyRect, EdgeWidth);
			
			// create the List_Remember, which will holed the history of CPUpct to enable the demonstration happen
			List_Remember_CPU = new List<Class_Remember_CPU>();

			// create the polygondynamic used by both total
			MyPolyPctGuest = new Polygon();
			MyPolyPctGuest.Fill = BrushGuestFill;
			MyPolyPctGuest.Stroke = BrushPolyGuestStroke;
			MyPolyPctGuest.HorizontalAlignment = HorizontalAlignment.Left;
			Canvas.SetBottom(MyPolyPctGuest, 0);
			Canvas.SetLeft(MyPolyPctGuest, EdgeWidth + Inset);
			// Z order guest 7, hv 8, average 9 puts the smaller hv area over the guest area and
			// the average line on top.
			Panel.SetZIndex(MyPolyPctGuest, 7);
			
			// create the polygondynamic hv
			MyPolyPctHv = new Polygon();
			MyPolyPctHv.Fill = BrushHvFill;
			MyPolyPctHv.Stroke = BrushPolyHvStroke;
			MyPolyPctHv.HorizontalAlignment = HorizontalAlignment.Left;
			Canvas.SetBottom(MyPolyPctHv, 0);
			Canvas.SetLeft(MyPolyPctHv, EdgeWidth + Inset);
			Panel.SetZIndex(MyPolyPctHv, 8);
			
			
			// create the polyline avacode
			MyPolyAvg = new Polyline();
			MyPolyAvg.Stroke = BrushLineAvgTotal;
			MyPolyAvg.StrokeThickness = 2;
			Canvas.SetBottom(MyPolyAvg, 0);
			Canvas.SetLeft(MyPolyAvg, EdgeWidth + Inset);
			Panel.SetZIndex(MyPolyAvg, 9);

			// create the lines
			MyEdgeLeft = new Line();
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
			
			MyLabel = new Label();
			MyLabel.Content = Number_ID.ToString();
			MyLabel.Foreground = BrushLabelFore;
			Canvas.SetTop(MyLabel, MyHeight * 0.15);
			Canvas.SetLeft(MyLabel, Width * 0.5 - 5);
			
			// put them on the canvas
			MyCanvas.Children.Add(MyRect);
			MyCanvas.Children.Add(MyPolyPctGuest);
			MyCanvas.Children.Add(MyPolyPctHv);
			MyCanvas.Children.Add(MyPolyAvg);
			MyCanvas.Children.Add(MyEdgeLeft);
			MyCanvas.Children.Add(MyEdgeBottom);
			MyCanvas.Children.Add(MyEdgeRight);
			MyCanvas.Children.Add(MyLabel);

			// Rebuilding the image resets the history count, and List_Remember_CPU was also
			// recreated above.
			ValidPoints = 0;

		}
		// end area of creators********************************

		// start area of getters*******************************
		public Canvas GetImage()
		{
			return MyCanvas;
		}
		
		public double GetX_Offset()
		{
			return X_Offset;
		}
		public double GetY_Offset()
		{
			return Y_Offset;
		}
		// end area of getters*********************************

		public void SetPcts(double Guest, double Hv)
		{
			// put this process's pcts into a List to average out for the avacode

			Class_Remember_CPU remember = new Class_Remember_CPU(Guest, Hv, 0);

			try
			{
				// The average covers the new sample plus up to PolyPoints stored ones, taken
				// before trimming, so it spans up to 121 samples. With stored totals 20 and 40 and
				// a new total 30, the average is 90 / 3 = 30.
				double tot = remember.c_Guest + remember.c_HV;

				foreach (Class_Remember_CPU item in List_Remember_CPU)
				{
					tot+= (item.c_Guest + item.c_HV);
				}
				remember.c_CurAvg = tot / (List_Remember_CPU.Count + 1);

				List_Remember_CPU.Add(remember);
					
				// Keeps at most PolyPoints (120) samples by dropping the oldest.
				if (List_Remember_CPU.Count > PolyPoints)
				{
					List_Remember_CPU.RemoveAt(0);
				}
			}
			catch { }

			//
			// start here with polygon shifting
			//
			// first 120 sec of application you fill polypoin
			// once you accumulate 120 points, rotate first point off
			//      so you move, X_axis -= Width / 120
			// Normalize following to scalepoints: to 100
			//      Y_hv = DataPts[1]._hv.in_Pct
			//      Y_Guest = DataPts[1]._Guest.in_Pct
			// Add two points to render points
			//      B_point = (X_axis = 250.0, Y_axis = 0.0)
			//      L_point = (X_axis = 0.0, Y_axis = 0.0)            
			//      add Y_hv + Y_Guest data point
			//      Y_HV + Y_Guest data point
			//      Y_HV data point
			// now... revert to normalized values for g_hv and g_guest

			try
			{
				// figure out poly data pts
				double CanvasWidth = Width - (Inset + EdgeWidth) * 2;
				// 100 - (1+1)*2 = 96 wide, so each of the 120 samples is 0.8 units apart.
				double PolyPtWidth = CanvasWidth / PolyPoints;
				double CanvasHeight = Height - (Inset + EdgeWidth) * 2;
				double BottomOffset = Inset + EdgeWidth;

				double rem_hv = remember.c_HV * CanvasHeight / 100;
				// Guest area is stacked on hv, so its height is guest plus hv. At 30% guest and
				// 10% hv with height 96, the top is at 40 * 96 / 100 = 38.4.
				double rem_guest = (remember.c_Guest + remember.c_HV) * CanvasHeight / 100;

				// If the polypointcollections are empty, create one with some normalized stuff
				//      add in the three extra data points
				if (MyPolyPctGuest.Points.Count == 0)
				{
					// Layout is index 0 bottom-right corner, index 1 bottom-left corner, then data
					// points left to right. The corners sit 0.001 above the zero baseline.
					PointCollection points_Guest = new PointCollection(PolyPoints + 2);
					// add B point
					points_Guest.Add(new Point(CanvasWidth, -BottomOffset + .001));
					// add L point
					points_Guest.Add(new Point(0.0, -BottomOffset + .001));
					// add 1 plus back points
					for (int i = 0; i < PolyPoints - 1; i++)
					{
						// Pre-fills 119 zero samples so the graph scrolls at full width from the
						// first tick.
						points_Guest.Add(new Point(i * PolyPtWidth, -BottomOffset));
					}

					PointCollection points_Hv = new PointCollection(PolyPoints + 2);
					// add B point
					points_Hv.Add(new Point(CanvasWidth, -BottomOffset + .001));
					// add L point
					points_Hv.Add(new Point(0.0, -BottomOffset + .001));
					// add 1 plus back points
					for (int i = 0; i < PolyPoints - 1; i++)
					{
						points_Hv.Add(new Point(i * PolyPtWidth, -BottomOffset));
					}
					
					PointCollection points_Avg = new PointCollection(PolyPoints);

					MyPolyPctGuest.Points = points_Guest;
					MyPolyPctHv.Points = points_Hv;
					MyPolyAvg.Points = points_Avg;
					
				}
				// delete collection, insert new point

				if (MyPolyPctGuest.Points.Count >= PolyPoints + 2)
				{
					// remove the 2nd data pt
					MyPolyPctGuest.Points.RemoveAt(2);
					MyPolyPctHv.Points.RemoveAt(2);
					// update the X_axis by Width / 120 on all 120 points

					for (int i = 2; i < MyPolyPctGuest.Points.Count; i++)
					{
						Point MyPt = new Point(MyPolyPctGuest.Points[i].X, MyPolyPctGuest.Points[i].Y);
						MyPt.X -= CanvasWidth / PolyPoints;
						MyPolyPctGuest.Points[i] = MyPt;

						MyPt = new Point(MyPolyPctHv.Points[i].X, MyPolyPctHv.Points[i].Y);
						MyPt.X -= CanvasWidth / PolyPoints;
						MyPolyPctHv.Points[i] = MyPt;
					}
				}
	
					
				if (MyPolyAvg.Points.Count >= PolyPoints )
				{
					if (MyPolyAvg.Points.Count > 0)
						MyPolyAvg.Points.RemoveAt(0);
				}
				// The average line has no pre-fill. It grows from the right edge and is capped at
				// PolyPoints points once it is full.
				for (int i = 0;i < MyPolyAvg.Points.Count;i++)
				{
					Point MyPt = new Point(MyPolyAvg.Points[i].X, MyPolyAvg.Points[i].Y);
					MyPt.X -= CanvasWidth / PolyPoints;
					MyPolyAvg.Points[i] = MyPt;
				}

				// add the new datapoint
				double NewGuest = NormalizeDouble(rem_guest, 0.0, CanvasHeight);
				// Y grows downward and the polygons are bottom-anchored, so higher load means a
				// more negative Y. Values are clamped to 0..CanvasHeight, so totals above 100%
				// flatten at the top.
				Point NewPtGuest = new Point(CanvasWidth, -BottomOffset - NewGuest);
				MyPolyPctGuest.Points.Add(NewPtGuest);

				double NewHv = NormalizeDouble(rem_hv, 0.0, CanvasHeight);
				Point NewPtHv = new Point(CanvasWidth, -BottomOffset - NewHv);
				MyPolyPctHv.Points.Add(NewPtHv);

				double NewAvgTot = NormalizeDouble(remember.c_CurAvg * CanvasHeight / 100, 0.0, CanvasHeight);
				Point NewPtAvg = new Point(CanvasWidth, -BottomOffset - NewAvgTot);
				MyPolyAvg.Points.Add(NewPtAvg);

				// ValidPoints counts real samples up to 120; it is not reset when old samples
				// scroll off.
				if (ValidPoints < PolyPoints)
				{
					ValidPoints++;
				}

			}
			catch { }
	

			// now set the tooltips for host and vm
			try
			{
				double CurrentAvg = remember.c_CurAvg;

				// The tooltip shows the raw, unclamped inputs and the unrounded average.
				string sScreenTxt = "Guest=" + Guest.ToString() + "%" + "\nHyperV=" + Hv.ToString() + "%" + "\nTotal=" + (Guest + Hv).ToString() + "%" + "\nAvgTot=" + CurrentAvg.ToString() + "%";

				this.MyRect.ToolTip = sScreenTxt;
				this.MyPolyPctGuest.ToolTip = sScreenTxt;
				this.MyPolyPctHv.ToolTip = sScreenTxt;
			}
			catch { }
		}

		private double NormalizeDouble(double value, double Min, double Max)
		{
			if (value < Min)
				return Min;
			if (value > Max)
				return Max;
			return value;
		}
	}
}
