/*
 * Builds one WPF canvas tile per virtual machine and keeps it current. The tile has a header band
 * with name, DNS name, state and processor count, a per-processor strip along the bottom, a
 * statistics label and a right-click menu of power actions. The owner first calls SetSizePosition,
 * which lays the tile out and builds the processor strip. It then calls UpdateDisplay with each
 * new Class_Data_VM snapshot, which recolours the tile, refills the texts and forwards the data to
 * an open details window. The menu handlers act on whichever snapshot arrived last, so
 * UpdateDisplay must run at least once before the menu is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HyperV_Mon
{
    public class Class_Visual_VM
    {
        private string Name;
        string DnsName = "";
        private int Num_Virtual_Processors = 0;
        /// <summary>
        /// Design size of the tile: the canvas is always laid out at 400 by 140 units, and any
        /// requested on-screen size is reached by scaling rather than by relayout.
        /// </summary>
        private double Height = 400;
        private double Width = 140;
        /// <summary>
        /// Requested on-screen size from SetSizePosition; divided by the design size it gives the
        /// scale factors of the layout transform.
        /// </summary>
        private double TransformHeight = 0;
        private double TransformWidth = 0;
        private double X_Offset = 0;
        private double Y_Offset = 0;
        /// <summary>
        /// Starts true so the first MakeNewProcList builds the processor strip.
        /// SetNum_Virtual_Processors sets it when the count really changes, and MakeNewProcList
        /// clears it after rebuilding.
        /// </summary>
        public bool proclistchange = true;
        /// <summary>
        /// Each entry owns a child canvas added to MyCanvas, so a rebuild must remove those
        /// children before the list is replaced, or stale strips stay drawn.
        /// </summary>
        private List<Class_Visual_RootLogicalProc> ProcList = new List<Class_Visual_RootLogicalProc>();
        private Canvas MyCanvas;
        private ContextMenu MyMenu;
        private Rectangle MyRect;
        /// <summary>
        /// Transparent band 65 units high behind the four header labels (tops 0, 15, 30, 45);
        /// UpdateDisplay fills it with the state colour.
        /// </summary>
        private Rectangle MyRect2;
        /// <summary>
        /// Grey lines anchored to the bottom and right edges; their lengths stay zero until
        /// SetSizePosition sets X2 and Y2 to the design size.
        /// </summary>
        private Line MyEdgeBottom;
        private Line MyEdgeRight;
        private Label MyLabel;
        private Label MyDns;
        private Label MyNumVP;
        private Label MyState;
        private Label MyStats;

        FontFamily ffC = new FontFamily();
        FontFamily ffT = new FontFamily();
        SolidColorBrush SCB_Canvas = Brushes.Cornsilk;
        SolidColorBrush SCB_white = new SolidColorBrush(Color.FromRgb(255,255,255));

        SolidColorBrush SCB_black = new SolidColorBrush(Color.FromRgb(0,0,0));
        SolidColorBrush SCB_darkblue = new SolidColorBrush(Color.FromRgb(0,0,64));
        SolidColorBrush SCB_darkred = new SolidColorBrush(Color.FromRgb(64,0,0));
        SolidColorBrush SCB_darkyellow = new SolidColorBrush(Color.FromRgb(64,64,0));
        SolidColorBrush SCB_darkgreen = new SolidColorBrush(Color.FromRgb(0,64,0));
        SolidColorBrush SCB_green = new SolidColorBrush(Color.FromRgb(0,128,0));

        /// <summary>
        /// Flag exposed through the three methods below for the caller's own bookkeeping; nothing
        /// in this class reads it.
        /// </summary>
        private bool updated = false;
        /// <summary>
        /// Latest snapshot passed to UpdateDisplay; the popup window, EnableMenus and every Execute
        /// handler read it, and it stays null until the first UpdateDisplay.
        /// </summary>
        private Class_Data_VM last_cdvm;

        /// <summary>
        /// Only the most recently opened details window is kept here and refreshed by
        /// UpdateDisplay.
        /// </summary>
        private Window_VMDetails MyPopupWindow;

        public Class_Visual_VM(string name, string dnsname, int num_vp)
        {
            // If the named font cannot be created, the default FontFamily is used, so the labels
            // below always get a usable family.
            try
            {
                ffC = new FontFamily("Courier New");
            }
            catch
            {
                ffC = new FontFamily();
            }
            try
            {
                ffT = new FontFamily("TimesNewRoman");
            }
            catch
            {
                ffT = new FontFamily();
            }
            Name = name;
            DnsName = dnsname;
            Num_Virtual_Processors = num_vp;
            Height = 400;
            Width = 140;
            TransformHeight = Height;
            TransformWidth = Width;
            MyCanvas = new Canvas();
            MyCanvas.Background = SCB_Canvas;
            MyMenu = new ContextMenu();
            // Right-button down refreshes which menu items are enabled from the latest state each
            // time the user right-clicks the tile.
            MyCanvas.MouseRightButtonDown += new MouseButtonEventHandler(EnableMenus);
            MenuItem m1 = new MenuItem();
            m1.Header = "Show Status Details Window";
            m1.Click += new RoutedEventHandler(ShowStatusDetail_ClickHandler);
            MyMenu.Items.Add(m1);
            // Disabled-looking separator at index 1. EnableMenus addresses the action items by
            // position 2 through 9, so the order of these Add calls must stay in step with those
            // indexes.
            MenuItem m2 = new MenuItem();
            m2.Header = "--------------------------";
            MyMenu.Items.Add(m2);
            MenuItem m10 = new MenuItem();
            m10.Header = "Start";
            m10.Click += new RoutedEventHandler(ExecuteStart_ClickHandler);
            MyMenu.Items.Add(m10);
            MenuItem m3 = new MenuItem();
            m3.Header = "Shutdown OS";
            m3.Click += new RoutedEventHandler(ExecuteShutdown_ClickHandler);
            MyMenu.Items.Add(m3);
            MenuItem m4 = new MenuItem();
            m4.Header = "Reset OS";
            m4.Click += new RoutedEventHandler(ExecuteReset_ClickHandler);
            MyMenu.Items.Add(m4);
            MenuItem m5 = new MenuItem();
            m5.Header = "Halt (Power Off)";
            m5.Click += new RoutedEventHandler(ExecuteHalt_ClickHandler);
            MyMenu.Items.Add(m5);
            MenuItem m6 = new MenuItem();
            m6.Header = "Pause VM";
            m6.Click += new RoutedEventHandler(ExecutePause_ClickHandler);
            MyMenu.Items.Add(m6);
            MenuItem m7 = new MenuItem();
            m7.Header = "Save VM";
            m7.Click += new RoutedEventHandler(ExecuteSave_ClickHandler);
            MyMenu.Items.Add(m7);
            MenuItem m8 = new MenuItem();
            m8.Header = "Resume";
            m8.Click += new RoutedEventHandler(ExecuteResume_ClickHandler);
            MyMenu.Items.Add(m8);
            MenuItem m9 = new MenuItem();
            m9.Header = "Snapshot";
            m9.Click += new RoutedEventHandler(ExecuteSnapshot_ClickHandler);
            MyMenu.Items.Add(m9);
            MyRect = new Rectangle();
            MyRect.Stroke = Brushes.Black;
            MyRect.Fill = SCB_Canvas;
            // Height 65 covers the header labels stacked from top 0 to 45, each about 15 units
            // tall; MyStats starts at 60, just inside the band's lower edge.
            MyRect2 = new Rectangle();
            MyRect2.Stroke = Brushes.Transparent;
            MyRect2.Fill = Brushes.Transparent;
            MyRect2.Height = 65;

            MyEdgeBottom = new Line();
            MyEdgeBottom.X1 = 0;
            MyEdgeBottom.Y1 = 0;
            MyEdgeBottom.X2 = 0;
            MyEdgeBottom.Y2 = 0;
            MyEdgeBottom.Stroke = Brushes.DarkGray;
            MyEdgeBottom.StrokeThickness = 3;
            // Anchoring to bottom and right keeps the lines on the far edges whatever their
            // length, giving the tile a shadowed border.
            Canvas.SetBottom(MyEdgeBottom, 0);
            MyEdgeRight = new Line();
            MyEdgeRight.X1 = 0;
            MyEdgeRight.Y1 = 0;
            MyEdgeRight.X2 = 0;
            MyEdgeRight.Y2 = 0;
            MyEdgeRight.Stroke = Brushes.DarkGray;
            MyEdgeRight.StrokeThickness = 3;
            Canvas.SetRight(MyEdgeRight, 0);

            MyLabel = new Label();
            MyLabel.FontWeight = FontWeights.Bold;
            MyLabel.HorizontalContentAlignment = HorizontalAlignment.Center;
            // Header labels are stacked 15 units apart and sized to the full design width in
            // SetSizePosition, so centred content lines up across the tile.
            Canvas.SetTop(MyLabel, 0);
            MyLabel.Content = Name;
            MyDns = new Label();
            MyDns.FontWeight = FontWeights.Bold;
            MyDns.HorizontalContentAlignment = HorizontalAlignment.Center;
            Canvas.SetTop(MyDns, 15);
            MyDns.Content = DnsName;
            if (ffT != null)
            {
                MyDns.FontFamily = ffT;
            }


            MyState = new Label();
            MyState.FontWeight = FontWeights.DemiBold;
            MyState.HorizontalContentAlignment = HorizontalAlignment.Center;
            Canvas.SetTop(MyState, 30);
            MyState.Content = "";
            if (ffC != null)
            {
                MyState.FontFamily = ffC;
            }

            MyNumVP = new Label();
            MyNumVP.HorizontalContentAlignment = HorizontalAlignment.Center;
            Canvas.SetTop(MyNumVP, 45);
            // Builds "1 Processor" for one, "4 Processors" for four, and an empty label for zero
            // or a negative count.
            if (Num_Virtual_Processors > 0)
            {
                MyNumVP.Content = Num_Virtual_Processors.ToString() + " Processor";
                if (Num_Virtual_Processors > 1)
                {
                    MyNumVP.Content = MyNumVP.Content + "s";
                }
            }
            else
            {
                MyNumVP.Content = "";
            }
            // Left-aligned multi-line statistics text in a fixed-width font, so the padded numbers
            // built in UpdateDisplay line up in columns.
            MyStats = new Label();
            MyStats.HorizontalContentAlignment = HorizontalAlignment.Left;
            Canvas.SetTop(MyStats, 60);
            MyStats.Content = "";
            if (ffC != null)
            {
                MyStats.FontFamily = ffC;
            }

            MyCanvas.ContextMenu = MyMenu;
            // Children added later draw on top, so the two rectangles go first as background and
            // the labels last; processor canvases appended later by MakeNewProcList draw over all
            // of these.
            MyCanvas.Children.Add(MyRect);
            MyCanvas.Children.Add(MyRect2);
            MyCanvas.Children.Add(MyEdgeBottom);
            MyCanvas.Children.Add(MyEdgeRight);
            MyCanvas.Children.Add(MyLabel);
            MyCanvas.Children.Add(MyDns);
            MyCanvas.Children.Add(MyNumVP);
            MyCanvas.Children.Add(MyState);
            MyCanvas.Children.Add(MyStats);
        }

        /// <summary>
        /// Replaces the shown DNS name at once; UpdateDisplay also overwrites it whenever the
        /// snapshot carries a different name.
        /// </summary>
        public void UpdateDnsName(string name)
        {
            DnsName = name;
            MyDns.Content = DnsName;
        }

        public Canvas GetImage()
        {
            return MyCanvas;
        }
        public string GetName()
        {
            return Name;
        }
        public void ClearUpdatedFlag()
        {
            this.updated = false;
        }
        public void SetUpdatedFlag()
        {
            this.updated = true;
        }
        public bool IsUpdatedFlag()
        {
            return this.updated;
        }
        /// <summary>
        /// Marks the strip for rebuild only when the count differs, then relabels the count. The
        /// strip itself changes only on the next MakeNewProcList call.
        /// </summary>
        public void SetNum_Virtual_Processors(int num_vp)
        {
            if (this.Num_Virtual_Processors != num_vp)
            {
                this.proclistchange = true;
            }
            this.Num_Virtual_Processors = num_vp;
            // Update drawing accordingly
            if (Num_Virtual_Processors > 0)
            {
                MyNumVP.Content = Num_Virtual_Processors.ToString() + " Processor";
                if (Num_Virtual_Processors > 1)
                {
                    MyNumVP.Content = MyNumVP.Content + "s";
                }
            }
            else
            {
                MyNumVP.Content = "";
            }
        }
        /// <summary>
        /// Rebuilds the processor strip only while proclistchange is set. Each processor gets a
        /// 64-unit-high canvas at 98% of the given height minus 64. Its width is an equal share of
        /// the width minus 2, with a 24-unit minimum and a 90% fill. For height 400, width 140 and
        /// 4 processors: Y = 392 - 64 = 328, share = 138 / 4 = 34.5, width 31.05, and X offsets 3,
        /// 37.5, 72 and 106.5.
        /// </summary>
        private void MakeNewProcList(double CnvHeight, double CnvWidth)
        {
            if (this.proclistchange)
            {
                Window1.DbgLog.WrtMsg(5, "Fixup " + this.DnsName + ": processor count was " + this.ProcList.Count().ToString() + " now " + this.Num_Virtual_Processors.ToString());
                // Even if new list is zero length, we need to
                // walk the old one and remove those entries from the canvas
                for (int i = 0; i < this.ProcList.Count; i++)
                {
                    MyCanvas.Children.Remove(this.ProcList[i].GetImage());
                }
                // A fresh list is used so no old entry can stay paired with a removed canvas.
                this.ProcList = new List<Class_Visual_RootLogicalProc>();
                for (int i = 0; i < Num_Virtual_Processors; i++)
                {
                    // Processors are numbered from 1 for display, while list indexes start at 0.
                    Class_Visual_RootLogicalProc CVRLO = new Class_Visual_RootLogicalProc(i + 1);
                    double lheight = 64;
                    CVRLO.SetHeight(lheight);
                    CVRLO.SetY_Offset(CnvHeight * 0.98 - lheight);
                    // If the canvas is shorter than about 130.6 units, the computed Y falls under
                    // 64 and a fixed 380 - 100 - 64 = 216 is used instead.
                    if (CVRLO.GetY_Offset() < lheight)
                    {
                        CVRLO.SetY_Offset(380 - 100 - lheight);
                    }
                    double LParWidth = ((CnvWidth - 2) / Num_Virtual_Processors);
                    // With many processors the share is raised to 24; for example, 8 processors in
                    // width 140 give 138 / 8 = 17.25, which becomes 24, drawn 21.6 wide at X 3,
                    // 27, 51 and so on.
                    if (LParWidth < 24)
                    {
                        LParWidth = 24;
                    }
                    CVRLO.SetWidth(LParWidth * 0.9);
                    CVRLO.SetX_Offset(LParWidth * i + 3);
                    CVRLO.CreateImage();
                    Canvas CVRLO_Canvas = CVRLO.GetImage();
                    Canvas.SetLeft(CVRLO_Canvas, CVRLO.GetX_Offset());
                    Canvas.SetTop(CVRLO_Canvas, CVRLO.GetY_Offset());
                    MyCanvas.Children.Add(CVRLO_Canvas);
                    this.ProcList.Add(CVRLO);
                }
            }
            // Cleared whether or not a rebuild ran, so repeated calls are cheap until the count
            // changes again.
            this.proclistchange = false;
        }
        /// <summary>
        /// Recomputes each strip entry's stored size and offsets from the canvas's rendered
        /// ActualWidth and ActualHeight, placing the bars at 90% of the height rather than the 98%
        /// that MakeNewProcList uses.
        /// </summary>
        public void Reposition_Drawing_VMLP()
        {
            double lheight = 64;
            for (int i = 0; i < this.ProcList.Count; i++)
            {
                double LParWidth = (MyCanvas.ActualWidth - 2) / this.ProcList.Count;
                ProcList[i].SetHeight(lheight);
                ProcList[i].SetWidth(LParWidth * 0.9);
                ProcList[i].SetY_Offset(MyCanvas.ActualHeight * 0.9 - lheight);
                ProcList[i].SetX_Offset(LParWidth * i + 3);
            }
        }
        /// <summary>
        /// Lays the canvas out at its fixed design size, positions it on the parent canvas, and
        /// scales it to the requested size. Width is capped at the design width, so the tile can
        /// shrink horizontally but never stretch, while height scales freely. For height 200 and
        /// width 100 the scale is 100/140 ≈ 0.714 by 200/400 = 0.5; for width 300 the horizontal
        /// scale is 1.
        /// </summary>
        public void SetSizePosition(double height, double width, double Y, double X)
        {
            TransformHeight = height;
            if (width < Width)
            {
                TransformWidth = width;
            }
            else
            {
                TransformWidth = Width;
            }
            X_Offset = X;
            Y_Offset = Y;
            MyCanvas.Height = Height;
            MyCanvas.Width = Width;
            Canvas.SetTop(MyCanvas, Y_Offset);
            Canvas.SetLeft(MyCanvas, X_Offset);
            // LayoutTransform is applied before layout, so the parent sees the scaled size and
            // neighbouring tiles position against it.
            MyCanvas.LayoutTransform = new ScaleTransform(TransformWidth / Width, TransformHeight / Height);
            MyEdgeBottom.X2 = Width;
            MyEdgeRight.Y2 = Height;
            MyRect.Height = Height;
            MyRect.Width = Width;
            MyRect2.Width = Width;
            MyLabel.Width = Width;
            MyDns.Width = Width;
            MyNumVP.Width = Width;
            MyState.Width = Width;
            MyStats.Width = Width;

            // Check that there are the proper # of processors in the list
            MakeNewProcList(Height, Width);
        }

        /// <summary>
        /// Folds one snapshot into the tile. It syncs the DNS name and the processor strip, sums
        /// the per-processor counters, picks colours from the enabled state, and builds the
        /// statistics text block by block (uptime, CPU, memory, disk, network). It then writes the
        /// state label, the statistics label and its tooltip. Errors inside are logged rather than
        /// thrown, and any open details window is refreshed last.
        /// </summary>
        public void UpdateDisplay(Class_Data_VM cdvm)
        {
            // Stored before any parsing so the menu and popup see this snapshot even if the rest
            // of the update fails.
            last_cdvm = cdvm;
            // Update Dns Name if the data is updated
            if (!this.DnsName.Equals(cdvm.c_Dns_Name))
            {
                this.DnsName = cdvm.c_Dns_Name;
                MyDns.Content = this.DnsName;
            }

            try
            {
                UInt64 cum_hc = 0;
                UInt64 cum_io = 0;
                UInt64 cum_lswhc = 0;
                UInt64 cum_tpi = 0;
                double cum_guest = 0;
                double cum_hyperv = 0;

                // Update display contents for this VM (canvas)

                // First the processors (should already have been setup)
                // Note this could be an empty list
                if (cdvm.c_Proc_List != null)
                {
                    try
                    {
                        // A processor count that differs from the strip triggers a rebuild.
                        // SetNum_Virtual_Processors must run first, because it raises the flag
                        // that lets MakeNewProcList act.
                        if (cdvm.c_Proc_List.Count != this.ProcList.Count())
                        {
                            this.SetNum_Virtual_Processors(cdvm.c_Proc_List.Count);
                            MakeNewProcList(this.MyCanvas.Height, this.MyCanvas.Width);
                        }

                        // Then update the per-processor visuals
                        for (int i = 0; i < cdvm.c_Proc_List.Count; i++)
                        {
                            // ProcList is indexed in step with the snapshot's list, which the
                            // rebuild above keeps the same length.
                            cum_guest = cum_guest + cdvm.c_Proc_List[i].Cpu_Pct_Guest;
                            cum_hyperv = cum_hyperv + cdvm.c_Proc_List[i].Cpu_Pct_Hypervisor;
                            this.ProcList[i].SetPcts(cdvm.c_Proc_List[i].Cpu_Pct_Guest, cdvm.c_Proc_List[i].Cpu_Pct_Hypervisor);

                            cum_hc = cum_hc + cdvm.c_Proc_List[i].HypercallsPersec;
                            cum_io = cum_io + cdvm.c_Proc_List[i].IOInstructionsPersec;
                            cum_lswhc = cum_lswhc + cdvm.c_Proc_List[i].LongSpinWaitHypercallsPersec;
                            cum_tpi = cum_tpi + cdvm.c_Proc_List[i].TotalInterceptsPersec;
                        }
                    }
                    catch
                    {
                        // A failure here skips only the processor part; the state, colours and
                        // other statistics below are still updated.
                        Window1.DbgLog.WrtMsg(1, "UpdateDisplay Err in ProcDisplay");
                    }
                }

                string tmp_stats = "";
                if (cdvm.C_VirtInfo != null)
                {
                    if (cdvm.C_VirtInfo.OnTimeInMilliseconds != 0)
                    {
                        // Milliseconds times 10000 gives 100-nanosecond ticks for TimeSpan; for
                        // example, 90061000 ms shows as "1.01:01:01". A zero uptime adds no line.
                        tmp_stats = tmp_stats + (new TimeSpan((long)(cdvm.C_VirtInfo.OnTimeInMilliseconds) * 10000)).ToString() + "\n";
                    }
                }
                string tmp_state = cdvm.C_ComputerSystem.EnabledState.ToString() + "\n";

                // Set background colors based on state
                SolidColorBrush tSCB_Canvas = SCB_Canvas;
                SolidColorBrush tSCB_Font = SCB_black;
                // The outer cases fill the header band with a dark colour and use white text.
                // Values not listed fall to the inner switch, which keeps the plain background and
                // signals the state through text colour only.
                switch (cdvm.C_ComputerSystem.EnabledState)
                {
                    case HV_EnabledStates.Unknown:
                        tSCB_Canvas = SCB_darkyellow;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.Running:
                        tSCB_Canvas = SCB_green;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.Resuming:
                        tSCB_Canvas = SCB_darkgreen;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.Disabled:
                        tSCB_Canvas = SCB_darkred;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.ShuttingDown:
                        tSCB_Canvas = SCB_darkblue;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.NotApplicable:
                        tSCB_Canvas = SCB_darkyellow;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.Saved:
                        tSCB_Canvas = SCB_darkyellow;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.InTest:
                        tSCB_Canvas = SCB_darkyellow;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.Deferred:
                        tSCB_Canvas = SCB_darkyellow;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.Paused:
                    case HV_EnabledStates.Pausing:
                        tSCB_Canvas = SCB_darkblue;
                        tSCB_Font = SCB_white;
                        break;
                    case HV_EnabledStates.Starting:
                        tSCB_Canvas = SCB_darkgreen;
                        tSCB_Font = SCB_white;
                        break;
                    default:
                        // The host's extended states, from 0x8000 up, colour the text and keep the
                        // plain background.
                        switch (cdvm.C_ComputerSystem.EnabledState)
                        {
                            case HV_EnabledStates.Pauseing:
                                tSCB_Font = SCB_black;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                            case HV_EnabledStates.Suspended:
                                tSCB_Font = SCB_black;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                            case HV_EnabledStates.Starting2:
                                tSCB_Font = SCB_darkblue;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                            case HV_EnabledStates.Snapshotting:
                                tSCB_Font = SCB_darkyellow;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                            case HV_EnabledStates.Saving:
                                tSCB_Font = SCB_darkblue;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                            case HV_EnabledStates.Stopping:
                                tSCB_Font = SCB_darkblue;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                            case HV_EnabledStates.Pausing:
                                tSCB_Font = SCB_darkblue;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                            case HV_EnabledStates.Resuming:
                                tSCB_Font = SCB_darkblue;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                            default:
                                tSCB_Font = SCB_darkyellow;
                                tSCB_Canvas = SCB_Canvas;
                                break;
                        }
                        break;
                }
                // Only the header band and its four labels are recoloured; the statistics label
                // keeps its own colour.
                MyRect2.Fill = tSCB_Canvas;
                MyLabel.Foreground = tSCB_Font;
                MyDns.Foreground = tSCB_Font;
                MyState.Foreground = tSCB_Font;
                MyNumVP.Foreground = tSCB_Font;

                // Calculate Cpu usage
                if ((cdvm.c_Proc_List != null) && (cdvm.c_Proc_List.Count != 0))
                {
                    tmp_stats = tmp_stats + "CPU:\n" +
                        " TotUsed=" +
                        ToPctInTenths((cum_guest + cum_hyperv) / cdvm.c_Proc_List.Count) +
                        "\n" +
                        " Guest=  " +
                        ToPctInTenths(cum_guest / cdvm.c_Proc_List.Count) +
                        "\n" +
                        " HvOh=   " +
                        ToPctInTenths(cum_hyperv / cdvm.c_Proc_List.Count) +
                        "\n";
                }

                // Now for memory
                tmp_stats = tmp_stats + "MEMORY:\n";
                // Records whether any memory source produced a line, so the block shows "Not
                // available" rather than staying empty.
                bool haveMem = false;

                // First if configuration file tells us dynamic memory is enabled for this VM
                try
                {
                    // Shows the reservation-to-limit range and weight only when the configuration
                    // reports dynamic memory. Any exception, such as a missing VirtInfo object, is
                    // swallowed, and only this line is skipped.
                    if ((cdvm.C_VirtInfo.InstanceName.Length > 0) && (cdvm.C_VirtInfo.DynamicMemoryEnabled))
                    {
                        tmp_stats = tmp_stats + " " +
                        cdvm.C_VirtInfo.Reservation.ToString() +
                        " to " +
                        cdvm.C_VirtInfo.Limit.ToString() +
                        "MB\n Weight=" +
                        cdvm.C_VirtInfo.Weight.ToString() +
                        "\n";
                        haveMem = true;
                    }
                }
                catch
                {
                }

                if (cdvm.c_Memory != null)
                {
                    // With valid counter data the installed size prints as "Present" or "Install"
                    // depending on installvalid, followed by available memory and pages read per
                    // second. If only installvalid is set, just "Present" prints.
                    if (cdvm.c_Memory.datavalid)
                    {
                        if (cdvm.c_Memory.installvalid)
                        {
                            // Bytes are divided by 1024 * 1024 and padded to four characters; for
                            // example, 2147483648 bytes prints as "2048MB".
                            tmp_stats = tmp_stats + " Present=" +
                            (cdvm.c_Memory.Memory_Installed / (1024 * 1024)).ToString("D").PadLeft(4) +
                            "MB\n";
                        }
                        else
                        {
                            tmp_stats = tmp_stats + " Install=" +
                            (cdvm.c_Memory.Memory_Installed / (1024 * 1024)).ToString("D").PadLeft(4) +
                            "MB\n";
                        }
                        tmp_stats = tmp_stats + " Avail =" +
                            (cdvm.c_Memory.Memory_Avail / (1024 * 1024)).ToString("D").PadLeft(4) +
                            "MB\n" +
                            " PgIn/S=" +
                            (cdvm.c_Memory.Memory_PagesInputPerSec).ToString("D").PadLeft(4) +
                            "P/s\n";
                        haveMem = true;
                    }
                    else if (cdvm.c_Memory.installvalid)
                    {
                        tmp_stats = tmp_stats + " Present=" +
                        (cdvm.c_Memory.Memory_Installed / (1024 * 1024)).ToString("D").PadLeft(4) +
                        "MB\n";
                        haveMem = true;
                    }
                }

                // Guest-side dynamic memory figures are appended only when the query reported a
                // valid result.
                if ((cdvm.C_DynMemory != null) && (cdvm.C_DynMemory.bIsResultValid))
                {
                    tmp_stats = tmp_stats + " GuestSees=" +
                        (cdvm.C_DynMemory.GuestVisiblePhysicalMemory).ToString("D").PadLeft(4) +
                        "MB\n";
                    tmp_stats = tmp_stats + " GuestUse=" +
                        (cdvm.C_DynMemory.PhysicalMemory).ToString("D").PadLeft(4) +
                        "MB\n";
                    tmp_stats = tmp_stats + " Pressure=" +
                        (cdvm.C_DynMemory.CurrentPressure).ToString("D").PadLeft(4) +
                        "\n";
                    haveMem = true;
                }
                if (!haveMem)
                {
                    tmp_stats = tmp_stats + " Not available\n";
                }

                // Now for Disk I/O
                tmp_stats = tmp_stats + "Disk I/O:\n";
                // Average Disk Latency
                tmp_stats = tmp_stats + " Latency=" +
                    (cdvm.C_Class_Data_MSVM_Metrics.AverageDiskLatencyMicroseconds/1000).ToString() +
                    " ms\n";
                // Disk IOPS
                tmp_stats = tmp_stats + " IOPS   =" +
                    (cdvm.C_Class_Data_MSVM_Metrics.NormalizedDiskThroughputIOPS).ToString() +
                    "\n";

                // Network Info
                if (cdvm.C_GuestNetworkAdapterConfigurations != null)
                {
                    // Rates are summed across all guest adapters so the tile shows one receive and
                    // one send total. The IPsec offload sums are collected but not printed here.
                    UInt64 cum_Rx_bps = 0;
                    UInt64 cum_Tx_bps = 0;
                    UInt64 cum_Ipsec_Rx_bps = 0;
                    UInt64 cum_Ipsec_tx_bps = 0;
                    foreach (var gcfg in cdvm.C_GuestNetworkAdapterConfigurations)
                    {
                        cum_Rx_bps += gcfg.BytesReceivedPersec;
                        cum_Tx_bps += gcfg.BytesSentPersec;
                        cum_Ipsec_Rx_bps += gcfg.IPsecoffloadBytesReceivePersec;
                        cum_Ipsec_tx_bps += gcfg.IPsecoffloadBytesSentPersec;
                    }
                    tmp_stats = tmp_stats + "TCP/IP:\n";
                    tmp_stats = tmp_stats + " Rx=" + this.FormatKMGps(cum_Rx_bps) + "\n";
                    tmp_stats = tmp_stats + " Tx=" + this.FormatKMGps(cum_Tx_bps) + "\n";
                }

                // Done walking the data in cdvm, now update controls with data
                MyState.Content = tmp_state;
                MyStats.Content = tmp_stats;

                // Update Tool Tip for Stats data
                MyStats.ToolTip =
                    this.DnsName +
                    "\n" +
                    tmp_stats +
                    "\nDetails:\n" +
                    "  HCalls/Sec         " + cum_hc.ToString() + "\n" +
                    "  IOIns/Sec          " + cum_io.ToString() + "\n" +
                    "  LongSpinWaitH/Sec  " + cum_lswhc.ToString() + "\n" +
                    "  TotalIntercepts/S  " + cum_tpi.ToString() + "\n";

            }
            catch (Exception eUpdateDisplay)
            { 
                // Any failure in the update is logged at level 1 and swallowed, so one bad
                // snapshot does not stop later refreshes.
                Window1.DbgLog.WrtMsg(1, "Err: {VM}UpdateDisplay: " + eUpdateDisplay.Message);
            }
            // Update Details Window if there is one
            if (this.MyPopupWindow != null)
                this.MyPopupWindow.UpdateDisplay(last_cdvm);
        }

        // Menu / Execute
        public void ShowStatusDetail_ClickHandler(object sender, RoutedEventArgs e)
        {
            // Looks the VM up by name in the global list; the popup-active flag is set only when a
            // match is found, but the window opens with the index either way.
            int index = Window1.FindCVMIndex(this.Name);
            if (index >= 0)
            {
                Window1.CD_VMs.c_CD_VMs[index].isPopupActive = true;
            }
            // Each click opens a new window and replaces the stored reference, so only the newest
            // window keeps receiving UpdateDisplay refreshes.
            this.MyPopupWindow = new Window_VMDetails(index);
            this.MyPopupWindow.UpdateDisplay(last_cdvm);
            this.MyPopupWindow.Show();
        }

        public void EnableMenus(object sender, RoutedEventArgs e)
        {
            // Enables only the actions that make sense for the latest known state. Disabled allows
            // Start and Snapshot; Running allows everything except Start and Resume; Saved allows
            // Start and Snapshot; Paused allows Reboot, Power Off, Save and Resume. Reads
            // last_cdvm, so a snapshot must have arrived before the first right-click.
            switch (last_cdvm.C_ComputerSystem.EnabledState)
            {
                case HV_EnabledStates.Disabled:
                    ((MenuItem)MyMenu.Items[2]).IsEnabled = true;   // Start
                    ((MenuItem)MyMenu.Items[3]).IsEnabled = false;  // OS Shutdown
                    ((MenuItem)MyMenu.Items[4]).IsEnabled = false;  // Reboot
                    ((MenuItem)MyMenu.Items[5]).IsEnabled = false;  // Hard Power Off
                    ((MenuItem)MyMenu.Items[6]).IsEnabled = false;  // Pause
                    ((MenuItem)MyMenu.Items[7]).IsEnabled = false;  // Save
                    ((MenuItem)MyMenu.Items[8]).IsEnabled = false;  // Resume
                    ((MenuItem)MyMenu.Items[9]).IsEnabled = true;   // Snapshot
                    break;
                case HV_EnabledStates.Running:
                    ((MenuItem)MyMenu.Items[2]).IsEnabled = false;  // Start
                    ((MenuItem)MyMenu.Items[3]).IsEnabled = true;   // OS Shutdown
                    ((MenuItem)MyMenu.Items[4]).IsEnabled = true;   // Reboot
                    ((MenuItem)MyMenu.Items[5]).IsEnabled = true;   // Hard Power Off
                    ((MenuItem)MyMenu.Items[6]).IsEnabled = true;   // Pause
                    ((MenuItem)MyMenu.Items[7]).IsEnabled = true;   // Save
                    ((MenuItem)MyMenu.Items[8]).IsEnabled = false;  // Resume
                    ((MenuItem)MyMenu.Items[9]).IsEnabled = true;   // Snapshot
                    break;
                case HV_EnabledStates.Saved:
                    ((MenuItem)MyMenu.Items[2]).IsEnabled = true;   // Start
                    ((MenuItem)MyMenu.Items[3]).IsEnabled = false;  // OS Shutdown
                    ((MenuItem)MyMenu.Items[4]).IsEnabled = false;  // Reboot
                    ((MenuItem)MyMenu.Items[5]).IsEnabled = false;  // Hard Power Off
                    ((MenuItem)MyMenu.Items[6]).IsEnabled = false;  // Pause
                    ((MenuItem)MyMenu.Items[7]).IsEnabled = false;  // Save
                    ((MenuItem)MyMenu.Items[8]).IsEnabled = false;  // Resume
                    ((MenuItem)MyMenu.Items[9]).IsEnabled = true;   // Snapshot
                    break;

                case HV_EnabledStates.Paused:
                    ((MenuItem)MyMenu.Items[2]).IsEnabled = false;  // Start
                    ((MenuItem)MyMenu.Items[3]).IsEnabled = false;  // OS Shutdown
                    ((MenuItem)MyMenu.Items[4]).IsEnabled = true;   // Reboot
                    ((MenuItem)MyMenu.Items[5]).IsEnabled = true;   // Hard Power Off
                    ((MenuItem)MyMenu.Items[6]).IsEnabled = false;  // Pause
                    ((MenuItem)MyMenu.Items[7]).IsEnabled = true;   // Save
                    ((MenuItem)MyMenu.Items[8]).IsEnabled = true;   // Resume
                    ((MenuItem)MyMenu.Items[9]).IsEnabled = false;  // Snapshot
                    break;

                // Any other state, including transitional ones, disables every action.
                default:
                    ((MenuItem)MyMenu.Items[2]).IsEnabled = false;  // Start
                    ((MenuItem)MyMenu.Items[3]).IsEnabled = false;  // OS Shutdown
                    ((MenuItem)MyMenu.Items[4]).IsEnabled = false;  // Reboot
                    ((MenuItem)MyMenu.Items[5]).IsEnabled = false;  // Hard Power Off
                    ((MenuItem)MyMenu.Items[6]).IsEnabled = false;  // Pause
                    ((MenuItem)MyMenu.Items[7]).IsEnabled = false;  // Save
                    ((MenuItem)MyMenu.Items[8]).IsEnabled = false;  // Resume
                    ((MenuItem)MyMenu.Items[9]).IsEnabled = false;  // Snapshot
                    break;
            }
        }

        /// <summary>
        /// Start and Resume both request the Enabled state; the menu differs only in which states
        /// each item is enabled for.
        /// </summary>
        public void ExecuteStart_ClickHandler(object sender, RoutedEventArgs e)
        {
            this.last_cdvm.Execute_ChangeState(HV_RequestedStates.Enabled);
        }
        public void ExecuteShutdown_ClickHandler(object sender, RoutedEventArgs e)
        {
            this.last_cdvm.Execute_Shutdown();
        }
        public void ExecuteReset_ClickHandler(object sender, RoutedEventArgs e)
        {
            this.last_cdvm.Execute_ChangeState(HV_RequestedStates.Reset);
        }
        public void ExecuteHalt_ClickHandler(object sender, RoutedEventArgs e)
        {
            this.last_cdvm.Execute_ChangeState(HV_RequestedStates.Disabled);
        }
        public void ExecutePause_ClickHandler(object sender, RoutedEventArgs e)
        {
            // Pause is requested as Quiesce, and Save as Suspended.
            this.last_cdvm.Execute_ChangeState(HV_RequestedStates.Quiesce);
        }
        public void ExecuteSave_ClickHandler(object sender, RoutedEventArgs e)
        {
            this.last_cdvm.Execute_ChangeState(HV_RequestedStates.Suspended);
        }
        public void ExecuteResume_ClickHandler(object sender, RoutedEventArgs e)
        {
            this.last_cdvm.Execute_ChangeState(HV_RequestedStates.Enabled);
        }
        public void ExecuteSnapshot_ClickHandler(object sender, RoutedEventArgs e)
        {
            this.last_cdvm.Execute_TakeSnapshot();
        }



        // UTILITY FUNCTIONS

        private double NormalizeDouble(double value, double Min, double Max)
        {
            if (value < Min)
            {
                return Min;
            }
            if (value > Max)
            {
                return Max;
            }
            return value;
        }

        /// <summary>
        /// Formats with two decimal places and a percent sign; for example, 5.5 gives "5.50%" and
        /// 0.123 gives "0.12%".
        /// </summary>
        private string ToPctInTenths(double r)
        {
            return r.ToString("#0.00").PadLeft(4) + "%";
        }

        private string FormatKMGps(UInt64 value)
        {
            return this.FormatKMG(value) + " bps";
        }
        /// <summary>
        /// Splits a value into base-1024 groups (giga, mega, kilo, units), each printed as three
        /// digits and joined by commas. Once a group has printed, every lower group prints, with
        /// "000" when empty. Values up to 1024 print as a plain number. For example, 500 gives
        /// "500", 1024 gives "1024", 1500 gives "001,476", and 1048581 gives "001,000,005".
        /// </summary>
        private string FormatKMG(UInt64 value)
        {
            string Fvalue = "";
            UInt64 rvalue = value;
            UInt64 evalued;
            UInt64 gig = (1024 * 1024 * 1024);
            UInt64 meg = (1024 * 1024);
            UInt64 kil = (1024);
            // Thresholds are strict greater-than, so a value exactly equal to a unit is handled by
            // the next lower group.
            if (rvalue > gig)
            {
                evalued = rvalue / gig;
                rvalue = rvalue - evalued * gig;
                Fvalue = Fvalue + evalued.ToString("D3") + ",";
            }
            else if (Fvalue.Length > 0)
            {
                Fvalue = Fvalue + "000,";
            }
            if (rvalue > meg)
            {
                evalued = rvalue / meg;
                rvalue = rvalue - evalued * meg;
                Fvalue = Fvalue + evalued.ToString("D3") + ",";
            }
            else if (Fvalue.Length > 0)
            {
                Fvalue = Fvalue + "000,";
            }
            if (rvalue > kil)
            {
                evalued = rvalue / kil;
                rvalue = rvalue - evalued * kil;
                Fvalue = Fvalue + evalued.ToString("D3") + ",";
            }
            else if (Fvalue.Length > 0)
            {
                Fvalue = Fvalue + "000,";
            }
            if (Fvalue.Length > 0)
            {
                Fvalue = Fvalue + rvalue.ToString("D3");
            }
            else
            {
                Fvalue = Fvalue + rvalue.ToString();
            }
            return Fvalue;
        }

    }
}
