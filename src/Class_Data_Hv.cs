/*
 * Samples Hyper-V hypervisor statistics from a host through WMI raw performance counters in
 * root\CIMV2. GetWmiStaticItems must run first: it reads the logical-processor count and sizes
 * c_CpuInfo_LPs with one Class_Data_CPUINFO per processor. GetWmiVolatileItems then reads the
 * virtual-processor count, which reports contact status to Window1, and the cumulative
 * per-processor counters. Each figure it produces is the change since the previous sample over
 * elapsed time. The _Total instance feeds C_CpuInfo_TotalLP, and the other instances fill the list
 * in WMI's order.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace HyperV_Mon
{
    class Class_Data_Hv
    {
        /// <summary>
        /// Host name as given; the constructor embeds it in the WMI path.
        /// </summary>
        public string c_ServerName;
        string c_WmiConnectName;
        string c_WmiV2ConnectName;
        public string c_OsVersion = "";
        /// <summary>
        /// Zero when the hypervisor counter could not be read, which leaves c_CpuInfo_LPs empty.
        /// </summary>
        public int c_NumLogicalProcessors;
        /// <summary>
        /// Refreshed on every GetWmiVolatileItems call; zero when the query fails.
        /// </summary>
        public int c_NumVirtualProcessors;
        /// <summary>
        /// Indexed by the order in which non-_Total instances come back from WMI, not by instance
        /// name. Each GetWmiStaticItems call rebuilds it and drops all earlier previous readings.
        /// </summary>
        public List<Class_Data_CPUINFO> c_CpuInfo_LPs;
        /// <summary>
        /// Created once per object and never replaced, so its previous readings carry across every
        /// GetWmiInfo call. It also receives the clock speeds.
        /// </summary>
        public Class_Data_CPUINFO C_CpuInfo_TotalLP = new Class_Data_CPUINFO();

        /// <summary>
        /// Only builds the WMI path; nothing is queried until GetWmiInfo or GetWmiStaticItems runs.
        /// </summary>
        public Class_Data_Hv(string ServerName)
        {
            c_ServerName = ServerName;
            c_WmiConnectName = "\\\\" + ServerName + @"\root\CIMV2";
            c_WmiV2ConnectName = "\\\\" + ServerName + @"\root\virtualization\v2";
        }
        /// <summary>
        /// Runs the static pass, then the volatile pass, on every call. The static pass always
        /// returns true, so the result is false only when the processor counter pass reported an
        /// error. Each call rebuilds c_CpuInfo_LPs, so per-processor figures are computed against
        /// zeroed previous readings, while C_CpuInfo_TotalLP keeps its own.
        /// </summary>
        public bool GetWmiInfo()
        {
            bool Cont_CD = GetWmiStaticItems();
            if (GetWmiVolatileItems() == false)
            { Cont_CD = false; }
            return Cont_CD;
        }
        /// <summary>
        /// Returns true even when the count or version query failed.
        /// </summary>
        public bool GetWmiStaticItems()
        {
            c_NumLogicalProcessors = GetNumLogicalProcessors();
            c_CpuInfo_LPs = new List<Class_Data_CPUINFO>();
            // Every entry starts with zeroed previous readings, so the first per-processor deltas
            // equal the raw counter values.
            for (int i = 0; i < c_NumLogicalProcessors; i++)
            { c_CpuInfo_LPs.Add(new Class_Data_CPUINFO()); }
            c_OsVersion = GetOsVersion();
            return true;
        }
        /// <summary>
        /// The virtual-processor query runs first because it marks contact good or bad. Only a
        /// false from GetLP_Cpu_UsageData makes the result false; a failed frequency query is just
        /// logged.
        /// </summary>
        public bool GetWmiVolatileItems()
        {
            bool Cont_CD = true;
            c_NumVirtualProcessors = GetNumVirtualProcessors();
            if (GetLP_Cpu_UsageData() == false)
            { Cont_CD = false; }
            Get_CpuFrequencyFromRoot();
            return Cont_CD;
        }
        /// <summary>
        /// Reads the first instance of the hypervisor counter class and returns 0 when the query
        /// fails or yields no rows. Convert.ToInt32 maps a null value to 0 instead of throwing.
        /// </summary>
        public int GetNumLogicalProcessors()
        {
            int Data = 0;
            try
            {
                string QueryString = "SELECT LogicalProcessors FROM Win32_PerfRawData_HvStats_HyperVHypervisor";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                using (ManagementObjectCollection Results = Searcher.Get())
                {
                    foreach (ManagementObject MgtObj in Results)
                    {
                        try { Data = Convert.ToInt32(MgtObj.GetPropertyValue("LogicalProcessors")); break; }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetLogicalProcessors2: " + exc.Message); }
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetLogicalProcessors1: " + exc.Message); }
            return Data;
        }
        /// <summary>
        /// Follows the same pattern as the logical count, but also reports reachability: a
        /// successful read marks good contact and any exception marks bad contact. If the query
        /// returns no rows, neither mark is made and 0 is returned.
        /// </summary>
        public int GetNumVirtualProcessors()
        {
            int Data = 0;
            try
            {
                string QueryString = "SELECT VirtualProcessors FROM Win32_PerfRawData_HvStats_HyperVHypervisor";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                using (ManagementObjectCollection Results = Searcher.Get())
                {
                    foreach (ManagementObject MgtObj in Results)
                    {
                        try { Data = Convert.ToInt32(MgtObj.GetPropertyValue("VirtualProcessors")); Window1.Mark_Good_Contact(); break; }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetVirtualProcessors2: " + exc.Message); Window1.Mark_Bad_Contact(); }
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetVirtualProcessors1: " + exc.Message); Window1.Mark_Bad_Contact(); }
            return Data;
        }
        /// <summary>
        /// Returns an empty string when the query fails or has no rows.
        /// </summary>
        public string GetOsVersion()
        {
            String Data = "";
            try
            {
                string QueryString = "SELECT Version FROM Win32_OperatingSystem";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                using (ManagementObjectCollection Results = Searcher.Get())
                {
                    foreach (ManagementObject MgtObj in Results)
                    {
                        try { Data = Convert.ToString(MgtObj.GetPropertyValue("Version")); break; }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetOperatingSystem2: " + exc.Message); }
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetOperatingSystem1: " + exc.Message); }
            return Data;
        }
        /// <summary>
        /// Reads every instance of the hypervisor logical-processor counter class and differences
        /// each one's raw counters against the previous readings stored in its Class_Data_CPUINFO.
        /// It turns those deltas into percentages and per-second rates, then stores the new
        /// readings for the next call. Returns false when any instance failed to process. A failure
        /// of the query or enumeration itself is logged by the outer catch and does not by itself
        /// change the result.
        /// </summary>
        public bool GetLP_Cpu_UsageData()
        {
            bool Cont_OK = true;
            // Released in the finally, also when the enumeration throws.
            ManagementObjectSearcher Searcher = null;
            ManagementObjectCollection Results = null;
            try
            {
                // Selects all properties because the loop needs the instance Name plus about two
                // dozen counters.
                string QueryString = "SELECT * FROM  Win32_PerfRawData_HvStats_HyperVHypervisorLogicalProcessor";
                Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString);
                // Counts only non-_Total instances, so the n-th such instance maps to
                // c_CpuInfo_LPs[n]. This depends on WMI returning the processors in the same order
                // on every call.
                int CpuIndex = 0;

                Results = Searcher.Get();
                foreach (ManagementObject MgtObj in Results)
                {
                    try
                    {
                        // A null Name throws here. The per-instance catch below logs it, and the
                        // instance is skipped without advancing CpuIndex.
                        string MonInstance = MgtObj.GetPropertyValue("Name").ToString();
                        // Each reading defaults to 0; a property that is missing or fails
                        // conversion stays 0 without any log entry.
                        ulong CPU_Guest = 0;
                        ulong CPU_Hypervisor = 0;
                        ulong CPU_TotalUsed = 0;
                        ulong CPU_Idle = 0;
                        ulong CPU_All = 0;
                        ulong Timestamp_PerfTime = 0;
                        ulong Frequency_PerfTime = 0;
                        ulong ContextSwitchesPerSecond = 0;
                        ulong C1TransitionsPersec = 0;
                        ulong C2TransitionsPersec = 0;
                        ulong C3TransitionsPersec = 0;

                        ulong HardwareInterruptsPerSecond = 0;
                        ulong InterProcessorInteruptsPersec = 0;
                        ulong InterProcessorInteruptsSentPersec = 0;
                        ulong SchedulerInterruptsPersec = 0;
                        ulong TimerInterruptsPersec = 0;
                        ulong TotalInterruptsPersec = 0;
                        ulong MonitortransitionCost = 0;

                        ulong ParkingStatus = 0;
                        ulong PercentC1Time = 0;
                        ulong PercentC1Time_Base = 0;
                        ulong PercentC2Time = 0;
                        ulong PercentC2Time_Base = 0;
                        ulong PercentC3Time = 0;
                        ulong PercentC3Time_Base = 0;

                        // The run-time and idle values are cumulative time counters; only their
                        // changes between calls are used below.
                        try { CPU_Guest = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentGuestRunTime")); }
                        catch { }
                        try { CPU_Hypervisor = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentHyperVisorRunTime")); }
                        catch { }
                        try { CPU_TotalUsed = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentTotalRunTime")); }
                        catch { }
                        try { CPU_Idle = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentIdleTime")); }
                        catch { }
                        // Timestamp_PerfTime is the counter clock's current tick count and
                        // Frequency_PerfTime its ticks per second. Together they turn count deltas
                        // into per-second rates.
                        try { Timestamp_PerfTime = Convert.ToUInt64(MgtObj.GetPropertyValue("Timestamp_PerfTime")); }
                        catch { }
                        try { Frequency_PerfTime = Convert.ToUInt64(MgtObj.GetPropertyValue("Frequency_PerfTime")); }
                        catch { }
                        // Despite the name, this is treated as a running count: the rate comes
                        // from its change over elapsed ticks.
                        try { ContextSwitchesPerSecond = Convert.ToUInt64(MgtObj.GetPropertyValue("ContextSwitchesPerSecond")); }
                        catch { }
                        // Used plus idle time is the denominator for all four CPU percentages, so
                        // the guest and hypervisor shares are measured against the same total.
                        CPU_All = CPU_TotalUsed + CPU_Idle;
                        try { C1TransitionsPersec = Convert.ToUInt64(MgtObj.GetPropertyValue("C1TransitionsPersec")); }
                        catch { }
                        try { C2TransitionsPersec = Convert.ToUInt64(MgtObj.GetPropertyValue("C2TransitionsPersec")); }
                        catch { }
                        try { C3TransitionsPersec = Convert.ToUInt64(MgtObj.GetPropertyValue("C3TransitionsPersec")); }
                        catch { }

                        // The interrupt counters are treated as running counts in the same way as
                        // context switches.
                        try { HardwareInterruptsPerSecond = Convert.ToUInt64(MgtObj.GetPropertyValue("HardwareInterruptsPerSecond")); }
                        catch { }
                        try { InterProcessorInteruptsPersec = Convert.ToUInt64(MgtObj.GetPropertyValue("InterProcessorInteruptsPersec")); }
                        catch { }
                        try { InterProcessorInteruptsSentPersec = Convert.ToUInt64(MgtObj.GetPropertyValue("InterProcessorInteruptsSentPersec")); }
                        catch { }
                        try { SchedulerInterruptsPersec = Convert.ToUInt64(MgtObj.GetPropertyValue("SchedulerInterruptsPersec")); }
                        catch { }
                        try { TimerInterruptsPersec = Convert.ToUInt64(MgtObj.GetPropertyValue("TimerInterruptsPersec")); }
                        catch { }
                        try { TotalInterruptsPersec = Convert.ToUInt64(MgtObj.GetPropertyValue("TotalInterruptsPersec")); }
                        catch { }
                        try { MonitortransitionCost = Convert.ToUInt64(MgtObj.GetPropertyValue("MonitortransitionCost")); }
                        catch { }
                        // Copied as is below, not differenced.
                        try { ParkingStatus = Convert.ToUInt64(MgtObj.GetPropertyValue("ParkingStatus")); }
                        catch { }

                        // Each C-state time counter has a matching _Base counter, and the
                        // percentage is the ratio of their two deltas.
                        try { PercentC1Time = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentC1Time")); }
                        catch { }
                        try { PercentC1Time_Base = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentC1Time_Base")); }
                        catch { }
                        try { PercentC2Time = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentC2Time")); }
                        catch { }
                        try { PercentC2Time_Base = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentC2Time_Base")); }
                        catch { }
                        try { PercentC3Time = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentC3Time")); }
                        catch { }
                        try { PercentC3Time_Base = Convert.ToUInt64(MgtObj.GetPropertyValue("PercentC3Time_Base")); }
                        catch { }

                        // The _Total instance updates the host-wide object and does not take a
                        // list slot; every other instance goes to the next list entry.
                        if (MonInstance.Equals("_Total"))
                        {
                            // Deltas since the previous call. On the first call the previous
                            // readings are 0, so each delta is the whole raw value.
                            ulong Cpu_Guest_Delta = CPU_Guest - C_CpuInfo_TotalLP.Prev_Cpu_Guest;
                            ulong Cpu_Hypervisor_Delta = CPU_Hypervisor - C_CpuInfo_TotalLP.Prev_Cpu_Hypervisor;
                            ulong Cpu_TotalUsed_Delta = CPU_TotalUsed - C_CpuInfo_TotalLP.Prev_Cpu_TotalUsed;
                            ulong Cpu_Idle_Delta = CPU_Idle - C_CpuInfo_TotalLP.Prev_Cpu_Idle;
                            // For example, a used delta of 3,000,000 and an idle delta of
                            // 1,000,000 give 4,000,000 here, and then 75% used and 25% idle below.
                            ulong CPU_All_Delta = CPU_All - C_CpuInfo_TotalLP.Prev_CPU_ALL;
                            ulong Timestamp_PerfTime_Delta = Timestamp_PerfTime - C_CpuInfo_TotalLP.Prev_Timestamp;
                            ulong ContextSwitchesPerSecond_Delta = ContextSwitchesPerSecond - C_CpuInfo_TotalLP.Prev_ContextSwitches;
                            ulong C1TransitionsPersec_Delta = C1TransitionsPersec - C_CpuInfo_TotalLP.Prev_C1TransitionsPersec;
                            ulong C2TransitionsPersec_Delta = C2TransitionsPersec - C_CpuInfo_TotalLP.Prev_C2TransitionsPersec;
                            ulong C3TransitionsPersec_Delta = C3TransitionsPersec - C_CpuInfo_TotalLP.Prev_C3TransitionsPersec;
                            ulong HardwareInterruptsPerSecond_Delta = HardwareInterruptsPerSecond - C_CpuInfo_TotalLP.Prev_HardwareInterruptsPerSecond;
                            ulong InterProcessorInteruptsPersec_Delta = InterProcessorInteruptsPersec - C_CpuInfo_TotalLP.Prev_InterProcessorInteruptsPersec;
                            ulong InterProcessorInteruptsSentPersec_Delta = InterProcessorInteruptsSentPersec - C_CpuInfo_TotalLP.Prev_InterProcessorInteruptsSentPersec;
                            ulong SchedulerInterruptsPersec_Delta = SchedulerInterruptsPersec - C_CpuInfo_TotalLP.Prev_SchedulerInterruptsPersec;
                            ulong TimerInterruptsPersec_Delta = TimerInterruptsPersec - C_CpuInfo_TotalLP.Prev_TimerInterruptsPersec;
                            ulong TotalInterruptsPersec_Delta = TotalInterruptsPersec - C_CpuInfo_TotalLP.Prev_TotalInterruptsPersec;
                            ulong PercentC1Time_Delta = PercentC1Time - C_CpuInfo_TotalLP.Prev_PercentC1Time;
                            ulong PercentC1Time_Base_Delta = PercentC1Time_Base - C_CpuInfo_TotalLP.Prev_PercentC1Time_Base;
                            ulong PercentC2Time_Delta = PercentC2Time - C_CpuInfo_TotalLP.Prev_PercentC2Time;
                            ulong PercentC2Time_Base_Delta = PercentC2Time_Base - C_CpuInfo_TotalLP.Prev_PercentC2Time_Base;
                            ulong PercentC3Time_Delta = PercentC3Time - C_CpuInfo_TotalLP.Prev_PercentC3Time;
                            ulong PercentC3Time_Base_Delta = PercentC3Time_Base - C_CpuInfo_TotalLP.Prev_PercentC3Time_Base;

                            // When no counter time has passed, the four percentages keep their
                            // previous values instead of being reset.
                            if (CPU_All_Delta != 0)
                            {
                                C_CpuInfo_TotalLP.Cpu_Pct_Guest = Cpu_Guest_Delta * 100d / CPU_All_Delta;
                                C_CpuInfo_TotalLP.Cpu_Pct_Hypervisor = Cpu_Hypervisor_Delta * 100d / CPU_All_Delta;
                                C_CpuInfo_TotalLP.Cpu_Pct_TotalUsed = Cpu_TotalUsed_Delta * 100d / CPU_All_Delta;
                                C_CpuInfo_TotalLP.Cpu_Pct_Idle = Cpu_Idle_Delta * 100d / CPU_All_Delta;
                            }
                            // The rates likewise keep their previous values when the timestamp did
                            // not move. Frequency_PerfTime comes from the current sample only and
                            // is never stored.
                            if (Timestamp_PerfTime_Delta != 0)
                            {
                                // Counts per tick converted to per second, e.g. 5000 switches over
                                // 20,000,000 ticks at 10,000,000 ticks per second gives 2500/s.
                                // The product is taken as a double, so large deltas cannot
                                // overflow it.
                                C_CpuInfo_TotalLP.ContextSwitchesPerSecond = (ulong)(1.0 * ContextSwitchesPerSecond_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.C1TransitionsPersec = (ulong)(1.0 * C1TransitionsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.C2TransitionsPersec = (ulong)(1.0 * C2TransitionsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.C3TransitionsPersec = (ulong)(1.0 * C3TransitionsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.HardwareInterruptsPerSecond = (ulong)(1.0 * HardwareInterruptsPerSecond_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.InterProcessorInteruptsPersec = (ulong)(1.0 * InterProcessorInteruptsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.InterProcessorInteruptsSentPersec = (ulong)(1.0 * InterProcessorInteruptsSentPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.SchedulerInterruptsPersec = (ulong)(1.0 * SchedulerInterruptsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.TimerInterruptsPersec = (ulong)(1.0 * TimerInterruptsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                C_CpuInfo_TotalLP.TotalInterruptsPersec = (ulong)(1.0 * TotalInterruptsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                            }
                            // Unlike the CPU percentages, a C-state share falls back to 0 when its
                            // base did not move. For example, a C1 delta of 600 over a base delta
                            // of 1,000 gives 60.
                            if (PercentC1Time_Base_Delta > 0)
                            { C_CpuInfo_TotalLP.Pct_C1Time = PercentC1Time_Delta * 100d / PercentC1Time_Base_Delta; }
                            else
                            { C_CpuInfo_TotalLP.Pct_C1Time = 0; }
                            if (PercentC2Time_Base_Delta > 0)
                            { C_CpuInfo_TotalLP.Pct_C2Time = PercentC2Time_Delta * 100d / PercentC2Time_Base_Delta; }
                            else
                            { C_CpuInfo_TotalLP.Pct_C2Time = 0; }
                            if (PercentC3Time_Base_Delta > 0)
                            { C_CpuInfo_TotalLP.Pct_C3Time = PercentC3Time_Delta * 100d / PercentC3Time_Base_Delta; }
                            else
                            { C_CpuInfo_TotalLP.Pct_C3Time = 0; }

                            // Scales each C-state share by the idle percentage; for example, 60
                            // and 25 give 15. This uses Cpu_Pct_Idle as just set, or the previous
                            // value when used-plus-idle did not move.
                            C_CpuInfo_TotalLP.Pct_C1TimeVsTotal = (C_CpuInfo_TotalLP.Pct_C1Time * C_CpuInfo_TotalLP.Cpu_Pct_Idle) / 100;
                            C_CpuInfo_TotalLP.Pct_C2TimeVsTotal = (C_CpuInfo_TotalLP.Pct_C2Time * C_CpuInfo_TotalLP.Cpu_Pct_Idle) / 100;
                            C_CpuInfo_TotalLP.Pct_C3TimeVsTotal = (C_CpuInfo_TotalLP.Pct_C3Time * C_CpuInfo_TotalLP.Cpu_Pct_Idle) / 100;

                            // Parking status is stored as this sample's raw value.
                            C_CpuInfo_TotalLP.ParkingStatus = ParkingStatus;
                            // The previous readings are replaced only after every delta above has
                            // been taken, so the next call measures exactly the interval since
                            // this one. Writing them earlier would make every delta zero.
                            C_CpuInfo_TotalLP.Prev_Cpu_Guest = CPU_Guest;
                            C_CpuInfo_TotalLP.Prev_Cpu_Hypervisor = CPU_Hypervisor;
                            C_CpuInfo_TotalLP.Prev_Cpu_TotalUsed = CPU_TotalUsed;
                            C_CpuInfo_TotalLP.Prev_Cpu_Idle = CPU_Idle;
                            C_CpuInfo_TotalLP.Prev_CPU_ALL = CPU_All;
                            // The timestamp is saved together with the counters so that the next
                            // count deltas and tick delta describe the same interval.
                            C_CpuInfo_TotalLP.Prev_Timestamp = Timestamp_PerfTime;
                            C_CpuInfo_TotalLP.Prev_ContextSwitches = ContextSwitchesPerSecond;
                            C_CpuInfo_TotalLP.Prev_C1TransitionsPersec = C1TransitionsPersec;
                            C_CpuInfo_TotalLP.Prev_C2TransitionsPersec = C2TransitionsPersec;
                            C_CpuInfo_TotalLP.Prev_C3TransitionsPersec = C3TransitionsPersec;

                            C_CpuInfo_TotalLP.Prev_HardwareInterruptsPerSecond = HardwareInterruptsPerSecond;
                            C_CpuInfo_TotalLP.Prev_InterProcessorInteruptsPersec = InterProcessorInteruptsPersec;
                            C_CpuInfo_TotalLP.Prev_InterProcessorInteruptsSentPersec = InterProcessorInteruptsSentPersec;
                            C_CpuInfo_TotalLP.Prev_SchedulerInterruptsPersec = SchedulerInterruptsPersec;
                            C_CpuInfo_TotalLP.Prev_TimerInterruptsPersec = TimerInterruptsPersec;
                            C_CpuInfo_TotalLP.Prev_TotalInterruptsPersec = TotalInterruptsPersec;
                            C_CpuInfo_TotalLP.Prev_PercentC1Time = PercentC1Time;
                            C_CpuInfo_TotalLP.Prev_PercentC1Time_Base = PercentC1Time_Base;
                            C_CpuInfo_TotalLP.Prev_PercentC2Time = PercentC2Time;
                            C_CpuInfo_TotalLP.Prev_PercentC2Time_Base = PercentC2Time_Base;
                            C_CpuInfo_TotalLP.Prev_PercentC3Time = PercentC3Time;
                            C_CpuInfo_TotalLP.Prev_PercentC3Time_Base = PercentC3Time_Base;
                        }
                        else
                        {
                            // Process LP Counters
                            try
                            {
                                // Same arithmetic as the _Total branch, applied to this
                                // processor's list entry. If more non-_Total instances arrive than
                                // the list holds, the indexer throws ArgumentOutOfRangeException,
                                // which the catch below logs.
                                ulong Cpu_Guest_Delta = CPU_Guest - c_CpuInfo_LPs[CpuIndex].Prev_Cpu_Guest;
                                ulong Cpu_Hypervisor_Delta = CPU_Hypervisor - c_CpuInfo_LPs[CpuIndex].Prev_Cpu_Hypervisor;
                                ulong Cpu_TotalUsed_Delta = CPU_TotalUsed - c_CpuInfo_LPs[CpuIndex].Prev_Cpu_TotalUsed;
                                ulong Cpu_Idle_Delta = CPU_Idle - c_CpuInfo_LPs[CpuIndex].Prev_Cpu_Idle;
                                ulong CPU_All_Delta = CPU_All - c_CpuInfo_LPs[CpuIndex].Prev_CPU_ALL;
                                ulong Timestamp_PerfTime_Delta = Timestamp_PerfTime - c_CpuInfo_LPs[CpuIndex].Prev_Timestamp;
                                ulong ContextSwitchesPerSecond_Delta = ContextSwitchesPerSecond - c_CpuInfo_LPs[CpuIndex].Prev_ContextSwitches;
                                ulong C1TransitionsPersec_Delta = C1TransitionsPersec - c_CpuInfo_LPs[CpuIndex].Prev_C1TransitionsPersec;
                                ulong C2TransitionsPersec_Delta = C2TransitionsPersec - c_CpuInfo_LPs[CpuIndex].Prev_C2TransitionsPersec;
                                ulong C3TransitionsPersec_Delta = C3TransitionsPersec - c_CpuInfo_LPs[CpuIndex].Prev_C3TransitionsPersec;
                                ulong HardwareInterruptsPerSecond_Delta = HardwareInterruptsPerSecond - c_CpuInfo_LPs[CpuIndex].Prev_HardwareInterruptsPerSecond;
                                ulong InterProcessorInteruptsPersec_Delta = InterProcessorInteruptsPersec - c_CpuInfo_LPs[CpuIndex].Prev_InterProcessorInteruptsPersec;
                                ulong InterProcessorInteruptsSentPersec_Delta = InterProcessorInteruptsSentPersec - c_CpuInfo_LPs[CpuIndex].Prev_InterProcessorInteruptsSentPersec;
                                ulong SchedulerInterruptsPersec_Delta = SchedulerInterruptsPersec - c_CpuInfo_LPs[CpuIndex].Prev_SchedulerInterruptsPersec;
                                ulong TimerInterruptsPersec_Delta = TimerInterruptsPersec - c_CpuInfo_LPs[CpuIndex].Prev_TimerInterruptsPersec;
                                ulong TotalInterruptsPersec_Delta = TotalInterruptsPersec - c_CpuInfo_LPs[CpuIndex].Prev_TotalInterruptsPersec;
                                ulong PercentC1Time_Delta = PercentC1Time - c_CpuInfo_LPs[CpuIndex].Prev_PercentC1Time;
                                ulong PercentC1Time_Base_Delta = PercentC1Time_Base - c_CpuInfo_LPs[CpuIndex].Prev_PercentC1Time_Base;
                                ulong PercentC2Time_Delta = PercentC2Time - c_CpuInfo_LPs[CpuIndex].Prev_PercentC2Time;
                                ulong PercentC2Time_Base_Delta = PercentC2Time_Base - c_CpuInfo_LPs[CpuIndex].Prev_PercentC2Time_Base;
                                ulong PercentC3Time_Delta = PercentC3Time - c_CpuInfo_LPs[CpuIndex].Prev_PercentC3Time;
                                ulong PercentC3Time_Base_Delta = PercentC3Time_Base - c_CpuInfo_LPs[CpuIndex].Prev_PercentC3Time_Base;

                                // Percentages keep their old values when used-plus-idle did not
                                // change.
                                if (CPU_All_Delta != 0)
                                {
                                    c_CpuInfo_LPs[CpuIndex].Cpu_Pct_Guest = Cpu_Guest_Delta * 100d / CPU_All_Delta;
                                    c_CpuInfo_LPs[CpuIndex].Cpu_Pct_Hypervisor = Cpu_Hypervisor_Delta * 100d / CPU_All_Delta;
                                    c_CpuInfo_LPs[CpuIndex].Cpu_Pct_TotalUsed = Cpu_TotalUsed_Delta * 100d / CPU_All_Delta;
                                    c_CpuInfo_LPs[CpuIndex].Cpu_Pct_Idle = Cpu_Idle_Delta * 100d / CPU_All_Delta;
                                }
                                // Rates use the same ticks-per-second conversion as the total and
                                // keep old values when no ticks elapsed.
                                if (Timestamp_PerfTime_Delta != 0)
                                {
                                    c_CpuInfo_LPs[CpuIndex].ContextSwitchesPerSecond = (ulong)(1.0 * ContextSwitchesPerSecond_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].C1TransitionsPersec = (ulong)(1.0 * C1TransitionsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].C2TransitionsPersec = (ulong)(1.0 * C2TransitionsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].C3TransitionsPersec = (ulong)(1.0 * C3TransitionsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].HardwareInterruptsPerSecond = (ulong)(1.0 * HardwareInterruptsPerSecond_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].InterProcessorInteruptsPersec = (ulong)(1.0 * InterProcessorInteruptsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].InterProcessorInteruptsSentPersec = (ulong)(1.0 * InterProcessorInteruptsSentPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].SchedulerInterruptsPersec = (ulong)(1.0 * SchedulerInterruptsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].TimerInterruptsPersec = (ulong)(1.0 * TimerInterruptsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                    c_CpuInfo_LPs[CpuIndex].TotalInterruptsPersec = (ulong)(1.0 * TotalInterruptsPersec_Delta * Frequency_PerfTime / Timestamp_PerfTime_Delta);
                                }
                                // A C-state share is 0 whenever its base counter did not advance.
                                if (PercentC1Time_Base_Delta > 0)
                                { c_CpuInfo_LPs[CpuIndex].Pct_C1Time = PercentC1Time_Delta * 100d / PercentC1Time_Base_Delta; }
                                else
                                { c_CpuInfo_LPs[CpuIndex].Pct_C1Time = 0; }
                                if (PercentC2Time_Base_Delta > 0)
                                { c_CpuInfo_LPs[CpuIndex].Pct_C2Time = PercentC2Time_Delta * 100d / PercentC2Time_Base_Delta; }
                                else
                                { c_CpuInfo_LPs[CpuIndex].Pct_C2Time = 0; }
                                if (PercentC3Time_Base_Delta > 0)
                                { c_CpuInfo_LPs[CpuIndex].Pct_C3Time = PercentC3Time_Delta * 100d / PercentC3Time_Base_Delta; }
                                else
                                { c_CpuInfo_LPs[CpuIndex].Pct_C3Time = 0; }

                                // Weighted by this processor's own idle share, computed above.
                                c_CpuInfo_LPs[CpuIndex].Pct_C1TimeVsTotal = (c_CpuInfo_LPs[CpuIndex].Pct_C1Time * c_CpuInfo_LPs[CpuIndex].Cpu_Pct_Idle) / 100;
                                c_CpuInfo_LPs[CpuIndex].Pct_C2TimeVsTotal = (c_CpuInfo_LPs[CpuIndex].Pct_C2Time * c_CpuInfo_LPs[CpuIndex].Cpu_Pct_Idle) / 100;
                                c_CpuInfo_LPs[CpuIndex].Pct_C3TimeVsTotal = (c_CpuInfo_LPs[CpuIndex].Pct_C3Time * c_CpuInfo_LPs[CpuIndex].Cpu_Pct_Idle) / 100;

                                // As with the total, previous readings are written only after
                                // every delta for this processor was taken.
                                c_CpuInfo_LPs[CpuIndex].ParkingStatus = ParkingStatus;
                                c_CpuInfo_LPs[CpuIndex].Prev_Cpu_Guest = CPU_Guest;
                                c_CpuInfo_LPs[CpuIndex].Prev_Cpu_Hypervisor = CPU_Hypervisor;
                                c_CpuInfo_LPs[CpuIndex].Prev_Cpu_TotalUsed = CPU_TotalUsed;
                                c_CpuInfo_LPs[CpuIndex].Prev_Cpu_Idle = CPU_Idle;
                                c_CpuInfo_LPs[CpuIndex].Prev_CPU_ALL = CPU_All;
                                c_CpuInfo_LPs[CpuIndex].Prev_Timestamp = Timestamp_PerfTime;
                                c_CpuInfo_LPs[CpuIndex].Prev_ContextSwitches = ContextSwitchesPerSecond;
                                c_CpuInfo_LPs[CpuIndex].Prev_C1TransitionsPersec = C1TransitionsPersec;
                                c_CpuInfo_LPs[CpuIndex].Prev_C2TransitionsPersec = C2TransitionsPersec;
                                c_CpuInfo_LPs[CpuIndex].Prev_C3TransitionsPersec = C3TransitionsPersec;
                                c_CpuInfo_LPs[CpuIndex].Prev_HardwareInterruptsPerSecond = HardwareInterruptsPerSecond;
                                c_CpuInfo_LPs[CpuIndex].Prev_InterProcessorInteruptsPersec = InterProcessorInteruptsPersec;
                                c_CpuInfo_LPs[CpuIndex].Prev_InterProcessorInteruptsSentPersec = InterProcessorInteruptsSentPersec;
                                c_CpuInfo_LPs[CpuIndex].Prev_SchedulerInterruptsPersec = SchedulerInterruptsPersec;
                                c_CpuInfo_LPs[CpuIndex].Prev_TimerInterruptsPersec = TimerInterruptsPersec;
                                c_CpuInfo_LPs[CpuIndex].Prev_TotalInterruptsPersec = TotalInterruptsPersec;
                                c_CpuInfo_LPs[CpuIndex].Prev_PercentC1Time = PercentC1Time;
                                c_CpuInfo_LPs[CpuIndex].Prev_PercentC1Time_Base = PercentC1Time_Base;
                                c_CpuInfo_LPs[CpuIndex].Prev_PercentC2Time = PercentC2Time;
                                c_CpuInfo_LPs[CpuIndex].Prev_PercentC2Time_Base = PercentC2Time_Base;
                                c_CpuInfo_LPs[CpuIndex].Prev_PercentC3Time = PercentC3Time;
                                c_CpuInfo_LPs[CpuIndex].Prev_PercentC3Time_Base = PercentC3Time_Base;
                            }
                            catch (Exception exc)
                            {
                                // Marks the whole sample as failed but carries on with the
                                // remaining instances.
                                Window1.DbgLog.WrtMsg(1, "Err: GetLP_Cpu_Data3: " + exc.Message);
                                Cont_OK = false;
                            }
                            // Advanced outside the try so that one failed processor does not shift
                            // later processors into the wrong slots.
                            CpuIndex++;
                        }
                    }
                    catch (Exception exc)
                    {
                        // Also marks the sample failed, and the remaining instances are still
                        // processed.
                        Window1.DbgLog.WrtMsg(1, "Err: GetLP_Cpu_UsageData2: " + exc.Message);
                        Cont_OK = false;
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: GetLP_Cpu_UsageData1: " + exc.Message); }
            finally
            {
                // The null checks cover a failure before either object was created.
                if (Results != null) { Results.Dispose(); }
                if (Searcher != null) { Searcher.Dispose(); }
            }
            return Cont_OK;
        }
        /// <summary>
        /// Current and maximum clock speed (MHz) of the host's first processor.
        /// </summary>
        public void Get_CpuFrequencyFromRoot()
        {
            try
            {
                // Only the first instance that reads both properties is used, and its values go to
                // the total object.
                string QueryString = "SELECT CurrentClockSpeed, MaxClockSpeed FROM Win32_Processor";
                using (ManagementObjectSearcher Searcher = new ManagementObjectSearcher(c_WmiConnectName, QueryString))
                using (ManagementObjectCollection Results = Searcher.Get())
                {
                    foreach (ManagementObject MgtObj in Results)
                    {
                        try
                        {
                            // Convert.ToInt32 maps a null value to 0. If MaxClockSpeed throws
                            // after this line, the current speed is already written and the next
                            // instance is tried.
                            C_CpuInfo_TotalLP.Proc_Curr_Frequency = Convert.ToInt32(MgtObj.GetPropertyValue("CurrentClockSpeed"));
                            C_CpuInfo_TotalLP.Proc_Max_Frequency = Convert.ToInt32(MgtObj.GetPropertyValue("MaxClockSpeed"));
                            break;
                        }
                        catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: Get_CpuFrequencyFromRoot2: " + exc.Message); }
                    }
                }
            }
            catch (Exception exc) { Window1.DbgLog.WrtMsg(1, "Err: Get_CpuFrequencyFromRoot1: " + exc.Message); }
        }
    }
}
