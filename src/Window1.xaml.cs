namespace HyperV_Mon {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Linq;
	using System.Management;
	using System.Net;
	using System.Threading;
	using System.Timers;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Threading;
	using Microsoft.Win32;
	
	
	/// <summary>
	/// Interaction logic for Window1.xaml
	/// </summary>
	
	public partial class Window1 : Window {
		
		public static Int32 TimeIntervalmSec=1000;				// how often to refresh
		private Int32 DebugLevel;
		public static HV_Debug DbgLog=null;
		public String WMI_ConnectName;
		public String WMI_Hostname="localhost";			// for remote, set this to the remote server name
		public Int32 TimerInitialmSec=10;		// initial freq for timer interrupts
		public Boolean UseScrollBars=true;
		private static Boolean is_initialized=false;
		public static Boolean has_ever_contacted=false;
		public static Int32 bad_contact_count=0;
		private Int32 FG_TimerBaseDebugLevel=5;
		private static Int32 BG_DebugBaseLevel=2;
		public static HLVP_DisplayTypes HLVP_DisplayMode=HLVP_DisplayTypes.Both_Display;
		
		// registry location of the saved settings
		private const String REG_USER_KEY="HKEY_CURRENT_USER\\Software\\LorroTia\\HyperV_Mon";
		private const String REG_LAST_HOST="LastHostName";
		private const String REG_LAST_TIMER_MS="LastPollingTimeout";
		private const String REG_LAST_DEBUG_LEVEL="LastDebugLevel";
		private const String REG_LAST_SCROLL="UseScrollers";
		private const Int32 MIN_TIMER_MS=500;
		// layout of the root virtual processors
		private const Double MARGIN_BOTTOM_Hypervisor_RVP=10;
		private const Double MIN_HEIGHT_RVP=48;
		private const Double VERTICAL_SCROLLBAR_WIDTH=20;
		
		private List<Class_Visual_HVLogicalProc> My_LPs;
		private List<Class_Visual_RootLogicalProc> My_RVPs;
		// store away widgets in user data
		private static List<Class_Visual_VM> My_VMs;
		
		private Class_Data_Hardware CD_Hardware;
		private static Class_Data_Hv CD_Hv;
		private static Class_Data_Root CD_Root;
		public static Class_Data_VMs CD_VMs;
		private DispatcherTimer dt;
		private DispatcherTimer dt_Init;
		
		// fonts
		private FontFamily FontNina;

		private double KnownHeight;
		private double KnownWidth;
		
		// About dialog
		private AboutLPGraphs AboutDialog;
		
		private static Semaphore sem_HV=new Semaphore(1,1);
		private static Semaphore sem_Root=new Semaphore(1,1);
		private static Semaphore sem_VMs=new Semaphore(1,1);		// user also need to protect the list separately
		// Background collect thread Stufs
		private Semaphore BG_sem=new Semaphore(0,1);
		public static object bgtimerlock=new object();
		private BackgroundWorker BackgroundWorker;
		private static System.Timers.Timer BG_dt;
		
		private Double FIXED_VM_WIDTH=140;
		
		/// <summary>
		/// Builds the window, loads the saved settings, opens the log and starts the first WMI
		/// collection. The first display happens on a short timer tick rather than here in the
		/// constructor.
		/// </summary>
		public Window1 () {
			InitializeComponent();
			try  {
				FontNina=new FontFamily("Nina");
			}
			catch{
				FontNina=new FontFamily();
			}
			
			// The lower row starts at 100 so that layout code reading its ActualHeight has a
			// nonzero value.
			SP_MAIN.RowDefinitions[2].Height = new  System.Windows.GridLength(100);		// set initial to something.

			// Hostname defaults to this machine so that a missing registry value falls back to
			// local monitoring.
			WMI_Hostname = System.Net.Dns.GetHostName();
			// Must run before the log is created, because the debug level passed to HV_Debug comes
			// from the registry.
			ImportConfigFromRegistry();		// note order is important - local must be determined first
			DbgLog=new HV_Debug("HyperV_Mon.log",DebugLevel);
			// setup scrollbars
			if (UseScrollBars) {
				SV_VMs.HorizontalScrollBarVisibility=ScrollBarVisibility.Visible;
			} else {
				SV_VMs.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
			}
			// This will set up the timer to discover all the static info and then timer every "TimerInitialmSec" until the first success for a quick boot
			// it will also set up every "TimeIntervalmSec" for normal running for reasonable update frequency
			Initialize_A_HVMON();
			
			Closed+=new System.EventHandler(Window1_Closing);
		}
		
		/// <summary>
		/// On closing, make sure to stop the timer
		/// </summary>
		private void Window1_Closing(Object sender, System.EventArgs e) {
			DbgLog.WrtMsg(1,"EXITING HyperV_Mon");
			try {
				if (AboutDialog!=null) {
					AboutDialog=null;
				}
			}
			catch {}
			try {
				dt.Stop();
			}
			catch{}
			CD_VMs.Cleanup();				// release the wmi resources used in VMs
		}
		
		
		/// <summary>
		/// Builds the data collectors for WMI_Hostname and reads the static WMI information, then
		/// arms the one-shot timer that draws it. Called at startup and again after every host
		/// change, so it recreates the visual lists too.
		/// </summary>
		private void Initialize_A_HVMON() {
			DbgLog.WrtMsg(5,"Initialize_A_HVMON()START");
			// Initialize the WMI connection
			if (WMI_Hostname.Equals(System.Net.Dns.GetHostName()))  		// Local to this machine
				WMI_ConnectName="root\\CIMV2";
			else
				WMI_ConnectName="\\\\"+WMI_Hostname+"\\root\\CIMV2";
			CD_Hardware = new Class_Data_Hardware(WMI_Hostname);
			CD_Hv = new Class_Data_Hv(WMI_Hostname);
			CD_Root = new Class_Data_Root(WMI_Hostname);			// includes Processor and memory subsystem of root
			// The VM collector is given the polling interval because its per-second rates are
			// computed over that interval.
			CD_VMs = new Class_Data_VMs(WMI_Hostname,TimeIntervalmSec);			// need the sample interval for accuracy
			// because changing to remote, invalidate old gfx and reset semaphores
			My_RVPs=new List<Class_Visual_RootLogicalProc>();
			My_VMs=new List<Class_Visual_VM>();
			// COLLECT INFORMATION
			CD_Hardware.GetWmiInfo();
			CD_Hv.GetWmiInfo();
			// The root collector is also primed with the interval so that the first volatile read
			// can compute rates.
			CD_Root.GetWmiInfo(TimeIntervalmSec);
			Start_InitialTimer();
			DbgLog.WrtMsg(5,"Initialize_A_HVMON()END");
		}
		
		/// <summary>
		/// Clean up any state so can do a clean rerun
		/// </summary>
		private void Teardown_A_HVMON() {
			Foreground_Teardown_BackgroundWorker();
			DbgLog.WrtMsg(5,"Teardown_A_HVMON()START");
			// The one-shot timer may not have fired yet when the host changes quickly.
			dt_Init.Stop();		// in case is still running
			// DetermineStatics starts a new display timer after the rebuild.
			if (dt!=null) dt.Stop();
			RemoveHardware();
			DbgLog.WrtMsg(10,"Teardown_A_HVMON()Hardware_Removed");
			RemoveHv_Volitile_LPs();
			DbgLog.WrtMsg(10,"Teardown_A_HVMON()Volitile_LPs_Removed");
			RemoveRVPs();
			DbgLog.WrtMsg(10,"Teardown_A_HVMON()Root_VPs_Removed");
			RemoveVMs();
			DbgLog.WrtMsg(10,"Teardown_A_HVMON()VMs_Removed");
			My_LPs=null;
			My_RVPs=null;
			My_VMs=null;
			CD_Hardware = null;
			CD_Hv = null;
			CD_Root = null;
			CD_VMs = null;
			DbgLog.WrtMsg(5,"Teardown_A_HVMON()END");
		}
		
		//
		// Initial Timer will try once every "TimerInitialmSec" for the first success
		//
		public void Start_InitialTimer() {
			dt_Init = new DispatcherTimer();
			dt_Init.Interval = new TimeSpan(0,0,0,0,TimerInitialmSec);
			dt_Init.Tick += new EventHandler(DetermineStatics);
			
			dt_Init.Start();					// start the timer ticking
		}
		 
		/// <summary>
		/// Initial timer handler: it stops its own timer at once. When drawing fails, the partial
		/// drawing is removed and the timer started again, so it retries every TimerInitialmSec;
		/// the background worker and the display timer are started after the first success.
		/// </summary>
		public void DetermineStatics(Object sender, EventArgs e) { 
			DbgLog.WrtMsg(5,"DetermineStatics()START");
			dt_Init.Stop();
			
			try {
				ShowHardware();				// may remove platform access and ACPI for Vista & Win7
				ShowHv();
				ShowRoot();
				is_initialized=true;
			}
			catch (Exception Ex)  {
				L_Root_Debug.Content="Err: DetermineStatics:"+Ex.Message;
				if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: DetermineStatics:"+Ex.Message);
				RemoveHardware();
				RemoveHv_Volitile_LPs();
				RemoveRVPs();
				dt_Init.Start();		// try again
				DbgLog.WrtMsg(5,"DetermineStatics()END");
				return;
			}
			// The worker is started only after is_initialized is set, so its first ticks can
			// already collect data.
			Foreground_Initialize_BackgroundWorker();				// after initializing
			// set up a timer to use interval of TimeInterval
			dt= new DispatcherTimer();
			dt.Interval = new TimeSpan(0,0,0,0,TimeIntervalmSec);
			dt.Tick += new EventHandler(OnTimer);
			dt.Start();
			

			DbgLog.WrtMsg(5,"DetermineStatics()END");
		}
		
		/// <summary>
		/// Display timer handler. It stops the timer for the duration of the refresh and restarts
		/// it at the end. A slow WMI-backed redraw therefore delays the next tick instead of
		/// stacking ticks.
		/// </summary>
		public void OnTimer(Object sender, EventArgs e) {
			DbgLog.WrtMsg(FG_TimerBaseDebugLevel,"OnTimer()START");
			dt.Stop();
			
			// Resize is detected by comparing against the size seen on the previous tick. The
			// first tick only records the size, so it never counts as a resize.
			Boolean HadResize=false;
			Double CurrMainGridHeight=SP_MAIN.ActualHeight;
			Double CurrMainGridWidth=SP_MAIN.ActualWidth;
			if (KnownHeight==0 & KnownWidth==0) {		// no known sizes yed
				KnownHeight=CurrMainGridHeight;
				KnownWidth=CurrMainGridWidth;
			} else if (CurrMainGridHeight!=KnownHeight || CurrMainGridWidth!=KnownWidth) {
				HadResize=true;
				KnownHeight=CurrMainGridHeight;
				KnownWidth=CurrMainGridWidth;
			}
			
			
			if (is_initialized) {
				try {
					ShowHv_Volitile();			// update the last few items for hypervisor
				}
				catch (Exception Ex)  {
					L_Root_Debug.Content="Err: OnTimer 1:"+Ex.Message;
					if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: OnTimer 1:"+Ex.Message);
				}
				try {
					Show_Root_Volitile();
				}
				catch (Exception Ex) {
					L_Root_Debug.Content="Err: OnTimer 2:"+Ex.Message;
					if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: OnTimer 2:"+Ex.Message);
				}
				// sem_VMs is also held by BG_OnTimer around CD_VMs.GetWmiVolatileItems. Holding it
				// here keeps the VM list from changing while ShowVMs walks and edits it.
				try {
					sem_VMs.WaitOne();
					ShowVMs();
					sem_VMs.Release();
				}
				catch (Exception Ex) {
					L_Root_Debug.Content="Err: OnTimer 3:"+Ex.Message;
					if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: OnTimer 3:"+Ex.Message);
				}
				try {
					if (HadResize) DoResize();
				}
				catch {}
			} else
				DbgLog.WrtMsg(FG_TimerBaseDebugLevel+1,"OnTimer() NOT INITIALIZED");
			dt.Start();
			DbgLog.WrtMsg(FG_TimerBaseDebugLevel,"OnTimer()END");
		}
		
		/// <summary>
		/// Resets the failure run and records that the host has answered at least once.
		/// </summary>
		public static void Mark_Good_Contact() {
			bad_contact_count=0;
			has_ever_contacted=true;
		}
		
		/// <summary>
		/// Counts consecutive failures. A later good contact resets the count to zero.
		/// </summary>
		public static void Mark_Bad_Contact() {
			bad_contact_count+=1;
		}
		
		/// <summary>
		/// Returns the hypervisor's LogicalProcessors counter from the first WMI instance only.
		/// Returns 0 when the query or the conversion fails, so 0 means "unknown" to callers.
		/// </summary>
		public Int32 GetNumLogicalProcessors() {
			Int32 NumLogicalProcessors=0; 
			try {
				String SelectQuery="SELECT LogicalProcessors FROM Win32_PerfRawData_HvStats_HyperVHypervisor";
				ManagementObjectSearcher objSearcher=new ManagementObjectSearcher(WMI_ConnectName,SelectQuery);
				foreach(ManagementObject WmiObject in objSearcher.Get()) {
					try {
						NumLogicalProcessors=Convert.ToInt32(WmiObject.GetPropertyValue("LogicalProcessors"));
						break;					// just read the first
					}
					catch (Exception E2) {
						if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: GetNumLogicalProcessors: Cnv "+E2.Message);
					}
				}
				objSearcher.Dispose();
			}
			catch (Exception E1) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: GetNumLogicalProcessors: "+E1.Message);
			}
			return NumLogicalProcessors;
		}
		
		/// <summary>
		/// Same single-instance read as above, but kept as text. Stays "Unknown" when nothing can
		/// be read.
		/// </summary>
		public String GetVirtualProcessors() {
			String VShadow="Unknown"; 		// just a read
			try {
				String SelectQuery="SELECT VirtualProcessors FROM Win32_PerfRawData_HvStats_HyperVHypervisor";
				ManagementObjectSearcher objSearcher=new ManagementObjectSearcher(WMI_ConnectName,SelectQuery);
				foreach(ManagementObject WmiObject in objSearcher.Get()) {
					try {
						VShadow=(WmiObject.GetPropertyValue("VirtualProcessors")).ToString();
						break;					// just read the first
					}
					catch (Exception E2) {
						if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: GetVirtualProcessors: Cnv "+E2.Message);
					}
				}
				objSearcher.Dispose();
			}
			catch (Exception E1) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: GetVirtualProcessors: "+E1.Message);
			}
			return VShadow;
		}
		
		/// <summary>
		/// Lists the per-virtual-processor instance names, skipping the "_Total" aggregate. A
		/// failed query returns an empty list, not null.
		/// </summary>
		public List<String> GetVirtualProcessorNames() {
			List<string> Names=new List<String>();
			try {
				String SelectQuery="SELECT Name FROM Win32_PerfRawData_HvStats_HyperVHypervisorVirtualProcessor";
				ManagementObjectSearcher objSearcher=new ManagementObjectSearcher(WMI_ConnectName,SelectQuery);
				foreach(ManagementObject WmiObject in objSearcher.Get()) {
					try {
						String ThisName=(WmiObject.GetPropertyValue("Name")).ToString();
						if (!ThisName.Equals("_Total"))			// do not include the Total
							Names.Add(ThisName);
					}
					catch (Exception E2) {
						if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: GetVirtualProcessorNames: Name "+E2.Message);
					}
				}
				objSearcher.Dispose();
			}
			catch (Exception E1) {
				if (DbgLog!=null) DbgLog.WrtMsg(101,"Err: GetVirtualProcessorNames: "+E1.Message);
			}
			return Names;
		}
		
		/// <summary>
		/// Sensed that que controls container for Servername changed;  
		/// This could be because timer loop completed, or someone typed somethng in.
		/// account for anything illegal because this routine also invoked at start
		/// </summary>
		private void L_Root_SName_TextChanged(object sender, TextChangedEventArgs e) {
			if (DbgLog!=null) DbgLog.WrtMsg(5,"L_Root_SName_TextChanged()START with "+L_Root_SName.Content);
			try { 
				// note this routine will always be called on startup, and can be called as part of timer loop
				String Candidate=L_Root_SName.Content.ToString();
				if (Candidate.Length>0 && WMI_Hostname!=Candidate && Dns.GetHostAddresses(Candidate).Length>0 ) {
					if (DbgLog!=null) DbgLog.WrtMsg(2,"L_Root_SName_TextChanged to "+Candidate);
					WMI_Hostname=Candidate;
					// Has become differnet - recollect info from new source - this will cause a teardown, and initialization
					Teardown_A_HVMON();
					Initialize_A_HVMON();
				}
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: L_Root_SName_TextChanged: "+Ex.Message);
			}
			if (DbgLog!=null) DbgLog.WrtMsg(5,"L_Root_SName_TextChanged()END");
		}
		
		/// <summary>
		/// Applies the dialog result. Only the first changed item in the order hostname, timer,
		/// debug level, scrolling picks the branch. Each branch also copies the later settings, and
		/// only changed settings are written back to the registry.
		/// </summary>
		private void L_Root_Configure_Click(object sender, RoutedEventArgs e) {
			PropertyControl1 PropDialog = new PropertyControl1(WMI_Hostname,TimeIntervalmSec,DebugLevel,UseScrollBars);
			Nullable<Boolean> result = PropDialog.ShowDialog();
			if (result == true) {
				if (!WMI_Hostname.Equals(PropDialog.c_FinalHostname)) {
					DbgLog.WrtMsg(3,"Hostname Change to "+PropDialog.c_FinalHostname);
					// The old display timer is dropped because DetermineStatics creates a new one
					// after the rebuild.
					if (dt!=null) dt.Stop();		// stop the timer - there is a timing race between hostname and time interval
					dt=null;
					Teardown_A_HVMON();
					DbgLog.WrtMsg(3,"After Teardown");
					WMI_Hostname=PropDialog.c_FinalHostname;
					// The interval must be set before Initialize_A_HVMON, since the collectors and
					// timers read it there.
					if (TimeIntervalmSec!=PropDialog.c_FinalTimerMs) {
						TimeIntervalmSec=PropDialog.c_FinalTimerMs;
					}
					DebugLevel=PropDialog.c_DebugLevel;
					DbgLog.ChangeDebugLevel(DebugLevel);
					UseScrollBars=PropDialog.c_EnableScrolling;
					Initialize_A_HVMON();
					DbgLog.WrtMsg(3,"After Initialize");
					ExportConfigToRegistry();
				} else if (TimeIntervalmSec!=PropDialog.c_FinalTimerMs) {
					DbgLog.WrtMsg(3,"Timer change to "+PropDialog.c_FinalTimerMs);
					// The timer is stopped while its Interval is replaced and then started again.
					// The host does not change, so no rebuild is needed here. Before the first
					// drawing succeeds there is no timer yet; it is made with the new interval.
					if (dt!=null) dt.Stop();
					TimeIntervalmSec=PropDialog.c_FinalTimerMs;
					DebugLevel=PropDialog.c_DebugLevel;
					DbgLog.ChangeDebugLevel(DebugLevel);
					if (dt!=null) {
						dt.Interval = new TimeSpan(0,0,0,0,TimeIntervalmSec);
						dt.Start();
					}
					// The collection timer too, as the rates are computed over this interval.
					if (BG_dt!=null) BG_dt.Interval=TimeIntervalmSec;
					DbgLog.WrtMsg(3,"TimerChange done");
					UseScrollBars=PropDialog.c_EnableScrolling;
					ExportConfigToRegistry();
				} else if (DebugLevel!=PropDialog.c_DebugLevel) {
					DebugLevel=PropDialog.c_DebugLevel;
					DbgLog.ChangeDebugLevel(DebugLevel);
					UseScrollBars=PropDialog.c_EnableScrolling;
					ExportConfigToRegistry();
				} else if (UseScrollBars!=PropDialog.c_EnableScrolling) {
					UseScrollBars=PropDialog.c_EnableScrolling;
					ExportConfigToRegistry();
				}
				if (UseScrollBars)
					SV_VMs.HorizontalScrollBarVisibility=ScrollBarVisibility.Visible;
				else
					SV_VMs.HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled;
			}
		}
		
		// Overwrite in-code defaults with configured values
		public void ImportConfigFromRegistry() {
			String HostCandidate="";
			int TimerMsCandidate=-1;
			int DebugLevelCandidate=-1;
			bool ScrollCandidate=false;
			try {
				HostCandidate=Convert.ToString(Registry.GetValue(REG_USER_KEY,REG_LAST_HOST,WMI_Hostname));
			}
			catch {}
			try {
				TimerMsCandidate=Convert.ToInt32(Registry.GetValue(REG_USER_KEY,REG_LAST_TIMER_MS,TimeIntervalmSec));
			}
			catch {}
			try {
				DebugLevelCandidate=Convert.ToInt32(Registry.GetValue(REG_USER_KEY,REG_LAST_DEBUG_LEVEL,DebugLevel));
			}
			catch {}
			try {
				// GetValue gives null while the key does not exist yet, so the default stays.
				ScrollCandidate=Convert.ToBoolean(Registry.GetValue(REG_USER_KEY,REG_LAST_SCROLL,UseScrollBars) ?? UseScrollBars);
				UseScrollBars=ScrollCandidate;
			}
			catch {}
			// copy viable ones over
			if (HostCandidate.Length>0) {
				WMI_Hostname=HostCandidate;
			}
			// Intervals below MIN_TIMER_MS (500 ms) are ignored, and the built-in 1000 ms interval
			// is kept.
			if (TimerMsCandidate>=MIN_TIMER_MS && TimerMsCandidate>0) {
				TimeIntervalmSec=TimerMsCandidate;
			}
			// A negative candidate means the value could not be read.
			if (DebugLevelCandidate>=0) {
				DebugLevel=DebugLevelCandidate;
			}

		}
		
		// When a tested and valid item is no longer subject to change via the prop dialog.
		public void ExportConfigToRegistry() {
			try {
				// Copy back to registry for next run
				Registry.SetValue(REG_USER_KEY,REG_LAST_HOST,WMI_Hostname);
				Registry.SetValue(REG_USER_KEY,REG_LAST_TIMER_MS,TimeIntervalmSec);
				Registry.SetValue(REG_USER_KEY,REG_LAST_DEBUG_LEVEL,DebugLevel);
				Registry.SetValue(REG_USER_KEY,REG_LAST_SCROLL,UseScrollBars);
			}
			catch {}
		}

		protected virtual void DoResize() {
			DbgLog.WrtMsg(2,"DnResize: Repositioning displays");
			try {
				Reposition_Drawing_RVPs();
				Redisplay_VMs();
			}
			catch {}
		}
		
		/// <summary>
		/// Gives the root-processor scroll area whatever height is left after the other rows and
		/// the fixed root panel. 216 is used when the row sizes cannot be read. The 4*9 term is a
		/// fixed allowance subtracted from the window height.
		/// </summary>
		private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
			Double V=216;
			try {
				V=this.ActualHeight
					- SP_MAIN.RowDefinitions[1].ActualHeight 		// top row (top of window)
					- SP_MAIN.RowDefinitions[2].ActualHeight		// hardware row
					- SP_MAIN.RowDefinitions[3].ActualHeight		// spilitter
					- 4*9;		// magic number uses Window height and heights of top and bot to calc
			}
			catch {}
			SV_VirtProcs.Height=V-CNV_Root.Height;		// assume that wee have fixed room at the bottom and assume the root is holding its own.
			// The lower canvases get an explicit height equal to row 2, because the layout code
			// reads their ActualHeight.
			CNV_Bottom.Height=CNV_BottomL2.Height=CNV_BottomL1.Height=CNV_Bottom_Right.Height=DP_Lower.Height=SP_MAIN.RowDefinitions[2].ActualHeight;		// sepcial handling for bottom stuff
		}
		
		private void DP_Top_SizeChanged(object sender, SizeChangedEventArgs e) {
			Reposition_Drawing_RVPs();
			Redisplay_VMs();
			CNV_Bottom.Height=CNV_BottomL2.Height=CNV_BottomL1.Height=CNV_Bottom_Right.Height=DP_Lower.Height=SP_MAIN.RowDefinitions[2].ActualHeight;		// sepcial handling for bottom stuff
			// Both the upper and lower grids trigger this, because dragging the splitter resizes
			// both. The height is one less than the row so the bars fit inside it.
			Reposition_Drawing_LPs(SP_MAIN.RowDefinitions[2].ActualHeight-1,CNV_Bottom.ActualWidth);		// needs to resize aas the row [2] resizes
		}
		
		private void DP_Lower_SizeChanged(object sender, SizeChangedEventArgs e) {
			CNV_Bottom.Height=CNV_BottomL2.Height=CNV_BottomL1.Height=CNV_Bottom_Right.Height=DP_Lower.Height=SP_MAIN.RowDefinitions[2].ActualHeight;		// sepcial handling for bottom stuff
			Reposition_Drawing_LPs(SP_MAIN.RowDefinitions[2].ActualHeight-1,CNV_Bottom.ActualWidth);		// needs to resize aas the row [2] resizes
		}
		
		#region hypervisor_menu_setting
		
		
		private void MenuItem_Click_HVLP_CPU(object sender, RoutedEventArgs e) {
			HLVP_DisplayMode=HLVP_DisplayTypes.CPU_Display;
			Set_LPs_Mode(HLVP_DisplayMode);
		}
		
		private void MenuItem_Click_HVLP_CNum(object sender, RoutedEventArgs e) {
			HLVP_DisplayMode=HLVP_DisplayTypes.CNum_Display;
			Set_LPs_Mode(HLVP_DisplayMode);
		}
		
		private void MenuItem_Click_HVLP_Both(object sender, RoutedEventArgs e) {
			HLVP_DisplayMode=HLVP_DisplayTypes.Both_Display;
			Set_LPs_Mode(HLVP_DisplayMode);
		}
		#endregion		// hypervisor menu settings
		
		#region about_links
		private void Click_AboutLPs(object sender, RoutedEventArgs e){
			try {
				AboutDialog=new AboutLPGraphs();
				AboutDialog.Show();
			}
			catch {}
		}
		
		#endregion
		
		#region background_thread
		
		//
		// BackgroundWorker stuff to do periodic collection of information in a parallel thread (on multicore)
		//   This thread will re-invoke the timer every time
		//
		private void Foreground_Initialize_BackgroundWorker() {
			DbgLog.WrtMsg(BG_DebugBaseLevel,"Initialize Background worker");
			BackgroundWorker = new BackgroundWorker();
			BackgroundWorker.WorkerSupportsCancellation= true;					// can we cancel?
			BackgroundWorker.WorkerReportsProgress = false;
			BackgroundWorker.DoWork += new DoWorkEventHandler(BG_DoWork);
			BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BG_RunWorkerCompleted);
			BackgroundWorker.RunWorkerAsync();				// start the thread
		}
		private void Foreground_Teardown_BackgroundWorker() {
			DbgLog.WrtMsg(BG_DebugBaseLevel,"Teardown Background worker");
			if (BackgroundWorker!=null && BackgroundWorker.IsBusy) {
				// BG_DoWork waits on BG_sem and never checks the cancellation flag, so this
				// Release is what actually ends the worker. BG_sem starts at 0 with a maximum of
				// 1.
				BG_sem.Release();				// signal that time to quit waiting
				BackgroundWorker.CancelAsync();
			}
		}
		
		// loop forever or until the thread is told to cancel.
		private void BG_DoWork(object sender, DoWorkEventArgs e) {
			DbgLog.WrtMsg(BG_DebugBaseLevel,"BG_DoWork starting with timer "+TimeIntervalmSec);
			System.Timers.Timer Worker_dt=new System.Timers.Timer(TimeIntervalmSec);
			BG_dt=Worker_dt;
			BG_dt.Elapsed+=new System.Timers.ElapsedEventHandler(BG_OnTimer);
		    BG_dt.Enabled=true;
			
			DbgLog.WrtMsg(BG_DebugBaseLevel,"BG_DoWork waiting on signal to shut down");
			BG_sem.WaitOne();
			// Stops this worker's own timer, not one that a newer worker has made since.
			Worker_dt.Dispose();
			DbgLog.WrtMsg(BG_DebugBaseLevel,"BG_DoWork received signal to shut down");
		}
		
		/// <summary>
		/// System.Timers.Timer can raise Elapsed again before a slow callback finishes. The lock
		/// keeps collections from overlapping. Each collector has its own try, so one failing
		/// source does not stop the others.
		/// </summary>
		public static void BG_OnTimer(Object sender, System.Timers.ElapsedEventArgs e) {
			lock (bgtimerlock) {
				DbgLog.WrtMsg(BG_DebugBaseLevel,"BG_CollectData_OnTimer START");
				if (is_initialized) {
					try {
						DbgLog.WrtMsg(BG_DebugBaseLevel+1,"CD_Hv.GetWmiVolitileItems()START");
						CD_Hv.GetWmiVolatileItems();
					}
					catch (Exception Ex) {
						if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: BG_OnTimer 1:"+Ex.Message);
					} finally {
						DbgLog.WrtMsg(BG_DebugBaseLevel+1,"CD_Hv.GetWmiVolitileItems()END");
					}
					try {
						DbgLog.WrtMsg(BG_DebugBaseLevel+1,"CD_Root.GetWmiVolitileItems()START");
						CD_Root.GetWmiVolatileItems(TimeIntervalmSec);
					}
					catch (Exception Ex) {
						if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: BG_OnTimer 2:"+Ex.Message);
					} finally {
						DbgLog.WrtMsg(BG_DebugBaseLevel+1,"CD_Root.GetWmiVolitileItems()END");
					}
					try {
						DbgLog.WrtMsg(BG_DebugBaseLevel+1,"CD_VMs.GetWmiVolitileItems()START");
						// The VM data list is also read and edited by ShowVMs on the UI thread
						// under the same semaphore. The release is in finally, so an exception
						// here cannot leave the display blocked.
						sem_VMs.WaitOne();
						CD_VMs.GetWmiVolatileItems(TimeIntervalmSec);
					}
					catch (Exception Ex) {
						if (DbgLog!=null) DbgLog.WrtMsg(1,"Err: BG_OnTimer 3:"+Ex.Message);
					} finally {
						sem_VMs.Release();
						DbgLog.WrtMsg(BG_DebugBaseLevel+1,"CD_VMs.GetWmiVolitileItems()END");
					}
				} else
					DbgLog.WrtMsg(BG_DebugBaseLevel,"BG_CollectData_OnTimer - not ready yet");
				DbgLog.WrtMsg(BG_DebugBaseLevel,"BG_CollectData_OnTimer END");
			}
		}
		
		private void BG_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)  {
			DbgLog.WrtMsg(BG_DebugBaseLevel,"BG_DoWork ending");
		}
		#endregion
		
		#region static_display
		/// <summary>
		/// Adds the six board and BIOS labels in two rows: HW1 for board maker, BIOS and date, HW2
		/// for system maker, model and serial. Called once per initialization. RemoveHardware
		/// clears the rows before a rebuild, so the labels are not duplicated.
		/// </summary>
		public void ShowHardware() {
			DbgLog.WrtMsg(6,"ShowHardware()START");
			Double fs=8;		// font size
			Thickness HardwareThickness=new Thickness(3,1,0,0);
			
			// Hardware...
			// X[1,Y+i]= Platform stuf
			Label LP0_1_0=new Label();
			if (FontNina!=null) LP0_1_0.FontFamily=FontNina;
			LP0_1_0.FontSize=fs;
			LP0_1_0.Content="MotherboardMfg="+CD_Hardware.c_Manufacturer;
			LP0_1_0.Foreground=Brushes.White;
			LP0_1_0.Margin=HardwareThickness;
			HW1.Children.Add(LP0_1_0);
			Label LP0_1_1=new Label();
			if (FontNina!=null) LP0_1_1.FontFamily=FontNina;
			LP0_1_1.FontSize=fs;
			LP0_1_1.Content="BIOS="+CD_Hardware.c_Bios;
			LP0_1_1.Foreground=Brushes.White;
			LP0_1_1.Margin=HardwareThickness;
			HW1.Children.Add(LP0_1_1);
			Label LP0_1_2=new Label();
			if (FontNina!=null) LP0_1_2.FontFamily=FontNina;
			LP0_1_2.FontSize=fs;
			LP0_1_2.Content="Date="+CD_Hardware.c_ReleaseDate;
			LP0_1_2.Foreground=Brushes.White;
			LP0_1_2.Margin=HardwareThickness;
			HW1.Children.Add(LP0_1_2);
			Label LP0_1_3=new Label();
			if (FontNina!=null) LP0_1_3.FontFamily=FontNina;
			LP0_1_3.FontSize=fs;
			LP0_1_3.Content="Manufacturer="+CD_Hardware.c_Mfg_Name;
			LP0_1_3.Foreground=Brushes.White;
			LP0_1_3.Margin=HardwareThickness;
			HW2.Children.Add(LP0_1_3);
			Label LP0_1_4=new Label();
			if (FontNina!=null) LP0_1_4.FontFamily=FontNina;
			LP0_1_4.FontSize=fs;
			LP0_1_4.Content="Model="+CD_Hardware.c_Mfg_Model;
			LP0_1_4.Foreground=Brushes.White;
			LP0_1_4.Margin=HardwareThickness;
			HW2.Children.Add(LP0_1_4);
			Label LP0_1_5=new Label();
			if (FontNina!=null) LP0_1_5.FontFamily=FontNina;
			LP0_1_5.FontSize=fs;
			LP0_1_5.Content="Serial="+CD_Hardware.c_BoardSerNo;
			LP0_1_5.Foreground=Brushes.White;
			LP0_1_5.Margin=HardwareThickness;
			HW2.Children.Add(LP0_1_5);
			DbgLog.WrtMsg(6,"ShowHardware()END");
		}
		
		public void RemoveHardware() {
			DbgLog.WrtMsg(5,"RemoveHardware()START");
			HW1.Children.Clear();
			HW2.Children.Clear();
			DbgLog.WrtMsg(5,"RemoveHardware()END");
		}
		
		public void ShowRoot() {
			Show_Root_Static();
			Show_Root_Volitile();
		}
		
		public void Show_Root_Static() {
			DbgLog.WrtMsg(6,"Show_Root_Static()START");
			L_Root_SName.Content=CD_Hv.c_ServerName;
			// With zero root processors there is nothing to draw, and no slots are created.
			if (CD_Root.c_NumVirtualProcessors!=0)
				Add_Drawing_RVPs(CD_Root.c_NumVirtualProcessors);
			Add_Drawing_Mem();
			DbgLog.WrtMsg(6,"Show_Root_Static()END");
		}
		
		public void Show_Root_Volitile() {
			DbgLog.WrtMsg(6,"Show_Root_Volitile()START");
			ShowRoot_Volitile_RVPs();
			ShowRoot_Volitile_Mem();
			DbgLog.WrtMsg(6,"Show_Root_Volitile()END");
		}
		
		/// <summary>
		/// Lays out Number root processor bars in one column. Each slot is split 10% gap, 80% bar,
		/// 10% gap. Example: a 100-pixel slot gives an 80-pixel bar at y = 10 + 100*i. Horizontally
		/// the bar takes 90% of the column width, starting at 5%.
		/// </summary>
		public void Add_Drawing_RVPs(Int32 Number)  {
			DbgLog.WrtMsg(5,"Add_Drawing_RVPs("+Number+")START");
			My_RVPs=new List<Class_Visual_RootLogicalProc>();
			Double HeightEach_RVP=CalcHeightEach_RVP(Number);
			for (Int32 i=0;i<Number;i++) {
				Class_Visual_RootLogicalProc RootLogicalProc_I = new Class_Visual_RootLogicalProc(i+1);
				Double ThisHeight=HeightEach_RVP*0.8;		// vertically 80/20% - 20 percent divider
				RootLogicalProc_I.SetHeight(ThisHeight);
	        	RootLogicalProc_I.SetY_Offset((HeightEach_RVP*0.1)+((ThisHeight+(HeightEach_RVP*0.2))*i));
				Double WidthEach_RVP=CalcWidthEach_RVP();
				RootLogicalProc_I.SetWidth(WidthEach_RVP*0.9);	// 90/10%  10 percent divider
				RootLogicalProc_I.SetX_Offset(WidthEach_RVP*0.05);
				RootLogicalProc_I.CreateImage();
				Canvas IMG_RVP_i=RootLogicalProc_I.GetImage();
				Canvas.SetLeft(IMG_RVP_i, RootLogicalProc_I.GetX_Offset());
				Canvas.SetTop(IMG_RVP_i, RootLogicalProc_I.GetY_Offset());
				// now display it
				CNV_VirtProcs.Children.Add(RootLogicalProc_I.GetImage());
				// Grows the canvas after each add so the scroll viewer can reach the last bar,
				// with 3 extra pixels plus the bottom margin.
				CNV_VirtProcs.Height=RootLogicalProc_I.GetY_Offset()+HeightEach_RVP+3+MARGIN_BOTTOM_Hypervisor_RVP;
				// note the GetY_Offset and GetHeight will be "dead" til the add above.
				My_RVPs.Add(RootLogicalProc_I);
			}
			DbgLog.WrtMsg(5,"Add_Drawing_RVPs("+Number+")END");
		}
		
		/// <summary>
		/// Repeats the layout of Add_Drawing_RVPs for the existing bars, without creating new ones.
		/// </summary>
		public void Reposition_Drawing_RVPs() {
			try {
				Int32 CurNum=0;
				Int32 Number=My_RVPs.Count;
				Double HeightEach_RVP=CalcHeightEach_RVP(Number);
				foreach (Class_Visual_RootLogicalProc Elem_I in My_RVPs) {
					Double ThisHeight=HeightEach_RVP*0.8;		// vertically 80/20% - 20 percent divider
					Elem_I.SetHeight(ThisHeight);
		        	Elem_I.SetY_Offset((HeightEach_RVP*0.1)+((ThisHeight+(HeightEach_RVP*0.2))*CurNum));
					Double WidthEach_RVP=CalcWidthEach_RVP();
					Elem_I.SetWidth(WidthEach_RVP*0.9);	// 90/10%  10 percent divider
					Elem_I.SetX_Offset(WidthEach_RVP*0.05);
					Canvas IMG_RVP_i=Elem_I.GetImage();
					Canvas.SetLeft(IMG_RVP_i, Elem_I.GetX_Offset());
					Canvas.SetTop(IMG_RVP_i, Elem_I.GetY_Offset());
					CurNum+=1;
				}
			}
			catch {}
		}
		
		// Calc the height of each RVP based on the ListBoxV and width is just half
		private Double CalcHeightEach_RVP(Int32 Number) {
			Double ListBoxV=SV_VirtProcs.Height;
			Double v=CNV_Bottom.ActualHeight*0.9;
				if (Number>0)
					v=ListBoxV/Number;
				if (v>CNV_Bottom.ActualHeight) v=CNV_Bottom.ActualHeight;
				if (v<MIN_HEIGHT_RVP)  {
					v=CNV_Bottom.ActualHeight*0.9;				// now need scrollbars
					SV_VirtProcs.VerticalScrollBarVisibility=ScrollBarVisibility.Visible;
				} else
					SV_VirtProcs.VerticalScrollBarVisibility=ScrollBarVisibility.Hidden;
			return v;
		}
		
		// Calc the width of each RVP from the width of the scroll viewer
		private Double CalcWidthEach_RVP() {
			Double v=SV_VirtProcs.ActualWidth;
			// A visible scrollbar takes VERTICAL_SCROLLBAR_WIDTH (20) pixels from the usable
			// width.
			if (SV_VirtProcs.VerticalScrollBarVisibility==ScrollBarVisibility.Visible) {
				v=v-VERTICAL_SCROLLBAR_WIDTH;
			}
			return v;
		}
		
		// Update the root Virtual processor status 
		public void ShowRoot_Volitile_RVPs() {
			try {
				// The totals are summed across root processors, so dividing by their count gives
				// the average per processor. Example: 250 over 4 processors shows 62.50%.
				L_Root_PctTotal.Content="Total="+ToPctInTenths(CD_Root.C_CpuInfo_TotalRVP.Cpu_Pct_TotalUsed/CD_Root.c_NumVirtualProcessors);
				L_Root_PctGuest.Content="Host="+ToPctInTenths(CD_Root.C_CpuInfo_TotalRVP.Cpu_Pct_Guest/CD_Root.c_NumVirtualProcessors);
				L_Root_PctHv.Content="HvOh="+ToPctInTenths(CD_Root.C_CpuInfo_TotalRVP.Cpu_Pct_Hypervisor/CD_Root.c_NumVirtualProcessors);
				// memory and IO
				L_Root_Mem_Ins.Content="Install: "+CD_Root.C_MemInfo.TotalMemory/(1048576)+"MB";
				L_Root_Mem_Ava.Content="Avail:  "+CD_Root.C_MemInfo.AvailableMemory/(1048576)+"MB";
				// The rate fields need two samples. Until a previous sample exists the labels are
				// left with no value rather than showing a meaningless rate.
				if (CD_Root.C_IoInfo.haveprevious) {
					L_Root_PgInPSS.Content="PgIn/s: "+CD_Root.C_IoInfo.Memory_PagesInputPerSec+"P/s";
				} else {
					L_Root_PgInPSS.Content="PgIn/s: ";
				}
				if (CD_Root.C_IoInfo.haveprevious) {
					L_Root_IoFileRxPS.Content="FileRx/s: "+CD_Root.C_IoInfo.System_FileReadBytes_PerSec/(1024)+"KB/s";
					L_Root_IoFileTxPS.Content="FileTx/s: "+CD_Root.C_IoInfo.System_FileWriteBytes_PerSec/(1024)+"KB/s";
					L_Root_IoIpRxPS.Content="TcpRx/s: "+CD_Root.C_IoInfo.Tcpip_NetworkInterface_BytesReceived_PerSec/(1024)+"KB/s";
					L_Root_IoIpTxPS.Content="TcpTx/s: "+CD_Root.C_IoInfo.Tcpip_NetworkInterface_BytesSent_PerSec/(1024)+"KB/s";
				} else {
					L_Root_IoFileRxPS.Content="FileRx/s: ";
					L_Root_IoFileTxPS.Content="FileTx/s: ";
					L_Root_IoIpRxPS.Content="TcpRx/s: ";
					L_Root_IoIpTxPS.Content="TcpTx/s: ";
				}
				// Actually read the values
				try {
					String Data="F="+CD_Root.c_CpuInfo_RVPs[0].Prev_Frequency_PerfTime+" T="+CD_Root.c_CpuInfo_RVPs[0].Prev_Timestamp_PerfTime;
					DbgLog.WrtMsg(10,Data);
				}
				catch {}
				for (Int32 i=0;i<CD_Root.c_CpuInfo_RVPs.Count;i++) {
					DbgLog.WrtMsg(17,"ShowRoot_Volitile_RVPs["+i+"]START");
					try {
						// The bars and the data list are matched by index. An index without a bar
						// is logged and skipped.
						My_RVPs[i].SetPcts(CD_Root.c_CpuInfo_RVPs[i].Cpu_Pct_Guest,CD_Root.c_CpuInfo_RVPs[i].Cpu_Pct_Hypervisor);
					}
					catch (Exception Ex) {
						L_Root_Debug.Content="Err: ShowRoot_Volitile_RVPs:"+Ex.Message;
						if (DbgLog!=null) DbgLog.WrtMsg(1,"ShowRoot_Volitile_RVPs: Loop("+i+")  "+Ex.Message);
					}
					DbgLog.WrtMsg(17,"ShowRoot_Volitile_RVPs["+i+"]END");
				}
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"ShowRoot_Volitile_RVPs: "+Ex.Message);
			}	
		}
		
		/// <summary>
		/// Despite the name, this formats two decimals, padded to at least four characters.
		/// Example: 3.456 gives "3.46%".
		/// </summary>
		private String ToPctInTenths(Double r) {
			return (r.ToString("#0.00")).PadLeft(4)+"%";
		}
		
		public void RemoveRVPs() {
			DbgLog.WrtMsg(5,"RemoveRVPs()START");
			try {
				foreach (Class_Visual_RootLogicalProc Elem_I in My_RVPs) {
					try {
						CNV_VirtProcs.Children.Remove(Elem_I.GetImage());
					}
					catch (Exception Ex) {
						if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveRVPs(Gfx): "+Ex.Message);
					}
				}
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveRVPs(Gfxs): "+Ex.Message);
			}
			try {
				My_RVPs.Clear();
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveRVPs: "+Ex.Message);
			}
			DbgLog.WrtMsg(5,"RemoveRVPs()END");
		}
		
		public void Add_Drawing_Mem()  {
		}
		
		public void ShowRoot_Volitile_Mem() {
		}
		
		/// <summary>
		/// Display the information collected from the physical server
		/// </summary>
		public void ShowHv() {
			ShowHv_Static();
			ShowHv_Volitile();
		}
		
		//
		// Things that are read only once - like register information
		//
		private void ShowHv_Static() {
			DbgLog.WrtMsg(6,"ShowHv_Static()START");
			// Zero means the processor count could not be read. No bars are drawn in that case.
			if (CD_Hv.c_NumLogicalProcessors!=0) {
				L_HV_Num_LP.Content=CD_Hv.c_NumLogicalProcessors+" Logical";
				Add_Drawing_LPs(CD_Hv.c_NumLogicalProcessors);    // logial processor info - histogram, label, etc.
			} else {
				L_HV_Num_LP.Content="Unknown Logical";
				DbgLog.WrtMsg(1,"ShowHv_Static: Unknown Number of Logical Processors");
			}
			// update the hypervisor version
			if (CD_Hv.c_OsVersion.StartsWith("6.0")) {
				L_HyperV3.Content="Version 1";
			} else if (CD_Hv.c_OsVersion.StartsWith("6.1")) {
				L_HyperV3.Content="Version 2";
			} else if (CD_Hv.c_OsVersion.StartsWith("6.2")) {
				L_HyperV3.Content="Version 3";
			} else if (CD_Hv.c_OsVersion.StartsWith("6.3")) {
				L_HyperV3.Content="Version 3+";
			} else {
				L_HyperV3.Content="Version";
			}
			DbgLog.WrtMsg(6,"ShowHv_Static()END");
		}
		
		//
		// Update the things that change over time (our display timer loop)
		//
		public void ShowHv_Volitile() {
			DbgLog.WrtMsg(6,"ShowHv_Volitile()START");
			L_HV_Num_VP.Content=CD_Hv.c_NumVirtualProcessors+" Virtual";
			ShowHv_Volitile_LPs();
			DbgLog.WrtMsg(6,"ShowHv_Volitile()END");
			ShowHv_Frequencies();
		}
		
		//
		// Create the Graph in CNV_LPs - LP0 with stats label above, the graph in the middle, and #LP at bottom
		//
		public void Add_Drawing_LPs(Int32 Number) {
			DbgLog.WrtMsg(5,"Add_Drawing_LPs("+Number+")START");
			My_LPs=new List<Class_Visual_HVLogicalProc>();
			for (Int32 i=0;i<Number;i++) {
				Class_Visual_HVLogicalProc HV_LP_I=new Class_Visual_HVLogicalProc(i+1);
				HV_LP_I.SetHeight(SP_MAIN.RowDefinitions[2].ActualHeight);
				HV_LP_I.SetY_Offset(0.5);
				Double PreX=CNV_Bottom.ActualWidth/CD_Hv.c_NumLogicalProcessors;
				// specify width first because height may need to adjust if too much for width
				HV_LP_I.SetWidth(PreX*0.95);
				HV_LP_I.SetX_Offset(PreX*(i));
				HV_LP_I.CreateImage();
				Canvas IMG_LP_i=HV_LP_I.GetImage();
				Canvas.SetLeft(IMG_LP_i, HV_LP_I.GetX_Offset());
				Canvas.SetTop(IMG_LP_i, HV_LP_I.GetY_Offset());
				// now display it
				CNV_Bottom.Children.Add(IMG_LP_i);
				My_LPs.Add(HV_LP_I);
			}
			DbgLog.WrtMsg(5,"Add_Drawing_LPs("+Number+")END");
		}
		
		//
		// Reposition the LPs
		//
		public void Reposition_Drawing_LPs(Double newheight, Double newwidth) {
			if (My_LPs!=null) {
				Int32 CurrLP0=0;
				foreach (Class_Visual_HVLogicalProc Elem_I in My_LPs) {
					try {
						Elem_I.SetHeight(newheight);
						Elem_I.SetY_Offset(0);
						Double PreX=newwidth/CD_Hv.c_NumLogicalProcessors;
						// specify width first because height may need to adjust if too much for width
						Elem_I.SetWidth(PreX*0.95);
						Elem_I.SetX_Offset(PreX*(CurrLP0));
						Canvas IMG_LP_i=Elem_I.GetImage();
						Canvas.SetLeft(IMG_LP_i, Elem_I.GetX_Offset());
						Canvas.SetTop(IMG_LP_i, Elem_I.GetY_Offset());
						CurrLP0+=1;
					}
					catch {}
				}
			}
		}
		public void Set_LPs_Mode(HLVP_DisplayTypes mode) {
			if (My_LPs==null) return;
			for (int i=0;i<My_LPs.Count;i++) {
					My_LPs[i].SetViewMode(mode);
			}
		}
		
		// Update the percentages
		public void ShowHv_Volitile_LPs() {
			try {
				L_HV_PctTotal.Content="Total="+ToPctInTenths(CD_Hv.C_CpuInfo_TotalLP.Cpu_Pct_TotalUsed);
				L_HV_PctGuest.Content="Guest="+ToPctInTenths(CD_Hv.C_CpuInfo_TotalLP.Cpu_Pct_Guest);
				L_HV_PctHv.Content="HvOh="+ToPctInTenths(CD_Hv.C_CpuInfo_TotalLP.Cpu_Pct_Hypervisor);
				// C0 is not read; it is the remainder, 100 minus C1, C2 and C3. Example: 100 − 20
				// − 30 − 10 = 40%.
				LV_HV_PctC0.Content="C0="+ToPctInTenths(100-CD_Hv.C_CpuInfo_TotalLP.Pct_C1Time-CD_Hv.C_CpuInfo_TotalLP.Pct_C2Time-CD_Hv.C_CpuInfo_TotalLP.Pct_C3Time);
				LV_HV_PctC1.Content="C1="+ToPctInTenths(CD_Hv.C_CpuInfo_TotalLP.Pct_C1Time);
				LV_HV_PctC2.Content="C2="+ToPctInTenths(CD_Hv.C_CpuInfo_TotalLP.Pct_C2Time);
				LV_HV_PctC3.Content="C3="+ToPctInTenths(CD_Hv.C_CpuInfo_TotalLP.Pct_C3Time);
				for (Int32 i=0;i<CD_Hv.c_CpuInfo_LPs.Count;i++) {
					try {
						// Bars and data are matched by index, the same way as the root bars.
						My_LPs[i].SetPcts(CD_Hv.c_CpuInfo_LPs[i]);
						My_LPs[i].SetToolTip(CD_Hv.c_CpuInfo_LPs[i]);
					}
					catch (Exception Ex) {
						L_Root_Debug.Content="Err: ShowHv_Volitile_LPs:"+Ex.Message;
						if (DbgLog!=null) DbgLog.WrtMsg(1,"ShowHv_Volitile_LPs: LPs["+i+"]  "+Ex.Message);
					}
				}
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"ShowHv_Volitile_LPs: "+Ex.Message);
			}
		}
		
		// The current frequency as per-mille of the maximum; both bars stay empty while the maximum is unknown.
		public void ShowHv_Frequencies() {
			Int32 MaxFreq=CD_Hv.C_CpuInfo_TotalLP.Proc_Max_Frequency;
			if (MaxFreq>0) {
				PB_HV_MaxFreq.Value=1000;
				PB_HV_CurFreq.Value=CD_Hv.C_CpuInfo_TotalLP.Proc_Curr_Frequency*1000.0/MaxFreq;
			} else {
				PB_HV_MaxFreq.Value=0;
				PB_HV_CurFreq.Value=0;
			}
		}
		
		public void RemoveHv_Volitile_LPs() {
			DbgLog.WrtMsg(5,"RemoveHv_Volitile_LPs()START");
			try {
				if (My_LPs!=null) {
					foreach (Class_Visual_HVLogicalProc Elem_I in My_LPs) {
						try {
							CNV_Bottom.Children.Remove(Elem_I.GetImage());
						}
						catch (Exception Ex) {
							if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveHv_Volitile_LPs(Gfx): "+Ex.Message);
						}
					}
				}
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveHv_Volitile_LPs(Gfxs): "+Ex.Message);
			}
			try {
				if (My_LPs!=null) {
					My_LPs.Clear();
				}
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveHv_Volitile_LPs: "+Ex.Message);
			}
			DbgLog.WrtMsg(5,"RemoveHv_Volitile_LPs()END");
		}
		#endregion
		
		#region virtual_machines
		/// <summary>
		/// These are the methods that deal with the visualization of the virtual machines
		/// </summary>
		public Class_Visual_VM FindCVM(String name) {
			for (int i=0;i<My_VMs.Count;i++) {
				if (name.Equals(My_VMs[i].GetName())) {
					return My_VMs[i];
				}
			}
			return null;
		}
				
		/// <summary>
		/// Same lookup as FindCVM but returns the position, or -1 when there is none.
		/// </summary>
		public static int FindCVMIndex(String name) {
			for (int i=0;i<My_VMs.Count;i++) {
				if (name.Equals(My_VMs[i].GetName())) {
					return i;
				}
			}
			return -1;
		}
			
		
		//
		// This also gets called from onTimer to refresh the info
		//

public void ShowVMs() {
    DbgLog.WrtMsg(6, "ShowVMs()START");
    try {
        GetVirtualProcessorNames();
        L_VM_SNames.Content = "Virtual Machines: ";

        // Mark everything as outdated
        for (int i = 0; i < My_VMs.Count; i++) {
            My_VMs[i].ClearUpdatedFlag();
        }

        // Find new VMs and update flags
        for (int i = 0; i < CD_VMs.Count(); i++) {
            String VM_Name = CD_VMs.c_CD_VMs[i].c_VM_Name;
            var cvm = FindCVM(VM_Name);
            if (cvm != null) {
                cvm.SetUpdatedFlag();
            } else {
                DbgLog.WrtMsg(2, "ShowVMs: New VM Detected " + VM_Name + "=" + CD_VMs.c_CD_VMs[i].c_Dns_Name);
                cvm = new Class_Visual_VM(VM_Name, CD_VMs.c_CD_VMs[i].c_Dns_Name, CD_VMs.c_CD_VMs[i].c_Num_VirtualProcessors);
                cvm.SetUpdatedFlag();
                My_VMs.Add(cvm);
                CNV_VMs.Children.Add(cvm.GetImage());
            }
        }

        // Remove outdated old VMs, one at a time, until none is left
        Boolean Removed;
        // After each RemoveAt the indices shift, so the scan restarts after every removal until a
        // full pass removes nothing. The matching data entry, if any is left, is removed by name, so
        // no other VM's data goes with it.
        do {
            Removed = false;
            try {
                for (int i = 0; i < My_VMs.Count; i++) {
                    if (!My_VMs[i].IsUpdatedFlag()) {
                        DbgLog.WrtMsg(2, "ShowVMs: Old VM To be removed " + My_VMs[i].GetName());
                        CNV_VMs.Children.Remove(My_VMs[i].GetImage());
                        CD_VMs.c_CD_VMs.Remove(CD_VMs.Find(My_VMs[i].GetName()));
                        My_VMs.RemoveAt(i);
                        Removed = true;
                        break;
                    }
                }
            }
            catch {}
        } while (Removed);

        int Nactive = 0, Nsaved = 0, Noff = 0, Nres = 0;
        Double VMHeight = 60, vmBorderH = 20, VMWidth;
        // With scrollbars each VM gets a fixed 140 pixels, and the canvas is widened to at least
        // the visible area. Example: 5 VMs need 700 pixels. Without scrollbars the visible width
        // is shared equally.
        if (UseScrollBars) {
            VMWidth = FIXED_VM_WIDTH;
            Double VMareaWidthAvailable = SP_MAIN.ActualWidth - DP_TopLeft.ActualWidth;
            Double VMareaWidthUsed = VMWidth * My_VMs.Count;
            if (VMareaWidthUsed < VMareaWidthAvailable)
                VMareaWidthUsed = VMareaWidthAvailable;
            CNV_VMs.Width = VMareaWidthUsed;
        } else {
            if (My_VMs.Count > 0)
                VMWidth = CNV_VMs.ActualWidth / My_VMs.Count;
            else
                VMWidth = FIXED_VM_WIDTH;
        }

        // Categorize VMs for display
        var VM_DspLists = new List<string>[(int)VMDispCategories.VMC_MaxCategories];
        for (int i = 0; i < (int)VMDispCategories.VMC_MaxCategories; i++) {
            VM_DspLists[i] = new List<string>();
        }
        for (int i = 0; i < CD_VMs.Count(); i++) {
            switch (CD_VMs.c_CD_VMs[i].C_ComputerSystem.EnabledState) {
                case HV_EnabledStates.Deferred:    CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Disabled:    CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Off;            AlphaInsertToList(VM_DspLists[3], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.InTest:      CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Active;         AlphaInsertToList(VM_DspLists[0], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.NotApplicable: CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Off;          AlphaInsertToList(VM_DspLists[3], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Other:       CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Off;            AlphaInsertToList(VM_DspLists[3], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Paused:      CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Pauseing:    CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Pausing:     CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Resuming:    CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Active;         AlphaInsertToList(VM_DspLists[0], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Running:     CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Active;         AlphaInsertToList(VM_DspLists[0], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Saved:       CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Saved;          AlphaInsertToList(VM_DspLists[2], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Saving:      CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Saved;          AlphaInsertToList(VM_DspLists[2], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.ShuttingDown: CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Snapshotting: CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Active;        AlphaInsertToList(VM_DspLists[0], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Starting:    CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Starting2:   CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Stopping:    CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Suspended:   CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_Saved;          AlphaInsertToList(VM_DspLists[2], CD_VMs.c_CD_VMs[i].c_VM_Name); break;
                case HV_EnabledStates.Unknown:
                case HV_EnabledStates.UnknownEnabledState:
                case HV_EnabledStates.UnknownEnabledState2:
                default:
                    CD_VMs.c_CD_VMs[i].c_DisplayCategory = VMDispCategories.VMC_UsingResources; AlphaInsertToList(VM_DspLists[1], CD_VMs.c_CD_VMs[i].c_VM_Name);
                    break;
            }
        }

        // Draw VM visuals according to category and status
        int IndexToDraw = 0;
        // Vertical room left after the 60-pixel VM header and the 20-pixel border.
        Double AvailableHeight = CNV_VMs.ActualHeight - VMHeight - vmBorderH;

        // IndexToDraw carries across all four groups, so the VMs are drawn left to right in group
        // order and alphabetically within each group. Each slot leaves 10% of its width on each
        // side.
        foreach (String ListItem in VM_DspLists[0]) {
            for (int VM_i = 0; VM_i < CD_VMs.Count(); VM_i++) {
                if (CD_VMs.c_CD_VMs[VM_i].c_VM_Name.Equals(ListItem)) {
                    My_VMs[VM_i].SetSizePosition(AvailableHeight, VMWidth * 0.8, VMHeight, ((VMWidth * 0.1) + (VMWidth * IndexToDraw)));
                    IndexToDraw += 1;
                    Nactive += 1;
                    break;
                }
            }
        }
        foreach (String ListItem in VM_DspLists[1]) {
            for (int VM_i = 0; VM_i < CD_VMs.Count(); VM_i++) {
                if (CD_VMs.c_CD_VMs[VM_i].c_VM_Name.Equals(ListItem)) {
                    My_VMs[VM_i].SetSizePosition(AvailableHeight, VMWidth * 0.8, VMHeight, ((VMWidth * 0.1) + (VMWidth * IndexToDraw)));
                    IndexToDraw += 1;
                    Nres += 1;
                    break;
                }
            }
        }
        foreach (String ListItem in VM_DspLists[2]) {
            for (int VM_i = 0; VM_i < CD_VMs.Count(); VM_i++) {
                if (CD_VMs.c_CD_VMs[VM_i].c_VM_Name.Equals(ListItem)) {
                    My_VMs[VM_i].SetSizePosition(AvailableHeight, VMWidth * 0.8, VMHeight, ((VMWidth * 0.1) + (VMWidth * IndexToDraw)));
                    IndexToDraw += 1;
                    Nsaved += 1;
                    break;
                }
            }
        }
        foreach (String ListItem in VM_DspLists[3]) {
            for (int VM_i = 0; VM_i < CD_VMs.Count(); VM_i++) {
                if (CD_VMs.c_CD_VMs[VM_i].c_VM_Name.Equals(ListItem)) {
                    My_VMs[VM_i].SetSizePosition(AvailableHeight, VMWidth * 0.8, VMHeight, ((VMWidth * 0.1) + (VMWidth * IndexToDraw)));
                    IndexToDraw += 1;
                    Noff += 1;
                    break;
                }
            }
        }

        // UPDATE THE DRAWINGS
        for (int i = 0; i < My_VMs.Count; i++) {
            Class_Data_VM CDVM_Info = null;
            var vmName = My_VMs[i].GetName();
            // Found by name, so this step does not depend on list order.
            if (vmName != null)
                CDVM_Info = CD_VMs.Find(vmName);

            if (CDVM_Info != null) {
                My_VMs[i].UpdateDisplay(CDVM_Info);
                if (DebugLevel >= 10 && CDVM_Info.c_Proc_List != null) {
                    for (int j = 0; j < CDVM_Info.c_Proc_List.Count; j++) {
                        String Aline = CDVM_Info.c_VM_Name + "[" + j.ToString() + "] "
                            + "Gu=" + CDVM_Info.c_Proc_List[j].Prev_Cpu_Guest.ToString()
                            + " Hv=" + CDVM_Info.c_Proc_List[j].Prev_Cpu_Hypervisor.ToString()
                            + " Tu=" + CDVM_Info.c_Proc_List[j].Prev_Cpu_TotalUsed.ToString()
                            + " Ts=" + CDVM_Info.c_Proc_List[j].Prev_Timestamp_PerfTime.ToString()
                            + " Ts/F=" + (CDVM_Info.c_Proc_List[j].Prev_Frequency_PerfTime / CDVM_Info.c_Proc_List[j].Prev_Timestamp_PerfTime).ToString()
                            + " Inraw=" + CDVM_Info.c_Proc_List[j].Prev_TotalIntercepts.ToString()
                            + " Inps=" + CDVM_Info.c_Proc_List[j].TotalInterceptsPersec.ToString()
                            + " t%=" + CDVM_Info.c_Proc_List[j].Cpu_Pct_TotalUsed.ToString()
                            + " g%=" + CDVM_Info.c_Proc_List[j].Cpu_Pct_Guest.ToString()
                            + " h%=" + CDVM_Info.c_Proc_List[j].Cpu_Pct_Hypervisor.ToString();
                        DbgLog.WrtMsg(10, Aline);
                    }
                }
            } else {
                DbgLog.WrtMsg(1, "ShowVMs: " + i + " not found.");
            }
        }
        // Appends to the label text reset at the start of this method, so the counts are not
        // repeated on later ticks.
        L_VM_SNames.Content += My_VMs.Count + " ( Active=" + Nactive + " UsingResources=" + Nres + " Saved=" + Nsaved + " Off=" + Noff + ")";
    }
    catch (Exception Ex) {
        L_Root_Debug.Content = "Err: ShowVMs:" + Ex.Message;
        if (DbgLog != null) DbgLog.WrtMsg(1, "ShowVMs: " + Ex.Message);
    }
    DbgLog.WrtMsg(6, "ShowVMs()END");
}
/// <summary>
/// Insertion into an already sorted list. A name equal to an existing one is placed before it.
/// </summary>
void AlphaInsertToList(List<String> DspLists,String VM_Name) {		// little rediculas with such small lists, but elegant just same
			for (int i=0;i<DspLists.Count;i++) {
				if (VM_Name.CompareTo(DspLists[i])<=0) {		// should put before me
					DspLists.Insert(i,VM_Name);
					return;
				}	
			}
			DspLists.Add(VM_Name);			// just so happens greater than
		}
		/// <summary>
		/// Repositions the VMs after a resize in list order, not in the group order set by ShowVMs.
		/// The next ShowVMs call restores the group order.
		/// </summary>
		public void Redisplay_VMs() {
			if (UseScrollBars) {
				Double VMareaWidthAvailable=SP_MAIN.ActualWidth-DP_TopLeft.ActualWidth;
				Double VMareaWidthUsed=My_VMs.Count*FIXED_VM_WIDTH;
				if (VMareaWidthUsed<VMareaWidthAvailable)
					VMareaWidthUsed=VMareaWidthAvailable;
				CNV_VMs.Width=VMareaWidthUsed;
			}
			if (My_VMs.Count>0) {
				Double WidthEach=0;
				if (UseScrollBars)
					WidthEach=FIXED_VM_WIDTH;
				else
					WidthEach=CNV_VMs.ActualWidth/My_VMs.Count;
				// display the data on the fly
				Double VMHeight=60;				// hard coded
				Double vmBorderH=20;
				Double AvailableHeight=CNV_VMs.ActualHeight-VMHeight-vmBorderH;
				for (int i=0;i<My_VMs.Count;i++) {
					My_VMs[i].SetSizePosition(AvailableHeight,(WidthEach*0.8),VMHeight,((WidthEach*0.1)+(WidthEach*i)));
				}
			}
		}
		/// <summary>
		/// Wipe out the VMs completely
		/// </summary>
		public void RemoveVMs() {
			// remove the GFX displays
			DbgLog.WrtMsg(5,"RemoveVMs()START");
			try {
				foreach (Class_Visual_VM Elem_I in My_VMs) {
					try {
						CNV_VMs.Children.Remove(Elem_I.GetImage());
					}
					catch (Exception Ex) {
						if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveVMs(Gfx): "+Ex.Message);
					}
				}
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveVMs(Gfxs): "+Ex.Message);
			}
			try {
				My_VMs.Clear();
			}
			catch (Exception Ex) {
				if (DbgLog!=null) DbgLog.WrtMsg(1,"RemoveVMs: "+Ex.Message);
			}
			DbgLog.WrtMsg(5,"RemoveVMs()END");
		}
		
		#endregion
		
	}
}
