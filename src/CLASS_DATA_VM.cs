/*
 * Keeps a live picture of one Hyper-V guest by polling WMI on a worker thread that the constructor
 * starts, and offers user actions that change the guest's state, shut it down or snapshot it. Each
 * pass of BgGatherer2 reads the host's root\CIMV2 performance counters and the
 * root\virtualization\v2 namespace, with root\virtualization as a fallback for two reads. While
 * the guest runs, it also reads the guest's own root\CIMV2, reached by DNS name. Results go into
 * the public data objects this class owns. Order within a pass matters: the computer-system read
 * refreshes EnabledState and InstanceName, which the memory-setting query, the running-only reads
 * and the shutdown action depend on. Most WMI property reads sit in their own try block, so one
 * unreadable value leaves its field as it was instead of ending the pass, while the worker thread
 * writes these fields without any locking in this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Management;
using System.Xml;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace HyperV_Mon
{
    // Various types for packet counting etc: uint, UInt32, UInt64
    public class Class_Data_VM
    {
        // ****** Data items for seen items
        public string c_Server_Name;                        // hostium servername    
        /// <summary>
        /// Used as the ElementName filter in the Msvm_ComputerSystem queries. With round brackets
        /// turned into square ones, it is also the instance name in the host performance-counter
        /// queries. An empty value skips the partition and balancer reads.
        /// </summary>
        public string c_VM_Name;                            // ElementName
        /// <summary>
        /// Used to reach the guest's own root\CIMV2 in Get_VM_OSMemory. An empty value also skips
        /// the computer-system, OS-memory and physical-memory queries, which test the length of
        /// this name rather than the VM name.
        /// </summary>
        public string c_Dns_Name;                           // Hostname from computersystem, or Hyper-V actual name from InstanceName
        public bool c_bUseV2;                               // True if Virtualization v2 is used instead of legacy virtualization connections
        /// <summary>
        /// Changed only through SetNumVirtualProcessors, which compares against it to decide
        /// whether c_Proc_List must be rebuilt. It starts at zero, so a first call with zero never
        /// creates the list.
        /// </summary>
        public Int32 c_Num_VirtualProcessors;               // Count of number of virtual processors
        /// <summary>
        /// Private so that it changes only through SetUpdated, ClearUpdated and IsUpdated; nothing
        /// inside this class sets or clears it, so its meaning per poll is decided by the code that
        /// calls those three methods.
        /// </summary>
        private bool c_Updated;                             // True if the VM was updated in the last poll for VMs
        /// <summary>
        /// Null until SetNumVirtualProcessors is first called with a nonzero count. When the count
        /// changes it is replaced by a new list rather than resized, so a reference taken earlier
        /// keeps pointing at the old entries.
        /// </summary>
        public List<Class_Data_VMVP_CPUINFO> c_Proc_List;   // CPU information for each virtual processor
        
        // Count of bad polls, for suppressing messages. Public so the main window can reset this after restoring a VM
        public int CountOfBadVMPolls;                       
        /// <summary>
        /// Incremented at the start of every BgGatherer2 pass, so the first pass sees 1. The KVP
        /// refresh keys off PollCounter % 10 == 1, which is passes 1, 11, 21 and so on. Being an
        /// unsigned 32-bit value, under default unchecked arithmetic it wraps to 0 after 4294967295
        /// passes.
        /// </summary>
        public UInt32 PollCounter;
        public bool isPopupActive;                          // True if the popup window for this VM is active

        // Item backgtound processing thread must use
        // This can be used to display the VM - will reflect the user selected value
        public VMDispCategories c_DisplayCategory = VMDispCategories.VMC_Off;

        /// <summary>
        /// Both "safe" properties return the stored strings exactly as held, with no escaping or
        /// bracket substitution applied, so a value taken from them still needs escaping before it
        /// goes into a WQL literal.
        /// </summary>
        public string c_safe_VM_Name
        {
            get { return c_VM_Name; }
        }
        public string c_safe_DNS_Name
        {
            get { return c_Dns_Name; }
        }

        /// <summary>
        /// Filled from two sides: Get_HV_PartitionData sets Memory_Installed and installvalid from
        /// host counters, while Get_VM_OSMemory sets Memory_Avail, the page-input rate and
        /// datavalid from inside the guest. Get_VM_PhysMem can also overwrite Memory_Installed when
        /// it is called.
        /// </summary>
        public Class_Data_VM_Memory c_Memory = new Class_Data_VM_Memory();
        /// <summary>
        /// Written only by Get_VM_SystemIO and Get_VM_TCPIP. Neither of them is called by
        /// BgGatherer2, so this object changes only when other code invokes those methods.
        /// </summary>
        public Class_Data_Root_IOINFO C_IoInfo = new Class_Data_Root_IOINFO();
        /// <summary>
        /// InstanceName and OnTimeInMilliseconds come from Get_HV_CompSystem. Reservation, Limit,
        /// DynamicMemoryEnabled and Weight come from Get_HV_MemSetting, which matches on that
        /// InstanceName and so needs it filled first. Execute_Shutdown also filters on
        /// InstanceName.
        /// </summary>
        public Class_Data_VM_Virtualization C_VirtInfo = new Class_Data_VM_Virtualization();
        /// <summary>
        /// Holds the raw dynamic-memory balancer counters read by Get_HV_BalancerData_DM. Its
        /// bIsResultValid tells whether the last attempt found and read a matching counter row.
        /// </summary>
        public Class_Data_VM_DynMem C_DynMemory = new Class_Data_VM_DynMem();
        /// <summary>
        /// Keeps both the latest and the previous raw IDE counters and timestamps, so a reader can
        /// turn the difference between two samples into a rate.
        /// </summary>
        public Class_Data_VM_IdeController C_IdeController = new Class_Data_VM_IdeController();
        /// <summary>
        /// Its EnabledState gates almost the whole pass in BgGatherer2. That state is refreshed by
        /// Get_HV_CompSystem, which itself runs only inside that gate.
        /// </summary>
        public Class_Data_MSVM_ComputerSystem C_ComputerSystem = new Class_Data_MSVM_ComputerSystem();
        /// <summary>
        /// Copied from the Realized Msvm_VirtualSystemSettingData object, which is reached through
        /// the computer-system association in Get_ViaHosted_Data.
        /// </summary>
        public Class_Data_MSVM_VirtualSystemSettingData C_VirtualSystemSettingData = new Class_Data_MSVM_VirtualSystemSettingData();
        /// <summary>
        /// Replaced by a newly built list each time a realized settings object is processed, rather
        /// than cleared and refilled. A reader holding the old reference therefore keeps the
        /// complete old list.
        /// </summary>
        public List<Class_Data_MSVM_GuestNetworkAdapterConfiguration> C_GuestNetworkAdapterConfigurations = new List<Class_Data_MSVM_GuestNetworkAdapterConfiguration>();
        /// <summary>
        /// Filled by parsing the guest's intrinsic KVP XML. While ProcessorArchitecture is still
        /// empty, every running pass refetches the KVP data instead of every tenth pass.
        /// </summary>
        public Class_KvpGuestIntrinsicExchangeItems C_Class_KvpGuestIntrinsicExchangeItems = new Class_KvpGuestIntrinsicExchangeItems();
        /// <summary>
        /// Receives the three disk metrics recognised in Get_VMMetrics. A value that cannot be
        /// parsed is stored as 0.
        /// </summary>
        public Class_Data_MSVM_Metrics C_Class_Data_MSVM_Metrics = new Class_Data_MSVM_Metrics();
        // Control of background poller
        private Int32 c_PollInterval = 1000;
        /// <summary>
        /// Tested once per iteration by BgThreadVm, which also sets it to true when the thread
        /// starts. EndBackground clears it.
        /// </summary>
        private bool c_continue = true;
        /// <summary>
        /// The worker thread that the constructor creates and starts, and that EndBackground
        /// aborts.
        /// </summary>
        private Thread c_BgGatherer;

        /// <summary>
        /// Stores the names, then starts the worker thread at once, so the first WMI pass can begin
        /// before the constructor has returned. PollInterval is in milliseconds. It sets both the
        /// sleep between passes and the divisor used for the guest page-input rate.
        /// </summary>
        public Class_Data_VM(string Servername, string VMname, string DnsName, Int32 PollInterval)
        {
            c_Server_Name = Servername;                 // Root\CIMV2 server. Should really be called the HOST servername
            c_VM_Name = VMname;
            c_Dns_Name = DnsName;
            Window1.DbgLog.WrtMsg(10, "New Data_VM " + DnsName);
            // Setup the polling system
            c_PollInterval = PollInterval;
            // c_PollInterval is assigned just before the thread is created, so the first pass and
            // its sleep already use the caller's value rather than the 1000 ms default.
            c_BgGatherer = new Thread(new ThreadStart(BgThreadVm));
            c_BgGatherer.Start();
        }

        // Class destructor
        ~Class_Data_VM()
        {
            // Reuses EndBackground. Its catch-all keeps an exception from Abort from escaping the
            // finalizer thread.
            EndBackground();
        }

        // Call this explicitly when You are removing a Data object from the list of same
        public void EndBackground()
        {
            Window1.DbgLog.WrtMsg(10, "Removing Data_VM " + c_Dns_Name);
            try
            {
                // The flag is cleared before Abort is called. If Abort throws, as it does on
                // runtimes without thread-abort support, the empty catch swallows the exception.
                // The cleared flag alone then ends the loop after the current pass and sleep.
                c_continue = false;
                c_BgGatherer.Abort();
            }
            catch
            {
            }
        }

        // Set the updated flag
        public void SetUpdated()
        {
            c_Updated = true;
        }

        // Clear the updated flag
        public void ClearUpdated()
        {
            c_Updated = false;
        }

        // Fetch the updated flag
        public bool IsUpdated()
        {
            return (c_Updated);
        }

        /// <summary>
        /// Rebuilds c_Proc_List only when the count differs, so repeated calls with the same count
        /// keep the per-processor data gathered so far. Example: going from 2 to 4 discards both
        /// existing entries and creates 4 fresh ones, and a second call with 4 changes nothing. A
        /// negative count is stored, but it yields an empty list because the loop body never runs.
        /// </summary>
        public void SetNumVirtualProcessors(Int32 num)
        {
            if (c_Num_VirtualProcessors != num)
            {
                c_Num_VirtualProcessors = num;
                c_Proc_List = new List<Class_Data_VMVP_CPUINFO>();
                for (int i = 0; i < num; i++)
                {
                    c_Proc_List.Add(new Class_Data_VMVP_CPUINFO());
                }
            }
        }

        // Escape a value for use inside a double-quoted WQL string literal
        private static string WqlEscape(string value)
        {
            // A null value passes through unchanged. C# string concatenation treats null as empty,
            // so callers that build a query from it get an empty literal instead of an exception
            // here.
            if (value == null)
                return value;
            // Backslashes are doubled before quotes are escaped. In the reverse order, the
            // backslash added in front of each quote would itself be doubled, leaving the quote
            // unescaped, and it would end the literal. Example: a\b becomes a\\b, and say"x
            // becomes say\"x.
            return value.Replace(@"\", @"\\").Replace("\"", "\\\"");
        }

        // ***************** Background processing

        // Background processing thread - handles back to back gathering of information
        public void BgThreadVm()
        {
            // Runs on the thread the constructor starts. Each iteration does a full gather and
            // then sleeps, so the gap between the starts of two passes is the gather time plus
            // c_PollInterval, not c_PollInterval alone.
            Window1.DbgLog.WrtMsg(10, "BgThreadVm Data_VM " + c_PollInterval.ToString() + "ms " + c_Dns_Name);
            c_continue = true;
            while (c_continue == true)
            {
                // Nothing in this loop catches exceptions, so the gather methods are expected to
                // handle their own WMI failures; an exception escaping BgGatherer2 would end the
                // thread.
                BgGatherer2();
                Thread.Sleep(c_PollInterval);
            }
            // Reached only when c_continue is seen false after a sleep. An Abort ends the thread
            // through a ThreadAbortException, and this line is then not logged.
            Window1.DbgLog.WrtMsg(10, "Terminating BgThreadVm Data_VM " + c_PollInterval.ToString() + "ms " + c_Dns_Name);
        }

        // Dispatcher thread - handles one pass at gathering
        public void BgGatherer(object sender, EventArgs e)
        {
            // Has the EventHandler signature, so it can be attached to an event such as a timer
            // tick. It runs one pass on whatever thread raises the event. That pass writes the
            // same fields as the worker loop, and this class takes no lock between them.
            BgGatherer2();
        }


        /// <summary>
        /// One full pass: host counters first, then the virtualization namespaces, then guest-side
        /// data while running, then disk metrics. The three host-counter reads come before
        /// Get_HV_CompSystem, so the gate they sit behind uses the EnabledState from the previous
        /// pass. The KVP and guest-memory reads further down see the state refreshed in this one.
        /// </summary>
        public void BgGatherer2()
        {
            int dbglvl = 10;
            PollCounter = PollCounter + 1;  // increment gatherer iteration
            Window1.DbgLog.WrtMsg(dbglvl, "BgGathererData_VM " + c_Dns_Name + " = " + c_VM_Name + " START");
            // Perform queries - connect to the one host root\cimv2, and root\virtualization for the specific VM
            string ConnectStringSvr = @"\\" + c_Server_Name + @"\root\CIMV2";
            // Three connection strings to the same host: CIMV2 for performance counters, and both
            // Hyper-V namespaces, so the reads can try v2 and fall back to the legacy one.
            string ConnectStringVirt = @"\\" + c_Server_Name + @"\root\virtualization";
            string ConnectStringVirtV2 = @"\\" + c_Server_Name + @"\root\virtualization\v2";

            // Only do this if EnabledState is not Disabled
            if (C_ComputerSystem.EnabledState != HV_EnabledStates.Disabled)
            {
                // EnabledState is refreshed only by Get_HV_CompSystem inside this block. Once a
                // pass reads Disabled, later passes skip every call here, that refresh included,
                // and the VM's data stays as it was.
                Get_HV_PartitionData(ConnectStringSvr);
                Get_HV_BalancerData_DM(ConnectStringSvr);
                Get_HV_IdeData(ConnectStringSvr);
                // Must run before Get_HV_MemSetting. It fills C_VirtInfo.InstanceName, which the
                // memory-setting filter matches on. When that name is empty, Get_HV_MemSetting
                // queries nothing.
                Get_HV_CompSystem(ConnectStringVirtV2, ConnectStringVirt);
                Get_HV_MemSetting(ConnectStringVirtV2, ConnectStringVirt);
                // Refreshes the realized settings data and rebuilds the guest network adapter list
                // on every pass that is not gated out. This includes each adapter's host-side
                // traffic counters, read from the host's CIMV2.
                Get_ViaHosted_Data(ConnectStringVirtV2, ConnectStringSvr);

                // This only gets executed while the VM is running
                if (C_ComputerSystem.EnabledState == HV_EnabledStates.Running)
                {
                    // Fetch KVP data if processor architecture is not filled in, otherwise every 10th poll
                    if ((C_Class_KvpGuestIntrinsicExchangeItems.ProcessorArchitecture == "") || ((PollCounter % 10) == 1))
                        Get_KVM_Data_When_Running(ConnectStringVirtV2, C_ComputerSystem.NameAsGuid);
                    // The KVP fetch just above runs on passes 1, 11, 21 and so on, or on every
                    // running pass while ProcessorArchitecture is still empty. This call talks to
                    // the guest itself by DNS name, so the guest must answer WMI. Its returned
                    // count replaces CountOfBadVMPolls, and one success resets it to 0, which
                    // turns full error logging back on.
                    CountOfBadVMPolls = Get_VM_OSMemory(@"\\" + c_Dns_Name + @"\root\CIMV2", CountOfBadVMPolls);
                }

                // Runs whenever the VM is not Disabled, even when it is not running. It switches
                // metric collection on again on every pass before reading the values.
                Get_VMMetrics(ConnectStringVirtV2);    // Could be a performance problem?
            }
            Window1.DbgLog.WrtMsg(dbglvl, "BgGatherer Data_VM " + c_Dns_Name + " = " + c_VM_Name + " END");
        }

        // Update the VM's received
        public void Get_HV_PartitionData(string ConnectStringSvr)
        {
            // This code fails with a hard error if the connection SVR is not configured
            try
            {
                // Only get vValues from partition if there is a valid c_VM_Name, otherwise it is earlier data from a defined guest Which has now been Removed
                // Example to get useable data:
                // Select * from Win32_PerfFormattedData_HvStats_HyperVHypervisorPartition WHERE Name = "WindowsServer2012R2(63a8d719-851c-49b6-a9b0-d8b6c3adf1b6):HvPt"
                string tmpname = c_VM_Name.Replace('(', '[').Replace(')', ']'); // workaround problem on Win8.1

                // tmpname is computed before this test, so a null c_VM_Name throws there. That
                // exception lands in the outer catch, which marks installed memory invalid. An
                // empty name skips the query and also marks the value invalid.
                if (c_VM_Name.Length > 0)
                {
                    // The counter instance is the bracket-substituted VM name followed by ":HvPt".
                    // For example, a VM named web(1) is looked up as web[1]:HvPt.
                    String Query1 = "Select * from Win32_PerfFormattedData_HvStats_HyperVHypervisorPartition WHERE Name = \"" +
                            WqlEscape(tmpname) + ":HvPt\"";
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringSvr, Query1);
                    // Matching rows are processed in turn, and with several matches the last one
                    // decides Memory_Installed. When no row matches, installvalid keeps whatever
                    // the previous pass left.
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        // Memory counted as 4KB pages, saved as bytes
                        UInt64 cntr = 0;
                        try
                        {
                            // Each page counter sits in its own try block, so a property that
                            // cannot be read or converted adds nothing while the others still
                            // count.
                            try
                            {
                                UInt64 ums64 = Convert.ToUInt64(wmi_HD.GetPropertyValue("Value1GGPApages"));
                                // One 1 GB page is 262144 pages of 4 KB, written here as 1024 *
                                // 256.
                                cntr = cntr + (ums64 * 1024 * 256);    // GPA pages in 1GB mode convert to 4KB pages
                            }
                            catch
                            {
                            }
                            try
                            {
                                UInt64 ums64 = Convert.ToUInt64(wmi_HD.GetPropertyValue("Value2MGPApages"));
                                // One 2 MB page is 512 pages of 4 KB, written here as 2 * 256.
                                cntr = cntr + (ums64 * 2 * 256);    // GPA pages in 2MB mode convert to 4KB pages
                            }
                            catch
                            {
                            }
                            try
                            {
                                UInt64 ums64 = Convert.ToUInt64(wmi_HD.GetPropertyValue("Value4KGPApages"));
                                cntr = cntr + ums64;    // GPA pages in 4KB mode
                            }
                            catch
                            {
                            }
                            try
                            {
                                UInt64 ums64 = Convert.ToUInt64(wmi_HD.GetPropertyValue("DepositedPages"));
                                cntr = cntr + ums64;    // Deposited pages are (assumed) 4KB ?
                            }
                            catch
                            {
                            }
                            // Worked example: 1 page of 1 GB, 3 of 2 MB and 100 of 4 KB give
                            // 262144 + 1536 + 100 = 263780 pages. That is stored as 263780 * 4096
                            // = 1080442880 bytes. A total of zero is treated as no data, not as an
                            // empty VM.
                            if (cntr > 0)
                            {
                                c_Memory.Memory_Installed = cntr * 4096;
                                c_Memory.installvalid = true;
                            }
                            else
                            {
                                Window1.DbgLog.WrtMsg(10, "Wrn: GetVM_BgGathererPartitionB[" + c_VM_Name + "]: No pages returned?");
                                Window1.DbgLog.WrtMsg(10, "     Query was: " + Query1);
                                c_Memory.installvalid = false;
                            }
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererPartitionA[" + c_VM_Name + "]: " + caughtexcept.Message);
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringSvr);
                            c_Memory.installvalid = false;
                        }
                    }
                    Searcher.Dispose();
                }
                else
                {
                    c_Memory.installvalid = false;
                }
            }
            catch (Exception caughtexcept)
            {
                // Catches failures of the connection or query as a whole, such as an unreachable
                // host or a rejected query, and marks installed memory invalid.
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererPartition[" + c_Dns_Name + "]: " + caughtexcept.Message);
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringSvr);
                c_Memory.installvalid = false;
            }
        }

        /// <summary>
        /// Reads the host's raw dynamic-memory balancer counters for this VM, matched by the
        /// bracket-substituted name with no suffix. Each property has its own try block, so a
        /// failed read keeps that field's previous value while bIsResultValid is still set to true.
        /// With no matching row the flag is left as it was. An empty VM name or a failed query sets
        /// it to false.
        /// </summary>
        public void Get_HV_BalancerData_DM(string ConnectStringSvr)
        {
            // This code fails with a hard error if the connection SVR is not configured
            try
            {
                // Only get vValues from partition if there is a valid c_VM_Name, otherwise it is earlier data from a defined guest Which has now been Removed
                if (c_VM_Name.Length > 0)
                {
                    // Workaround problem in Win8.1 WMI
                    string tmpname = c_VM_Name.Replace('(', '[').Replace(')', ']');
                    String Query1 = "Select * from Win32_PerfRawData_BalancerStats_HyperVDynamicMemoryVM WHERE Name = \"" + WqlEscape(tmpname) + "\"";
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringSvr, Query1);
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        try
                        {
                            try
                            {
                                // Values are narrowed to 32 bits. A reading above UInt32.MaxValue
                                // makes Convert.ToUInt32 throw, and that field keeps its old
                                // value.
                                C_DynMemory.AveragePressure = Convert.ToUInt32(wmi_HD.GetPropertyValue("AveragePressure"));
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_DynMemory.CurrentPressure = Convert.ToUInt32(wmi_HD.GetPropertyValue("CurrentPressure"));
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_DynMemory.MaximumPressure = Convert.ToUInt32(wmi_HD.GetPropertyValue("MaximumPressure"));
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_DynMemory.MinimumPressure = Convert.ToUInt32(wmi_HD.GetPropertyValue("MinimumPressure"));
                            }
                            catch
                            {
                            }

                            try
                            {
                                C_DynMemory.GuestVisiblePhysicalMemory = Convert.ToUInt32(wmi_HD.GetPropertyValue("GuestVisiblePhysicalMemory"));
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_DynMemory.PhysicalMemory = Convert.ToUInt32(wmi_HD.GetPropertyValue("PhysicalMemory"));
                            }
                            catch
                            {
                            }

                            try
                            {
                                C_DynMemory.SmartPagingWorkingSetSize = Convert.ToUInt32(wmi_HD.GetPropertyValue("SmartPagingWorkingSetSize"));
                            }
                            catch
                            {
                            }

                            // Indicate if the result is valid
                            C_DynMemory.bIsResultValid = true;
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererDM[" + c_VM_Name + "]: " + caughtexcept.Message);
                            C_DynMemory.bIsResultValid = false;
                        }
                    }
                    Searcher.Dispose();
                }
                else
                {
                    C_DynMemory.bIsResultValid = false;
                }
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererDM[" + c_Dns_Name + "]: " + caughtexcept.Message);
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringSvr);
                C_DynMemory.bIsResultValid = false;
            }
        }

        /// <summary>
        /// Reads the emulated IDE controller counters for this VM from the host, matched by the
        /// bracket-substituted name plus ":Ide Controller". Unlike the other host reads, it tests
        /// c_Server_Name rather than the VM name. It has no else branch, so an empty server name
        /// leaves bIsResultValid unchanged.
        /// </summary>
        public void Get_HV_IdeData(string ConnectStringSvr)
        {
            // NB from testing, "Virtual IDE Controller", has embedded spaces, but the WMIc name has an underscore in the virtual
            // name. Hyper-V appears to adjust the names to remove embedded spaces, it uess underscores for linux 
            // that are modified for Windows with spaces.
            // Example filter from Powershell:
            // get-claess win32_PerfRawData_IdePerfProvider_HyperVVirtual*
            //  [0000] win32_PerfRawData_IdePerfProvider_HyperVVirtualIDEControllerEmulated  
            //  [0001] win32_PerfRawData_IdePerfProvider_HyperVVirtualIDEControllerSynthetic
            // 
            //  get-childitem | where-object name -like "*ide*"
            try
            {
                if (c_Server_Name.Length > 0)
                {
                    // Workaround problem in Win8.1 WMI, fails on brackets being present in names
                    string tmpname = c_VM_Name.Replace('(', '[').Replace(')', ']');
                    String Query1 = "Select * from Win32_PerfRawData_IdePerfProvider_HyperVVirtualIDEControllerEmulated" +
                        " WHERE Name = \"" + WqlEscape(tmpname) + ":Ide Controller\"";
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringSvr, Query1);
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        try
                        {

                            // The current values are copied into the Prev_ fields before the new
                            // sample overwrites them, which gives a reader two samples to compare.
                            // If a property read below fails, that field's current and previous
                            // values end up equal, so its difference for this pass is zero.
                            C_IdeController.Prev_ReadBytes = C_IdeController.ReadBytes;
                            C_IdeController.Prev_ReadSectors = C_IdeController.ReadSectors;
                            C_IdeController.Prev_WriteBytes = C_IdeController.WriteBytes;
                            C_IdeController.Prev_WriteSectors = C_IdeController.WriteSectors;
                            C_IdeController.Prev_Timestamp_PerfTime = C_IdeController.Timestamp_PerfTime;
                            C_IdeController.Prev_Timestamp_Sys100NS = C_IdeController.Timestamp_Sys100NS;

                            try
                            {
                                // These raw PerfRawData values keep growing from sample to sample.
                                // A rate is the change in a counter divided by the change in
                                // Timestamp_Sys100NS, which counts in 100-nanosecond units.
                                C_IdeController.ReadBytes = Convert.ToUInt64(wmi_HD.GetPropertyValue("ReadBytesPersec"));
                            }
                            catch
                            {
                            } 
                            try
                            {
                                C_IdeController.ReadSectors = Convert.ToUInt64(wmi_HD.GetPropertyValue("ReadSectorsPersec"));
                            }
                            catch
                            {
                            } 
                            try
                            {
                                C_IdeController.WriteBytes = Convert.ToUInt64(wmi_HD.GetPropertyValue("WriteBytesPersec"));
                            }
                            catch
                            {
                            } 
                            try
                            {
                                C_IdeController.WriteSectors = Convert.ToUInt64(wmi_HD.GetPropertyValue("WriteSectorsPersec"));
                            }
                            catch
                            {
                            } 
                            try
                            {
                                C_IdeController.Timestamp_PerfTime = Convert.ToUInt64(wmi_HD.GetPropertyValue("Timestamp_PerfTime"));
                            }
                            catch
                            {
                            } 
                            try
                            {
                                C_IdeController.Timestamp_Sys100NS = Convert.ToUInt64(wmi_HD.GetPropertyValue("Timestamp_Sys100NS"));
                            }
                            catch
                            {
                            } 

                            // Indicate if the result is valid
                            C_IdeController.bIsResultValid = true;
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererIDEa[" + c_VM_Name + "]: " + caughtexcept.Message);
                            C_IdeController.bIsResultValid = false;
                        }
                    }
                    Searcher.Dispose();
                }
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererIDE[" + c_VM_Name + "]: " + caughtexcept.Message);
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringSvr);
                C_IdeController.bIsResultValid = false;
            }
        }

        // Get virtualization info
        public void Get_HV_CompSystem(string ConnectStringVirtV2, string ConnectStringVirt)
        {
            // Set only after a v2 row has been read through all of its unguarded fields. If it
            // stays false, the legacy namespace is tried below, and that fallback fills only the
            // on-time and the instance name.
            bool CompVirt = false;      // true if the VM computer system info worked
            // Try to use the VIRTV2 hyper-v connector first
            try
            {
                // Only get vValues from partition if there is a valid c_VM_Name, otherwise it is earlier data from a defined guest Which has now been Removed
                if (c_Dns_Name.Length > 0)
                {
                    // The v2 query uses the VM name as stored, without the bracket substitution
                    // that the legacy query below applies.
                    String Query1 = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + WqlEscape(c_VM_Name) + "\"";
                                  
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringVirtV2, Query1);
                    // When several systems share the ElementName, each row overwrites the previous
                    // one, so the last row returned wins. CompVirt becomes true if any row
                    // succeeds.
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        try
                        {
                            // OnTimeInMilliseconds, Name and Caption have no try block of their
                            // own. If any of them fails, the row's catch below resets the on-time
                            // and the instance name, and CompVirt stays false unless another row
                            // succeeds.
                            C_VirtInfo.OnTimeInMilliseconds = Convert.ToUInt64(wmi_HD.GetPropertyValue("OnTimeInMilliseconds"));
                            C_ComputerSystem.OnTimeInMilliseconds = C_VirtInfo.OnTimeInMilliseconds;
                            // Name becomes C_VirtInfo.InstanceName. That is the key for
                            // Get_HV_MemSetting's InstanceID prefix match and for
                            // Execute_Shutdown's SystemName filter.
                            C_VirtInfo.InstanceName = Convert.ToString(wmi_HD.GetPropertyValue("Name"));
                            C_ComputerSystem.Caption = Convert.ToString(wmi_HD.GetPropertyValue("Caption"));
                            try
                            {
                                C_ComputerSystem.CommunicationStatus = Convert.ToUInt16(wmi_HD.GetPropertyValue("CommunicationStatus"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.Description = Convert.ToString(wmi_HD.GetPropertyValue("Description"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                // The EnabledState refreshed here is what BgGatherer2 tests on the
                                // next pass and, later in this pass, for the running-only reads. A
                                // failed read keeps the previous state.
                                C_ComputerSystem.EnabledState = (HV_EnabledStates)Convert.ToInt32(wmi_HD.GetPropertyValue("EnabledState"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.FailedOverReplicationType = (HV_ReplicationTypes)Convert.ToInt32(wmi_HD.GetPropertyValue("FailedOverReplicationType"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.HealthState = (HV_HealthStates)Convert.ToInt32(wmi_HD.GetPropertyValue("HealthState"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                // WMI returns these dates as DMTF datetime strings, and
                                // ManagementDateTimeConverter turns them into DateTime values. An
                                // empty or malformed string throws, and the field keeps its
                                // previous value.
                                C_ComputerSystem.InstallDate = ManagementDateTimeConverter.ToDateTime(Convert.ToString(wmi_HD.GetPropertyValue("InstallDate")));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.LastReplicationTime = ManagementDateTimeConverter.ToDateTime(Convert.ToString(wmi_HD.GetPropertyValue("LastReplicationTime")));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.LastReplicationType = (HV_ReplicationTypes)Convert.ToInt32(wmi_HD.GetPropertyValue("LastReplicationType"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                // The array cast fails for a null property, and val[0] fails for
                                // an empty array. In either case the catch sets both status slots
                                // to their no-status values. With a single element, the second
                                // slot gets NoExtraStatus.
                                UInt16[] val = (UInt16[])wmi_HD.GetPropertyValue("OperationalStatus");  // Array of operational status info
                                C_ComputerSystem.OperationalStatus0 = (HV_OperationalStatus0)val[0];
                                if (val.Length > 1)
                                    C_ComputerSystem.OperationalStatus1 = (HV_OperationalStatus1)val[1];
                                else
                                    C_ComputerSystem.OperationalStatus1 = HV_OperationalStatus1.NoExtraStatus;
                            }
                            catch
                            {
                                C_ComputerSystem.OperationalStatus0 = HV_OperationalStatus0.NoStatus;
                                C_ComputerSystem.OperationalStatus1 = HV_OperationalStatus1.NoExtraStatus;
                            } 

                            try
                            {
                                C_ComputerSystem.ProcessId = Convert.ToUInt32(wmi_HD.GetPropertyValue("ProcessId"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.ReplicationHealth = (HV_ReplicationHealths)Convert.ToInt32(wmi_HD.GetPropertyValue("ReplicationHealth"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.ReplicationMode = (HV_ReplicationModes)Convert.ToInt32(wmi_HD.GetPropertyValue("ReplicationMode"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.ReplicationState = (HV_ReplicationStates)Convert.ToInt32(wmi_HD.GetPropertyValue("ReplicationState"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.ReplicationType = (HV_ReplicationTypes)Convert.ToInt32(wmi_HD.GetPropertyValue("ReplicationType"));
                            }
                            catch
                            {
                            } 

                            try
                            {
                                C_ComputerSystem.RequestedState = (HV_RequestedStates)Convert.ToInt32(wmi_HD.GetPropertyValue("RequestedState"));
                            }
                            catch
                            {
                            } 
                           
                            try
                            {
                                C_ComputerSystem.TimeOfLastConfigurationChange = ManagementDateTimeConverter.ToDateTime(Convert.ToString(wmi_HD.GetPropertyValue("TimeOfLastConfigurationChange")));
                            }
                            catch
                            {
                                // Unlike the neighbouring fields, a failed read here resets the
                                // value to DateTime.MinValue instead of keeping the previous one,
                                // so MinValue stands for an unknown time.
                                C_ComputerSystem.TimeOfLastConfigurationChange = DateTime.MinValue;
                            }
                            try
                            {
                                C_ComputerSystem.TransitioningToState = (HV_RequestedStates)Convert.ToInt32(wmi_HD.GetPropertyValue("TransitioningToState"));
                            }
                            catch
                            {
                            }

                            // Indicate Computer System query was successful
                            CompVirt = true;
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererCSV2a[" + c_VM_Name + "]: " + caughtexcept.Message);
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringVirt);
                            // Clearing InstanceName here makes Get_HV_MemSetting skip both of its
                            // queries in this pass, unless a later row fills the name again.
                            C_VirtInfo.OnTimeInMilliseconds = 0;
                            C_VirtInfo.InstanceName = "";
                        }
                    }
                    Searcher.Dispose();
                }
            }
            catch (Exception caughtexcept)
            {
                // Reached when the v2 namespace itself cannot be queried. The legacy fallback
                // below still runs, because CompVirt is still false.
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererCSV2[" + c_VM_Name + "]: " + caughtexcept.Message);
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringVirt);
                C_VirtInfo.OnTimeInMilliseconds = 0;
                C_VirtInfo.InstanceName = "";
            }

            // If the VIRTV2 didn't work, try the original VIRT connector
            if (CompVirt == false)
            {
                try
                {
                    // Only get vValues from partition if there is a valid c_VM_Name, otherwise it is earlier data from a defined guest Which has now been Removed
                    if (c_Dns_Name.Length > 0)
                    {
                        // Workaround problem in Win8.1 WMI
                        string tmpname = c_VM_Name.Replace('(', '[').Replace(')', ']');
                        // In the legacy fallback the name is bracket-substituted, and only
                        // OnTimeInMilliseconds and InstanceName are read. Every other
                        // C_ComputerSystem field, EnabledState included, keeps its earlier value.
                        String Query1 = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + WqlEscape(tmpname) + "\"";
                        ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringVirt, Query1);
                        foreach (ManagementObject wmi_HD in Searcher.Get())
                        {
                            try
                            {
                                C_VirtInfo.OnTimeInMilliseconds = Convert.ToUInt64(wmi_HD.GetPropertyValue("OnTimeInMilliseconds"));
                                C_VirtInfo.InstanceName = Convert.ToString(wmi_HD.GetPropertyValue("Name"));
                            }
                            catch (Exception caughtexcept)
                            {
                                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererCSV1a[" + c_VM_Name + "]: " + caughtexcept.Message);
                                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringVirt);
                                C_VirtInfo.OnTimeInMilliseconds = 0;
                                C_VirtInfo.InstanceName = "";
                            }
                        }
                        Searcher.Dispose();
                    }
                }
                catch (Exception caughtexcept)
                {
                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererCSV1[" + c_VM_Name + "]: " + caughtexcept.Message);
                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringVirt);
                    C_VirtInfo.OnTimeInMilliseconds = 0;
                    C_VirtInfo.InstanceName = "";
                }
            }
        }

        // Get memory settings querying Msvm_MemorySettingData based on the InstanceName
        public void Get_HV_MemSetting(string ConnectStringVirtV2, string ConnectStringVirt)
        {
            // Becomes true only when a v2 row's InstanceID matches and all four of its reads
            // succeed. In every other case the legacy namespace is queried as well.
            bool V2Matched = false;

            // Try V2 connection first
            if (C_VirtInfo.InstanceName.Length != 0)
            {
                // Every memory setting object on the host is fetched and then filtered here. The
                // work therefore grows with the number of settings objects on the host, not with
                // this one VM.
                string Query1 = "SELECT * FROM Msvm_MemorySettingData";
                try
                {
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringVirtV2, Query1);
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        // Crude means to find the one we want. For some reason Associator class does not work well for V2
                        // Associator -> ComputerSystem -> VirtualSystemSettingData -> 
                        try
                        {
                            // A match is any InstanceID that starts with "Microsoft:" plus the
                            // instance name. Several objects can match, and each one overwrites
                            // the four values, so the last one returned wins.
                            if (Convert.ToString(wmi_HD.GetPropertyValue("InstanceID")).StartsWith("Microsoft:" + C_VirtInfo.InstanceName))
                            {
                                C_VirtInfo.Reservation = Convert.ToUInt64(wmi_HD.GetPropertyValue("Reservation"));
                                C_VirtInfo.Limit = Convert.ToUInt64(wmi_HD.GetPropertyValue("Limit"));
                                C_VirtInfo.DynamicMemoryEnabled = Convert.ToBoolean(wmi_HD.GetPropertyValue("DynamicMemoryEnabled"));
                                C_VirtInfo.Weight = Convert.ToUInt64(wmi_HD.GetPropertyValue("Weight"));
                                // A match stops the V1 query from running below.
                                V2Matched = true;
                            }
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererMSDV2a[" + c_VM_Name + "]: " + caughtexcept.Message);
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringVirt);
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Query was: " + Query1);
                            // A row that fails zeroes all four values. A later matching row can
                            // still fill them and set V2Matched.
                            C_VirtInfo.Reservation = 0;
                            C_VirtInfo.Limit = 0;
                            C_VirtInfo.DynamicMemoryEnabled = false;
                            C_VirtInfo.Weight = 0;
                        }
                    }
                    Searcher.Dispose();
                }
                catch
                {
                }
            }

            // If that didn't work, try the V1 connection 
            if (V2Matched == false && C_VirtInfo.InstanceName.Length != 0)
            {
                // Runs when v2 found no complete match, which includes the case where the v2 query
                // threw. An empty InstanceName skips both blocks, and the four values from earlier
                // passes remain.
                string Query1 = "SELECT * FROM Msvm_MemorySettingData";
                try
                {
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringVirt, Query1);
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        try
                        {
                            // Search in the set of objects for the one we want
                            if (Convert.ToString(wmi_HD.GetPropertyValue("InstanceID")).StartsWith("Microsoft:" + C_VirtInfo.InstanceName))
                            {
                                C_VirtInfo.Reservation = Convert.ToUInt64(wmi_HD.GetPropertyValue("Reservation"));
                                C_VirtInfo.Limit = Convert.ToUInt64(wmi_HD.GetPropertyValue("Limit"));
                                C_VirtInfo.DynamicMemoryEnabled = Convert.ToBoolean(wmi_HD.GetPropertyValue("DynamicMemoryEnabled"));
                                C_VirtInfo.Weight = Convert.ToUInt64(wmi_HD.GetPropertyValue("Weight"));
                            }
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererMSDV1a[" + c_VM_Name + "]: " + caughtexcept.Message);
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringVirt);
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Query was: " + Query1);
                            C_VirtInfo.Reservation = 0;
                            C_VirtInfo.Limit = 0;
                            C_VirtInfo.DynamicMemoryEnabled = false;
                            C_VirtInfo.Weight = 0;
                        }
                    }
                    Searcher.Dispose();
                }
                catch (Exception caughtexcept)
                {
                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGathererMSDV1[" + c_VM_Name + "]: " + caughtexcept.Message);
                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectStringVirt);
                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Query was: " + Query1);
                    C_VirtInfo.Reservation = 0;
                    C_VirtInfo.Limit = 0;
                    C_VirtInfo.DynamicMemoryEnabled = false;
                    C_VirtInfo.Weight = 0;
                }
            }
        }

        // Find the computer system of the VM and follow its association to Msvm_VirtualSystemSettingData
        private void Get_ViaHosted_Data(string ConnectStringVirtV2, string ConnectStringSvr)
        {
            // Finds the VM in v2 by its stored name. For each match it asks WMI for the associated
            // settings objects and passes that searcher on. The outer catch writes no log entry,
            // so an unreachable namespace silently leaves the settings and the adapter list
            // unchanged.
            try
            {
                string Query1 = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + WqlEscape(c_VM_Name) + "\"";
                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringVirtV2, Query1);
                foreach (ManagementObject wmi_HD in Searcher.Get())
                {
                    try
                    {
                        // One result for each machine we find
                        string Query2 = "ASSOCIATORS OF {" + wmi_HD.Path + "} WHERE ResultClass = Msvm_VirtualSystemSettingData";
                        // The ASSOCIATORS OF query embeds the full WMI path of the computer system
                        // from the first query. That path names this one object even when several
                        // VMs share an ElementName.
                        ManagementObjectSearcher Searcher2 = new ManagementObjectSearcher(ConnectStringVirtV2, Query2);
                        Get_Related_VirtualSystemSettingData(Searcher2, ConnectStringSvr);
                        // Disposed only after Get_Related_VirtualSystemSettingData returns,
                        // because that method runs the search itself.
                        Searcher2.Dispose();
                    }
                    catch (Exception caughtexcept)
                    {
                        Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: TT GetMsvm_ComputerSystem2: " + caughtexcept.Message);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Get information about the KVM agent
        private void Get_KVM_Data_When_Running(string ConnectStringVirtV2, string nameAsGuid)
        {
            // Connect to the KVM component for a Guest using the NameAsGuid property of the Computer System
            try
            {
                // SELECT GuestIntrinsicExchangeItems FROM MSVM_KvpExchangeComponent WHERE SystemName = "863FEB7F-3FEF-48D7-B1E5-19E21EA58E1F"
                string Query1 = "SELECT GuestIntrinsicExchangeItems FROM MSVM_KvpExchangeComponent WHERE SystemName = \"" + WqlEscape(nameAsGuid) + "\"";
                // Only the GuestIntrinsicExchangeItems property is selected. The SystemName filter
                // is the computer system's NameAsGuid, which BgGatherer2 passes in.
                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringVirtV2, Query1);
                foreach (ManagementObject wmi_HD in Searcher.Get())
                {
                    try
                    {
                        // Return an array item which should have just one item in it (not clear why its an array)
                        string[] sarr = (string[])wmi_HD.GetPropertyValue("GuestIntrinsicExchangeItems");

                        // Take the output and xml-ize it
                        string stradd = "";
                        // The array elements are joined into one string. A null property makes the
                        // cast give null and this loop throw, and the row's catch logs that as a
                        // parse error.
                        foreach (string s in sarr)
                        {
                            stradd = stradd + s;
                        }
                        if (stradd.StartsWith("{"))
                        {
                            // When the joined text starts with a brace, both the first and the
                            // last character are dropped. For example, {<INSTANCE>...</INSTANCE>}
                            // becomes <INSTANCE>...</INSTANCE>.
                            stradd = stradd.Substring(1, stradd.Length - 2);
                        }

                        // Example XML format is simply:
                        // <KVPSTUF><INSTANCE CLASSNAME="Msvm_KvpExchangeDataItem"><PROPERTY NAME="CurrentlyAvailable" TYPE="boolean"><VALUE>true</VALUE></PROPERTY></INSTANCE></KVPSTUFF>
                        System.Xml.XmlReader xmlr = System.Xml.XmlReader.Create(new System.IO.StringReader("<KVPSTUFF>" + stradd + "</KVPSTUFF>"));
                        // The joined fragments are wrapped in a KVPSTUFF root element, so several
                        // INSTANCE elements form one well-formed document for the reader.
                        while (xmlr.Read())
                        {
                            XmlNodeType ntype = xmlr.NodeType;
                            if (ntype == XmlNodeType.Element)
                            {
                                // Element names are upper-cased before matching, so INSTANCE,
                                // Instance and instance are all handled alike.
                                string elename = xmlr.Name.ToUpper();
                                switch (elename)
                                {
                                    case "KVPSTUFF":
                                        break;
                                    case "INSTANCE":
                                        // Schema: <PROPERTY NAME="CurrentlyAvailable" TYPE="boolean"><VALUE>true</VALUE></PROPERTY>
                                        // Read all the properties, since we are after 8 different values
                                        XmlReader propr = xmlr.ReadSubtree();   // Should indicate Element node upon entry, with ReadState.Interactive
                                        // entryc counts PROPERTY elements within one INSTANCE, and
                                        // itemData and itemName start empty again for each instance.
                                        int entryc = 0;                 // PROPERTY entry count
                                        string itemData = "";           // The item's data
                                        string itemName = "";           // The item's name, one of a set
                                        // The subtree reader ends with this INSTANCE, so entryc
                                        // counts only the PROPERTY elements inside it before the
                                        // outer reader moves on.
                                        while (propr.Read())
                                        {
                                            ntype = propr.NodeType;
                                            if (ntype == XmlNodeType.Element)
                                            {
                                                elename = propr.Name.ToUpper();
                                                switch (elename)
                                                {
                                                    case "PROPERTY":
                                                        // The PROPERTY elements of an INSTANCE are counted
                                                        // in document order. The one at index 1 is read into
                                                        // "itemData" and the one at index 5 into "itemName", so
                                                        // the parse depends on this fixed layout.
                                                        if (entryc == 1)    // Data, index is 1 (0 checks that it should indicate an element, see schema)
                                                        {
                                                            // A nested subtree reader is used so that the scan
                                                            // for VALUE cannot run past the end of this PROPERTY
                                                            // into the next one.
                                                            XmlReader subtreer = propr.ReadSubtree();
                                                            if (subtreer != null)
                                                            {
                                                                while (subtreer.Read())
                                                                {
                                                                    // Read the sub
                                                                    if (subtreer.NodeType == XmlNodeType.Element)
                                                                    {
                                                                        if (subtreer.Name.ToUpper().Equals("VALUE"))
                                                                        {
                                                                            // ReadInnerXml returns the content as markup, so an
                                                                            // entity such as &amp; in a value is kept in its
                                                                            // escaped form rather than decoded.
                                                                            itemData = subtreer.ReadInnerXml();
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        // The index 5 PROPERTY holds the item's name, so the
                                                        // switch below runs on "itemName" and stores "itemData"
                                                        // as the data.
                                                        if ((entryc == 5) && (itemData.Length > 0))    // Name
                                                        {
                                                            XmlReader subtreer = propr.ReadSubtree();
                                                            if (subtreer != null)
                                                            {
                                                                while (subtreer.Read())
                                                                {
                                                                    // Read the sub
                                                                    if (subtreer.NodeType == XmlNodeType.Element)
                                                                    {
                                                                        if (subtreer.Name.ToUpper().Equals("VALUE"))
                                                                        {
                                                                            itemName = subtreer.ReadInnerXml();
                                                                        }
                                                                    }
                                                                }
                                                                // The match is case-insensitive through ToUpper.
                                                                // Each recognised name copies itemData into one
                                                                // field of the KVP object, and an unrecognised name
                                                                // is only logged at level 2.
                                                                switch (itemName.ToUpper())
                                                                {
                                                                    case "CSDVERSION":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.CSDVersion = itemData;
                                                                        break;
                                                                    case "FULLYQUALIFIEDDOMAINNAME":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.FullyQualifiedDomainName = itemData;
                                                                        break;
                                                                    case "INTEGRATIONSERVICESVERSION":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.IntegrationServicesVersion = itemData;
                                                                        break;
                                                                    case "NETWORKADDRESSIPV4":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.NetworkAddressIPv4 = itemData;
                                                                        break;
                                                                    case "NETWORKADDRESSIPV6":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.NetworkAddressIPv6 = itemData;
                                                                        break;
                                                                    case "OSBUILDNUMBER":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OsBuildNumber = itemData;
                                                                        break;
                                                                    case "OSEDITIONID":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OSEditionId = itemData;
                                                                        break;
                                                                    case "OSMAJORVERSION":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OSMajorVersion = itemData;
                                                                        break;
                                                                    case "OSMINORVERSION":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OSMinorVersion = itemData;
                                                                        break;
                                                                    case "OSNAME":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OSName = itemData;
                                                                        break;
                                                                    case "OSPLATFORMID":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OSPlatformId = itemData;
                                                                        break;
                                                                    case "OSSIGNATURE":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OSSignature = itemData;
                                                                        break;
                                                                    case "OSVENDOR":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OSVendor = itemData;
                                                                        break;
                                                                    case "OSVERSION":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.OSVersion = itemData;
                                                                        break;
                                                                    case "PROCESSORARCHITECTURE":
                                                                        // Codes 0 and 9 are shown as x86 and x64, and any
                                                                        // other code is stored as its raw text. Either way
                                                                        // the field is no longer empty, which ends the
                                                                        // every-pass refetch in BgGatherer2.
                                                                        switch (itemData)
                                                                        {
                                                                            // This is a guess that the codes are same as for Guest OS information
                                                                            case "0":
                                                                                C_Class_KvpGuestIntrinsicExchangeItems.ProcessorArchitecture = "x86";
                                                                                break;
                                                                            case "9":
                                                                                C_Class_KvpGuestIntrinsicExchangeItems.ProcessorArchitecture = "x64";
                                                                                break;
                                                                            default: // unknown
                                                                                C_Class_KvpGuestIntrinsicExchangeItems.ProcessorArchitecture = itemData;
                                                                                break;
                                                                        }
                                                                        break;
                                                                    case "PRODUCTTYPE":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.ProductType = itemData;
                                                                        break;
                                                                    case "RDPADDRESSIPV4":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.RdpAddressIPv4 = itemData;
                                                                        break;
                                                                    case "RDPADDRESSIPV6":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.RdpAddressIpV6 = itemData;
                                                                        break;
                                                                    case "SERVICEPACKMAJOR":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.ServicePackMajor = itemData;
                                                                        break;
                                                                    case "SERVICEPACKMINOR":
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.ServicePackMinor = itemData;
                                                                        break;
                                                                    case "SUITEMASK":   // "suitemask" is another product type ID, 0x8730 is Workstation
                                                                        C_Class_KvpGuestIntrinsicExchangeItems.SuiteMask = itemData;
                                                                        break;
                                                                    default:
                                                                        Window1.DbgLog.WrtMsg(2, "Is unknown=" + itemName.ToUpper());
                                                                        break;
                                                                }
                                                            }
                                                        }
                                                        // The count moves on for every PROPERTY, including
                                                        // the ones that are not read, so positions 1 and 5
                                                        // refer to document order within the instance.
                                                        entryc = entryc + 1;
                                                        break;
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        // Elements at this level other than KVPSTUFF and INSTANCE
                                        // are logged at level 2 and then skipped.
                                        Window1.DbgLog.WrtMsg(2, "Unknown element " + xmlr.Name);
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception caughtexcept)
                    {
                        // A parse failure ends processing of this component's text. Fields already
                        // assigned from earlier items keep their new values.
                        Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "ParseErr: Get_KVM_Data_When_Running[" + c_Dns_Name + "]: " + caughtexcept.Message);
                    }
                }
                Searcher.Dispose();
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_KVM_Data_When_Running[" + c_Dns_Name + "]: " + caughtexcept.Message);
            }
        }

        /// <summary>
        /// Reads available bytes and the page-input counter from the guest's own CIMV2 and returns
        /// the updated bad-poll count, which the caller stores back. Errors are logged while the
        /// count is below 5, one suppression notice is written when it equals 5, and nothing after
        /// that. Example: from 0, five failing passes log normally, the sixth writes the notice,
        /// later ones stay silent, and one successful AvailableBytes read resets the count to 0.
        /// </summary>
        public Int32 Get_VM_OSMemory(string ConnectString2VM, Int32 countofbadpolls)
        {
            // Collect the count of bad polls
            Int32 bc = countofbadpolls;
            Int32 NoBad = 5;
            Int32 DbgLvlD = 2;

            UInt64 vIntermediate = 0;

            // This code fails with a hard error if the connection is not configured
            try
            {
                // An empty DNS name skips the query and marks the guest data invalid, without
                // counting a bad poll.
                if (c_Dns_Name.Length > 0)
                {
                    // Use WMI, its faster most of the time (NB: vs Management Object Formatter design method)
                    string Query1 = "SELECT AvailableBytes, PagesInputPerSec FROM Win32_PerfRawData_PerfOS_Memory";
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectString2VM, Query1);
                    // When no row is returned, both the count and datavalid are left as they were.
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        try
                        {
                            try
                            {
                                c_Memory.Memory_Avail = Convert.ToUInt64(wmi_HD.GetPropertyValue("AvailableBytes"));
                                Window1.DbgLog.WrtMsg(DbgLvlD, "Info: GetVM_BgGatherer_1a[" + c_Dns_Name + "]: Successfully read");
                                // The count is reset before the page counter is read. A
                                // page-counter failure in the same row therefore starts counting
                                // again from 1.
                                bc = 0;
                                c_Memory.datavalid = true;
                            }
                            catch (Exception caughtexcept)
                            {
                                if (bc < NoBad)
                                {
                                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer_1a[" + c_Dns_Name + "]: " + caughtexcept.Message);
                                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectString2VM);
                                }
                                else if (bc == NoBad)
                                {
                                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer_1a[" + c_Dns_Name + "]: Duplicate messages suppressed.");
                                }
                                // One row can add to the count more than once, for example by 2
                                // when both reads fail, so the suppression point can be reached in
                                // fewer passes than five.
                                bc = bc + 1;
                                c_Memory.datavalid = false;
                            }
                            try
                            {
                                vIntermediate = Convert.ToUInt64(wmi_HD.GetPropertyValue("PagesInputPerSec"));
                                // The counter is cumulative, so the rate is the difference from
                                // the previous poll, scaled from the poll interval to one second.
                                // Example: 1500 now, 1000 before, 1000 ms interval gives (500 *
                                // 1000) / 1000 = 500 per second. A counter that restarted below
                                // the previous value, as after a guest reboot, gives 0 this poll.
                                c_Memory.Memory_PagesInputPerSec = (vIntermediate < c_Memory.Memory_PagesInputLast) ? 0 : ((vIntermediate - c_Memory.Memory_PagesInputLast) * 1000) / ((UInt64)c_PollInterval);
                                // The raw sample is saved only after the rate has been worked out,
                                // so the next pass compares against this one. If the conversion
                                // above throws, the saved sample is not updated. The elapsed time
                                // is taken to be c_PollInterval rather than measured.
                                c_Memory.Memory_PagesInputLast = vIntermediate;
                            }
                            catch (Exception caughtexcept)
                            {
                                if (bc < NoBad)
                                {
                                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer_3b[" + c_Dns_Name + "]: " + caughtexcept.Message);
                                }
                                else if (bc == NoBad)
                                {
                                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer_3b[" + c_Dns_Name + "]:  Duplicate messages suppressed.");
                                }
                                bc = bc + 1;
                                c_Memory.datavalid = false;
                            }
                        }
                        catch (Exception caughtexcept)
                        {
                            if (bc < NoBad)
                            {
                                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer3a[" + c_Dns_Name + "]: " + caughtexcept.Message);
                            }
                            else if (bc == NoBad)
                            {
                                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer3a[" + c_Dns_Name + "]:  Duplicate messages suppressed.");
                            }
                            bc = bc + 1;
                            c_Memory.datavalid = false;
                        }
                    }
                    Searcher.Dispose();
                }
                else
                {
                    c_Memory.datavalid = false;
                }
            }
            catch (Exception caughtexcept)
            {
                if (bc < NoBad)
                {
                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer3[" + c_Dns_Name + "]: " + caughtexcept.Message);
                }
                else if (bc == NoBad)
                {
                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer3[" + c_Dns_Name + "]: Duplicate messages suppressed.");
                }
                bc = bc + 1;
                c_Memory.datavalid = false;
            }
            return bc;
        }

        /// <summary>
        /// Sums Capacity over the guest's Win32_PhysicalMemory modules and stores the running total
        /// in Memory_Installed after each module, so a failure part-way leaves a partial sum.
        /// Example: two modules of 2147483648 bytes give 4294967296. It returns true when no
        /// modules come back, because gotmem starts true and only failures clear it. BgGatherer2
        /// does not call this method.
        /// </summary>
        public bool Get_VM_PhysMem(string ConnectString2VM)
        {

            bool gotmem = true;
            // This code fails with a hard error if the connection is not configured
            try
            {
                if (c_Dns_Name.Length > 0)
                {
                    // Rows named _Total are excluded, so such an aggregate row, where one exists,
                    // is not added to the sum of the modules.
                    string Query1 = "SELECT Capacity FROM Win32_PhysicalMemory WHERE Name != \"_Total\"";
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectString2VM, Query1);
                    // Memory saved as bytes, summed over all modules
                    UInt64 cntr = 0;
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        try
                        {
                            cntr = cntr + Convert.ToUInt64(wmi_HD.GetPropertyValue("Capacity"));
                            c_Memory.Memory_Installed = cntr;
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer_Phy[" + c_Dns_Name + "]: " + caughtexcept.Message);
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectString2VM);
                            gotmem = false;
                        }
                    }
                    Searcher.Dispose();
                }
                else
                {
                    gotmem = false;
                }
            }
            catch (Exception caughtexcept)
            {
                gotmem = false;
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: GetVM_BgGatherer_Phy[" + c_Dns_Name + "]: " + caughtexcept.Message);
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Detail, "     Connect was: " + ConnectString2VM);
            }
            return gotmem;
        }


        /// <summary>
        /// Reads the system-wide file read and write byte counters, summed over all returned rows,
        /// and turns them into per-second rates using the caller's interval in milliseconds.
        /// Example: 5000000 bytes now, 3000000 last time and 2000 ms give (2000000 * 1000) / 2000 =
        /// 1000000 bytes per second. A zero interval makes the division throw before any field is
        /// written, and the outer catch logs it.
        /// </summary>
        public void Get_VM_SystemIO(string ConnectString, int TimeIntervalmSec)
        {
                UInt64 newreadbytes = 0;
                UInt64 newwritebytes = 0;
                try
                {
                    string Query1 = "SELECT FileReadBytesPersec,FileWriteBytesPersec FROM Win32_PerfRawData_PerfOS_System";
                    ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectString, Query1);
                    // Turning amended qualifiers off skips the localized qualifier data, which
                    // these numeric reads do not use.
                    Searcher.Options.UseAmendedQualifiers = false;
                    foreach (ManagementObject wmi_HD in Searcher.Get())
                    {
                        try
                        {
                            try
                            {
                                newreadbytes = newreadbytes + Convert.ToUInt64(wmi_HD.GetPropertyValue("FileReadBytesPersec"));
                            }
                            catch (Exception caughtexcept)
                            {
                                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_SystemIO4 " + c_Dns_Name + ": " + caughtexcept.Message);
                            }
                            try
                            {
                                newwritebytes = newwritebytes + Convert.ToUInt64(wmi_HD.GetPropertyValue("FileWriteBytesPersec"));
                            }
                            catch (Exception caughtexcept)
                            {
                                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_SystemIO3 " + c_Dns_Name + ": " + caughtexcept.Message);
                            }
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_SystemIO2 " + c_Dns_Name + ": " + caughtexcept.Message);
                        }

                    }
                    // Each rate is worked out before its _Last field is overwritten, so the
                    // difference is always taken against the sample from the previous successful
                    // call.
                    C_IoInfo.System_FileReadBytes_PerSec = ((newreadbytes - C_IoInfo.System_FileReadBytes_Last) * 1000) / ((UInt64)TimeIntervalmSec);
                    C_IoInfo.System_FileReadBytes_Last = newreadbytes;
                    C_IoInfo.System_FileWriteBytes_PerSec = ((newwritebytes - C_IoInfo.System_FileWriteBytes_Last) * 1000) / ((UInt64)TimeIntervalmSec);
                    C_IoInfo.System_FileWriteBytes_Last = newwritebytes;
                    // haveprevious becomes true only on the second successful call, when isvalid
                    // is already set. A reader can use it to tell whether the rates come from two
                    // real samples or from the first one alone.
                    if (C_IoInfo.isvalid == true)
                        C_IoInfo.haveprevious = true;
                    C_IoInfo.isvalid = true;
                    Searcher.Dispose();
                }
                catch (Exception caughtexcept)
                {
                    Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_SystemIO1 " + c_Dns_Name + ":" + caughtexcept.Message);
                }
        }

        /// <summary>
        /// Sums the formatted per-second received and sent byte values over every network interface
        /// the WMI class returns. The formatted class already gives per-second values, so no
        /// division is done here. The previous sums move into the _Last fields, and the new sums
        /// replace the _PerSec fields.
        /// </summary>
        public void Get_VM_TCPIP(string ConnectString, int TimeIntervalmSec)
        {
            UInt64 newreadbytes = 0;
            UInt64 newwritebytes = 0;
            try
            {
                string Query1 = "SELECT BytesReceivedPersec,BytesSentPersec FROM Win32_PerfFormattedData_Tcpip_NetworkInterface";
                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectString, Query1);
                Searcher.Options.UseAmendedQualifiers = false;
                foreach (ManagementObject wmi_HD in Searcher.Get())
                {
                    try
                    {
                        //Behaviour of this function. Some time intervals(sometimes all) return a very value > expected 100*100,000,000
                        //to 111*100,000,000 giving a new rate per poll of 10000 - 11100 

                        try
                        {
                            newreadbytes = newreadbytes + Convert.ToUInt64(wmi_HD.GetPropertyValue("BytesReceivedPersec"));
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_TCPIP4: " + caughtexcept.Message);
                        }
                        try
                        {
                            newwritebytes = newwritebytes + Convert.ToUInt64(wmi_HD.GetPropertyValue("BytesSentPersec"));
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_TCPIP3: " + caughtexcept.Message);
                        }
                    }
                    catch (Exception caughtexcept)
                    {
                        Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_TCPIP2: " + caughtexcept.Message);
                    }

                }
                // The old per-second sum is copied to _Last before it is replaced, so _Last holds
                // the previous call's sum rather than a raw counter.
                C_IoInfo.Tcpip_NetworkInterface_BytesReceived_Last = (C_IoInfo.Tcpip_NetworkInterface_BytesReceived_PerSec);
                C_IoInfo.Tcpip_NetworkInterface_BytesReceived_PerSec = (newreadbytes);
                C_IoInfo.Tcpip_NetworkInterface_BytesSent_Last = (C_IoInfo.Tcpip_NetworkInterface_BytesSent_PerSec);
                C_IoInfo.Tcpip_NetworkInterface_BytesSent_PerSec = (newwritebytes);
                Searcher.Dispose();
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_TCPIP1: " + caughtexcept.Message);
            }
        }

        // Enable metrics collection for the VM and read the disk metrics. May only return partial results
        private void Get_VMMetrics(string ConnectStringVirtV2)
        {
            // For each VM matching the bracket-substituted name, metric collection is switched on
            // through the metric service, and then the aggregated metric values are read. The
            // enabling call is repeated on every pass. A failure in it is logged and does not stop
            // the read that follows.
            try
            {

                
                // A single scope object for the v2 namespace is used both by the VM search and by
                // the metric service class below.
                ManagementScope scope = new ManagementScope(ConnectStringVirtV2);

                // Example query to fetch Msvm computer system
                string tmpname = c_VM_Name.Replace('(', '[').Replace(')', ']'); // workaround problem on Win8.1
                ObjectQuery compsysQuery = new ObjectQuery("SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + WqlEscape(tmpname) + "\"");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, compsysQuery);
                foreach (ManagementObject vm in searcher.Get())
                {
                    try
                    {
                        try
                        {
                            // Use the metrics service to enable collection of metrics
                            using (ManagementClass metricServiceClass = new ManagementClass(scope, new ManagementPath("Msvm_MetricService"), null))
                            {
                                ManagementObject metricService = null;
                                // Every instance of the metric service receives the ControlMetrics
                                // call for this VM. metricService only holds the instance
                                // currently being used.
                                foreach (ManagementObject mobj in metricServiceClass.GetInstances())
                                {
                                    metricService = mobj;
                                    using (ManagementBaseObject inParams = metricService.GetMethodParameters("ControlMetrics"))
                                    {
                                        // Subject takes the VM's full WMI path, which is what
                                        // identifies this VM to the metric service.
                                        inParams["Subject"] = vm.Path.Path;
                                        inParams["Definition"] = null;
                                        inParams["MetricCollectionEnabled"] = (ushort)2;
                                        using (ManagementBaseObject outParams = metricService.InvokeMethod("ControlMetrics", inParams, null))
                                        { }
                                    }
                                }
                            }
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_TestMetrics4[" + c_VM_Name + "]: " + caughtexcept.Message);
                        }

                        // Following code gets the metrics for disk I/O and disk IOPS
                        try
                        {
                            // The VM is linked to its aggregation metric values through
                            // Msvm_MetricForME, and each of those to its collected values through
                            // Msvm_MetricCollectionDependency. Only the values found at this
                            // second level are inspected.
                            using (ManagementObjectCollection items = vm.GetRelated("Msvm_AggregationMetricValue",
                                "Msvm_MetricForME", null, null, null, null, false, null))
                            {
                                foreach (ManagementBaseObject item in items)
                                {
                                    using (ManagementObjectCollection values =
                                        ((ManagementObject)item).GetRelated(null, "Msvm_MetricCollectionDependency", null, null, null, null, false, null))
                                    {
                                        foreach (ManagementObject value in values)
                                        {
                                            // Both strings start empty, so a missing ID matches no
                                            // case. A missing value under a known ID makes
                                            // Convert.ToUInt64 throw, and the field is stored as
                                            // 0.
                                            string metricId = "";
                                            string CurrentMetricValue = "";
                                            try
                                            {
                                                metricId = value["MetricDefinitionId"].ToString();
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                CurrentMetricValue = value["MetricValue"].ToString();
                                            }
                                            catch
                                            {
                                            }

                                            // Only three metric definition IDs are recognised, and
                                            // any other ID is ignored. When several values share
                                            // an ID, the last one read wins.
                                            switch (metricId)
                                            {
                                                case "Microsoft:72544D55-3035-41DA-B9D7-6C5A39BF8F35":         // AverageLatency_Median_
                                                    try
                                                    {
                                                        C_Class_Data_MSVM_Metrics.AverageDiskLatencyMicroseconds = Convert.ToUInt64(CurrentMetricValue);
                                                    }
                                                    catch
                                                    {
                                                        C_Class_Data_MSVM_Metrics.AverageDiskLatencyMicroseconds = 0;
                                                    }
                                                    break;
                                                case "Microsoft:A4BCA0D9-C27D-4BC8-A7E3-7ED13C89E373":         // NormalizedThroughput_1_0MB_IO_IOPS_Avg_
                                                    try
                                                    {
                                                        C_Class_Data_MSVM_Metrics.NormalizedDiskThroughputIOPS = Convert.ToUInt64(CurrentMetricValue);
                                                    }
                                                    catch
                                                    {
                                                        C_Class_Data_MSVM_Metrics.NormalizedDiskThroughputIOPS = 0;
                                                    }
                                                    break;
                                                case "Microsoft:AD29978B-AAB6-44AE-81CD-0609BF929F18":         // Maximum_Of_Allocation_GB_
                                                    try
                                                    {
                                                        C_Class_Data_MSVM_Metrics.MaximumForDiskAllocationGB = Convert.ToUInt64(CurrentMetricValue);
                                                    }
                                                    catch
                                                    {
                                                        C_Class_Data_MSVM_Metrics.MaximumForDiskAllocationGB = 0;
                                                    }
                                                    break;
                                            }
                                        }
                                        values.Dispose();
                                    }
                                }
                                items.Dispose();
                            }
                        }
                        catch (Exception caughtexcept)
                        {
                            Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_TestMetrics3[" + c_VM_Name + "]: " + caughtexcept.Message);
                        }
                    }
                    catch (Exception caughtexcept)
                    {
                        Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_TestMetrics2[" + c_VM_Name + "]: " + caughtexcept.Message);
                    }
                }
                searcher.Dispose();
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_TestMetrics1[" + c_VM_Name + "]: " + caughtexcept.Message);
            }
        }

        // This subroutine is called when a VM's computer system is found, with the searcher for its associated
        // Msvm_VirtualSystemSettingData objects. The realized settings are copied into C_VirtualSystemSettingData
        // Example of the sort of thing this finds (passed in as a searcher set)
        /*
            Data_VirtualSystemSettingData
            - AdditionalRecoveryInformation=
            - BurntToISO=False
            - ConfigurationDataRoot=
            - ConfigurationFile=
            - ConfigurationID=d73cf66f-efec-4851-a182-33f831a64b46
         */
        public void Get_Related_VirtualSystemSettingData(ManagementObjectSearcher searcher3, string ConnectStringSvr)
        {
            // Runs the association search it is given and copies fields from each settings object
            // whose VirtualSystemType is the Realized type, skipping every other type. For such an
            // object it also rebuilds the guest network adapter list. Each field has its own try
            // block, so a missing property keeps its earlier value.
            try
            {
                ManagementObjectCollection colObj4 = searcher3.Get();
                if (colObj4 == null) return;
                foreach (ManagementObject CurObj in colObj4)
                {
                    try
                    {
                        // Calling ToString on a missing VirtualSystemType throws. The per-object
                        // catch logs it and moves on to the next object.
                        if ((CurObj.GetPropertyValue("VirtualSystemType")).ToString().Equals("Microsoft:Hyper-V:System:Realized"))
                        {
                            // This is the one we want. Fill in the gathering data
                            try
                            {
                                C_VirtualSystemSettingData.ElementName = CurObj.GetPropertyValue("ElementName").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.Version = CurObj.GetPropertyValue("Version").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.VirtualSystemIdentifier = CurObj.GetPropertyValue("VirtualSystemIdentifier").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.VirtualSubSystemType = CurObj.GetPropertyValue("VirtualSubSystemType").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.VirtualSystemType = CurObj.GetPropertyValue("VirtualSystemType").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.IsSaved = Convert.ToBoolean(CurObj.GetPropertyValue("IsSaved"));
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.IncrementalBackupEnabled = Convert.ToBoolean(CurObj.GetPropertyValue("IncrementalBackupEnabled"));
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.RecoveryFile = CurObj.GetPropertyValue("RecoveryFile").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.SnapshotDataRoot = CurObj.GetPropertyValue("SnapshotDataRoot").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.SuspendDataRoot = CurObj.GetPropertyValue("SuspendDataRoot").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.SwapFileDataRoot = CurObj.GetPropertyValue("SwapFileDataRoot").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                C_VirtualSystemSettingData.LogDataRoot = CurObj.GetPropertyValue("LogDataRoot").ToString();
                            }
                            catch
                            {
                            }

                            // Find the NetworkAdapterConfigurations
                            C_GuestNetworkAdapterConfigurations = Get_Related_SyntheticEthernetPortSettingData(CurObj, 
                                C_VirtualSystemSettingData.ElementName,ConnectStringSvr);
                        }
                    }
                    catch (Exception caughtexcept)
                    {
                        Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_Related_VirtualSystemSettingData2: " + caughtexcept.Message);
                    }
                }
                colObj4.Dispose();
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_Related_VirtualSystemSettingData1: " + caughtexcept.Message);
            }
            return;
        }

        // This subroutine is called by the Msvm_VirtualSystemSettingData information gatherer
        // This is an example of the sort of information it picks up:
        /*
         *  SyntheticEthernetPortSettingData - 
            - VirtualSystemIdentifiers={'6A1E365D-4ED8-4040-9344-73F833211D1B'; '6A1E365D-4ED8-4040-9344-73F833211D1B'}
            - InstanceID=Microsoft:6A1E365D-4ED8-4040-9344-73F833211D1B\C10BA7F2-2810-4D7C-97F5-C021727EFCF1\0\0
            - VirtualSystemIdentifier=6A1E365D-4ED8-4040-9344-73F833211D1B
            - ElementName=Network Adapter
            - Address=
            - AddressOnSwitch=
            - AllowPacketDirect=False
            - AllowSmartTeamingBind=True
            - AutoNegotiate=True
            - BandwidthPercentage=0
            - BandwidthWeight=0
            - DesiredVMQQueuePairs=-1
            - DynamicIovWeight=0
            - EnableStormLimit=False
            - Encapsulation=0
            - FullDuplex=False
            - IovOffloadWeight=100
            - IovWeight=100
            - MacAddressFromExtensionPort=False
            - MaxBandwidth=0
            - MaximumVMQQueuePairs=-1
            - MinBandwidth=0
            - StaticMacAddress=True
            - StormLimit=-1
            - TestReplicaPoolName=
            - TestReplicaSwitchName=
         */
        private List<Class_Data_MSVM_GuestNetworkAdapterConfiguration> Get_Related_SyntheticEthernetPortSettingData
                (ManagementObject wmi_VSSD, string ElementName, string ConnectStringSvr)
        {
            // The list is created up front and returned even when the enumeration fails, so the
            // caller gets an empty or partial list, never null.
            List<Class_Data_MSVM_GuestNetworkAdapterConfiguration> pDGNACs = new List<Class_Data_MSVM_GuestNetworkAdapterConfiguration>();
            try
            {
                // GetRelated with only a class name follows any association from the settings
                // object to Msvm_SyntheticEthernetPortSettingData objects.
                ManagementObjectCollection vdevicecol = wmi_VSSD.GetRelated("Msvm_SyntheticEthernetPortSettingData");
                foreach (ManagementObject CurObj in vdevicecol)
                {
                    try
                    {
                        // One port object is built for each synthetic port, and that same instance
                        // is attached to every guest adapter configuration found under the port.
                        Class_Data_MCSM_SynthericEthernetPortSettingData synclass = new Class_Data_MCSM_SynthericEthernetPortSettingData();
                        try
                        {
                            synclass.InstanceID = CurObj.GetPropertyValue("InstanceID").ToString();
                        }
                        catch
                        {
                        } 

                        try
                        {
                            synclass.Address = CurObj.GetPropertyValue("Address").ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            synclass.StaticMacAddress = Convert.ToBoolean(CurObj.GetPropertyValue("StaticMacAddress"));
                        }
                        catch
                        {
                        }
                        // Find the associated Guest Network Address Objects
                        foreach(Class_Data_MSVM_GuestNetworkAdapterConfiguration class_item in 
                            Get_Related_GuestNetworkAdapterConfiguration(CurObj,ElementName,synclass,ConnectStringSvr))
                        {
                            // Configurations from all the ports are flattened into one list, in
                            // port order.
                            pDGNACs.Add(class_item);
                        }
                    }
                    catch (Exception caughtexcept)
                    {
                        Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_Related_SyntheticEthernetPortSettingData2: " + caughtexcept.Message);
                    }
                }
                vdevicecol.Dispose();
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_Related_SyntheticEthernetPortSettingData1: " + caughtexcept.Message);
            }
            return (pDGNACs);
        }

        // This piece is called from get_SyntheticEthernetPortSettingData info gatherer
        // The SyntheticEthernetPortSettingData is associated with the GuestNetworkAdapterConfiguration objects via
        // the LACIC links, and it is the GuestNetworkAdapterConfiguration which I want
        /*
         * This is an example of the information collected
            Data_GuestNetworkAdapterConfiguration
            - TestReplicaPoolName=
            - TestReplicaSwitchName=
            - ConfigurationName=6A1E365D-4ED8-4040-9344-73F833211D1B\C10BA7F2-2810-4D7C-97F5-C021727EFCF1\0\0
            - VirtualSystemIdentifier=6A1E365D-4ED8-4040-9344-73F833211D1B
            - Name=6A1E365D-4ED8-4040-9344-73F833211D1B\C10BA7F2-2810-4D7C-97F5-C021727EFCF1\0\0
            - InstanceID=Microsoft:6A1E365D-4ED8-4040-9344-73F833211D1B\C10BA7F2-2810-4D7C-97F5-C021727EFCF1\0\0
            - DHCPEnabled=True
            - DomainName=
            - DNSDomain=
            - DNSEnabled=False
            - DNSHostName=
            - IPEnabled=True
            - MacAddress=
            - MediaType=16
            - ProtocolIFType=4096
            - Type=Ethernet
         
            Other data can corrolate
            - DefaultGateways
            - DNSServerSearchOrder
            - IPAddresses
            - Subnets (31,?)
         */
        private List<Class_Data_MSVM_GuestNetworkAdapterConfiguration> Get_Related_GuestNetworkAdapterConfiguration(ManagementObject wmi_SEPSD, string ElementName, 
                     Class_Data_MCSM_SynthericEthernetPortSettingData synclass, string ConnectStringSvr)
        {
            // Builds one configuration object for each associated
            // Msvm_GuestNetworkAdapterConfiguration. It then looks up the host's virtual network
            // adapter counters for that object, using a name derived from its InstanceID.
            List<Class_Data_MSVM_GuestNetworkAdapterConfiguration> pDGNACs = new List<Class_Data_MSVM_GuestNetworkAdapterConfiguration>();
            string query2;
            ManagementObjectCollection viechildrencol = null;
            try
            {
                viechildrencol = wmi_SEPSD.GetRelated("Msvm_GuestNetworkAdapterConfiguration");
                foreach (ManagementObject synmanagementobj in viechildrencol)
                {
                    Class_Data_MSVM_GuestNetworkAdapterConfiguration class_Data_MSVM_GuestNetworkAdapterConfiguration = new Class_Data_MSVM_GuestNetworkAdapterConfiguration();
                    // Connect to the sythetic adapter instance id
                    class_Data_MSVM_GuestNetworkAdapterConfiguration.SynthPortInstance = synclass;
                    
                    try
                    {
                        class_Data_MSVM_GuestNetworkAdapterConfiguration.InstanceID = synmanagementobj.GetPropertyValue("InstanceID").ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // ProtocolIFType is read as an unsigned 16-bit code and cast to the enum.
                        // A code with no named member is kept as its number.
                        class_Data_MSVM_GuestNetworkAdapterConfiguration.ProtocolIFType = (HV_Net_ProtocolIDTypes)Convert.ToUInt16(synmanagementobj.GetPropertyValue("ProtocolIFType"));
                    }
                    catch
                    {
                    }
                    try
                    {
                        class_Data_MSVM_GuestNetworkAdapterConfiguration.DHCPEnabled = Convert.ToBoolean(synmanagementobj.GetPropertyValue("DHCPEnabled"));
                    }
                    catch
                    {
                    }
                    try
                    {
                        // "as Array" gives null for a missing or non-array property, and reading
                        // Length then throws. For IPAddresses that failure is logged at level 2.
                        // The three arrays below fail silently and are left as the new object set
                        // them.
                        Array work_arr = (synmanagementobj.GetPropertyValue("IPAddresses") as Array);
                        class_Data_MSVM_GuestNetworkAdapterConfiguration.IPAddresses = new string[work_arr.Length];
                        int idx = 0;
                        // idx moves through the new array in step with the source, so the copied
                        // strings keep the order WMI returned them in.
                        foreach (object ochild in work_arr)
                        {
                            class_Data_MSVM_GuestNetworkAdapterConfiguration.IPAddresses[idx++] = ochild.ToString();
                        }
                    }
                    catch (Exception caughtexcept)
                    {
                        Window1.DbgLog.WrtMsg(2, "oERR=" + caughtexcept.Message);
                    }
                    try
                    {
                        Array work_arr = (synmanagementobj.GetPropertyValue("Subnets") as Array);
                        class_Data_MSVM_GuestNetworkAdapterConfiguration.Subnets = new string[work_arr.Length];
                        int idx = 0;
                        foreach (object ochild in work_arr)
                        {
                            class_Data_MSVM_GuestNetworkAdapterConfiguration.Subnets[idx++] = ochild.ToString();
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        Array work_arr = (synmanagementobj.GetPropertyValue("DefaultGateways") as Array);
                        class_Data_MSVM_GuestNetworkAdapterConfiguration.DefaultGateways = new string[work_arr.Length];
                        int idx = 0;
                        foreach (object ochild in work_arr)
                        {
                            class_Data_MSVM_GuestNetworkAdapterConfiguration.DefaultGateways[idx++] = ochild.ToString();
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        Array work_arr = (synmanagementobj.GetPropertyValue("DNSServers") as Array);
                        class_Data_MSVM_GuestNetworkAdapterConfiguration.DNSServers = new string[work_arr.Length];
                        int idx = 0;
                        foreach (object ochild in work_arr)
                        {
                            class_Data_MSVM_GuestNetworkAdapterConfiguration.DNSServers[idx++] = ochild.ToString();
                        }
                    }
                    catch
                    {
                    }
                    // Finished creating guest adapter class
                    pDGNACs.Add(class_Data_MSVM_GuestNetworkAdapterConfiguration);
                    // The object is already in the list before the counters are read, so it is
                    // returned even if the lookup below fails; its counter fields are then left as
                    // the new object set them.
                    try
                    {
                        // Strip off the first 23 characters of the instance ID
                        string namein = class_Data_MSVM_GuestNetworkAdapterConfiguration.InstanceID.Substring(23).ToLower();
                        // The counter instance name is the VM name, then "_Network Adapter_", then
                        // the lower-cased InstanceID after its first 23 characters, with each
                        // backslash turned into "--". Example: on VM vm1, a remainder of AB\CD\0\0
                        // becomes vm1_Network Adapter_ab--cd--0--0. An InstanceID shorter than 23
                        // characters makes Substring throw, and the catch below logs it.
                        string GuestNetworkAdapterName = c_VM_Name + "_Network Adapter_" + namein.Replace(@"\", "--");
                        // Example:  DB0F554B-2513-488B-9EFC-D1B509C7956F_networkadaptertest_Network Adapter_49921A5A-FFA8-4E65-99F0-3AEAA9E54F26--C0BC717C-90ED-47EB-89BB-57E17686EA89--0--0
                        query2 = @"Select * from Win32_PerfFormattedData_NvspNicStats_HyperVVirtualNetworkAdapter WHERE Name=" + 
                                 "\"" + WqlEscape(GuestNetworkAdapterName) + "\"";
                        ManagementObjectSearcher searcher3 = new ManagementObjectSearcher(ConnectStringSvr,query2);
                        // Each counter falls back to 0 when its read fails. With several matching
                        // rows, the values from the last row remain.
                        foreach (ManagementObject wmi_HD in searcher3.Get())
                        {
                            try
                            {
                                class_Data_MSVM_GuestNetworkAdapterConfiguration.BytesReceivedPersec = Convert.ToUInt64(wmi_HD.GetPropertyValue("BytesReceivedPersec"));
                            }
                            catch
                            {
                                class_Data_MSVM_GuestNetworkAdapterConfiguration.BytesReceivedPersec = 0;
                            }
                            try
                            {
                                class_Data_MSVM_GuestNetworkAdapterConfiguration.BytesSentPersec = Convert.ToUInt64(wmi_HD.GetPropertyValue("BytesSentPersec"));
                            }
                            catch
                            {
                                class_Data_MSVM_GuestNetworkAdapterConfiguration.BytesSentPersec = 0;
                            }
                            try
                            {
                                class_Data_MSVM_GuestNetworkAdapterConfiguration.IPsecoffloadBytesReceivePersec = Convert.ToUInt64(wmi_HD.GetPropertyValue("IPsecoffloadBytesReceivePersec"));
                            }
                            catch
                            {
                                class_Data_MSVM_GuestNetworkAdapterConfiguration.IPsecoffloadBytesReceivePersec = 0;
                            }
                            try
                            {
                                class_Data_MSVM_GuestNetworkAdapterConfiguration.IPsecoffloadBytesSentPersec = Convert.ToUInt64(wmi_HD.GetPropertyValue("IPsecoffloadBytesSentPersec"));
                            }
                            catch
                            {
                                class_Data_MSVM_GuestNetworkAdapterConfiguration.IPsecoffloadBytesSentPersec = 0;
                            }
                        }
                        searcher3.Dispose();
                    }
                    catch (Exception caughtexcept)
                    {
                        Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get NsvpNicStats: " + caughtexcept.Message);
                    }
                }
                viechildrencol.Dispose();
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Get_Related_GuestNetworkAdapterConfiguration1: " + caughtexcept.Message);
            }
            return (pDGNACs);
        }


        // ************** METHODS - DEFINE ACTIONS, USUALLY USER INITIATED
        // ChangeState, to be used to START/SHUTDOWN/PAUSE a VM
        public bool Execute_ChangeState(HV_RequestedStates request)
        {
            // Sends RequestStateChange to every computer system whose ElementName equals the
            // stored VM name, and returns true if at least one call reported 0 or 0x1000. It
            // builds its own v2 connection string and needs nothing from earlier passes.
            bool Method_Pass = false;
            string ConnectStringVirtV2 = @"\\" + c_Server_Name + @"\root\virtualization\v2";
            string Query1 = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + WqlEscape(c_VM_Name) + "\"";
            try
            {
                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringVirtV2, Query1);
                foreach (ManagementObject wmi_HD in Searcher.Get())
                {
                    ManagementBaseObject inParams = wmi_HD.GetMethodParameters("RequestStateChange");
                    if (inParams != null)
                    {
                        // If ReturnValue is missing or is not a UInt32, the cast below throws. The
                        // catch then ends the loop, so any later matches are not tried.
                        inParams["RequestedState"] = request;
                        // Use the RequestStateChange to change the state of the VM we are looking at
                        ManagementBaseObject outParams = wmi_HD.InvokeMethod("RequestStateChange", inParams, null);
                        UInt32 retvalue = (UInt32)(outParams["ReturnValue"]);
                        // Both 0 and 0x1000 count as accepted. Any other code is logged at level 2
                        // and leaves the result false for this match.
                        if ((retvalue == 0) || (retvalue == 0x1000))
                        {
                            Method_Pass = true;
                        }
                        else
                        {
                            Window1.DbgLog.WrtMsg(2, "Wrn: ChangeState Request return=" + outParams["ReturnValue"].ToString());
                        }
                    }
                }
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: ChangeState Request. " + caughtexcept.Message);
            }
            return (Method_Pass);
        }

        // Shutdown VM
        public bool Execute_Shutdown()
        {
            // Finds the shutdown component by a SystemName equal to C_VirtInfo.InstanceName. It
            // therefore relies on an earlier Get_HV_CompSystem pass having set that name, and it
            // shares the result rule of the other actions: true if any call returns 0 or 0x1000.
            bool Method_Pass = false;
            string ConnectStringVirtV2 = @"\\" + c_Server_Name + @"\root\virtualization\v2";
            string Query1 = "SELECT * FROM Msvm_ShutdownComponent WHERE SystemName = \"" + WqlEscape(C_VirtInfo.InstanceName) + "\"";
            try
            {
                ManagementObjectSearcher Searcher = new ManagementObjectSearcher(ConnectStringVirtV2, Query1);
                foreach (ManagementObject wmi_HD in Searcher.Get())
                {
                    ManagementBaseObject inParams = wmi_HD.GetMethodParameters("InitiateShutdown");
                    if (inParams != null)
                    {
                        inParams["Force"] = true;   // not to ask whether VM state should be saved
                        inParams["Reason"] = "Admin Request";
                        // Use InitiateShutdown to shut down the VM we are looking at
                        ManagementBaseObject outParams = wmi_HD.InvokeMethod("InitiateShutdown", inParams, null);
                        UInt32 retvalue = (UInt32)(outParams["ReturnValue"]);
                        if ((retvalue == 0) || (retvalue == 0x1000))
                        {
                            Method_Pass = true;
                        }
                        else
                        {
                            Window1.DbgLog.WrtMsg(2, "Wrn: Shutdown Request return=" + outParams["ReturnValue"].ToString());
                        }
                    }
                }
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Shutdown Request. " + caughtexcept.Message);
            }
            return (Method_Pass);
        }

        // Take a snapshot of a VM
        public bool Execute_TakeSnapshot()
        {
            // For each VM matching the stored name, the snapshot service query runs again and
            // CreateSnapshot is invoked on every service instance with that VM's path. The result
            // is true if any call returns 0 or 0x1000.
            bool Method_Pass = false;
            string ConnectStringVirtV2 = @"\\" + c_Server_Name + @"\root\virtualization\v2";
            // First get the snapshot service instance
            string Query1 = "select * from Msvm_VirtualSystemSnapshotService";
            // Now we need the WMI object of the VM itself
            string Query2 = "SELECT * FROM Msvm_ComputerSystem WHERE ElementName = \"" + WqlEscape(c_VM_Name) + "\"";
            try
            {
                // The VM search is the outer loop, so each VM's path is at hand when the inner
                // loop fills AffectedSystem.
                ManagementObjectSearcher Searcher2 = new ManagementObjectSearcher(ConnectStringVirtV2, Query2);
                foreach (ManagementObject wmi_VM in Searcher2.Get())
                {
                    // Get the VSSS BaseObject
                    ManagementObjectSearcher Searcher1 = new ManagementObjectSearcher(ConnectStringVirtV2, Query1);
                    foreach (ManagementObject wmi_HD in Searcher1.Get())
                    {
                        // This sets the inParams up as a ManagementBaseObject so you can set up the parameter list to pass to the invoked method
                        ManagementBaseObject inParams = wmi_HD.GetMethodParameters("CreateSnapshot");
                        if (inParams != null)
                        {
                            // Now fill in the required parameters, based on the Class_Definition documentation
                            // AffectedSystem is the VM being imaged, given by its full path
                            inParams["AffectedSystem"] = wmi_VM.Path.Path;
                            // Empty SnapshotSettings uses the defaults
                            inParams["SnapshotSettings"] = "";
                            // This is the snapshot type, we want to specify the default
                            inParams["SnapshotType"] = 2;
                            // Use CreateSnapshot to snapshot the VM we are looking at
                            ManagementBaseObject outParams = wmi_HD.InvokeMethod("CreateSnapshot", inParams, null);
                            // As in the other actions, a missing ReturnValue throws here, and the
                            // catch ends both loops.
                            UInt32 retvalue = (UInt32)(outParams["ReturnValue"]);
                            if ((retvalue == 0) || (retvalue == 0x1000))
                            {
                                Method_Pass = true;
                            }
                            else
                            {
                                Window1.DbgLog.WrtMsg(2, "Wrn: Snapshot Request return=" + outParams["ReturnValue"].ToString());
                            }
                        }
                        
                    }
                }
            }
            catch (Exception caughtexcept)
            {
                Window1.DbgLog.WrtMsg(Class_Debug.c_Debug_Error, "Err: Snapshot Request. " + caughtexcept.Message);
            }
            return (Method_Pass);
        }
    }
}
