/*
 * Samples root virtual processor CPU percentages, installed and available memory, and page input,
 * file I/O and network byte rates from one server over WMI. Class_Data_Root builds the CIMV2 path
 * once from the server name. GetWmiStaticItems sizes the per-processor list and reads installed
 * memory, and GetWmiVolatileItems then reads the changing counters. Each changing reading becomes
 * a rate by subtracting the previous raw value kept in C_CpuInfo_TotalRVP, c_CpuInfo_RVPs or
 * C_IoInfo, so the same instance has to be sampled repeatedly. The interval passed in should match
 * the real time between calls. WMI failures are logged through Window1.DbgLog and swallowed,
 * leaving zeros or earlier values in place.
 */
using System;
using System.Xml.Serialization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Management;
using System.Windows.Threading;

namespace HyperV_Mon
{
    /// <summary>
    /// Holds the last raw counter totals (*_Last) and the per-second rates derived from them. Only
    /// Get_SystemIO changes the flags: its first successful pass sets isvalid, and each later one
    /// sets haveprevious, marking that at least two passes have completed.
    /// </summary>
    public class Class_Data_Root_IOINFO
    {
        public bool isvalid;
        public bool haveprevious;

        public UInt64 Memory_PagesInputLast;
        public UInt64 Memory_PagesInputPerSec;

        public UInt64 System_FileReadBytes_Last;
        public UInt64 System_FileWriteBytes_Last;
        public UInt64 System_FileReadBytes_PerSec;
        public UInt64 System_FileWriteBytes_PerSec;

        public UInt64 Tcpip_NetworkInterface_BytesReceived_Last;
        public UInt64 Tcpip_NetworkInterface_BytesSent_Last;
        public UInt64 Tcpip_NetworkInterface_BytesReceived_PerSec;
        public UInt64 Tcpip_NetworkInterface_BytesSent_PerSec;

        /// <summary>
        /// Clears only the two flags. The *_Last and *_PerSec values keep their contents, so the
        /// next Get_SystemIO pass sets isvalid again and the one after that sets haveprevious.
        /// </summary>
        public void Zero()
        {
            isvalid = false;
            haveprevious = false;
        }
    }

    class Class_Data_Root
    {
        string c_ServerName;
        string c_WmiConnectName;
        /// <summary>
        /// c_CpuInfo_RVPs is null until GetWmiStaticItems runs. Before then, the indexing in
        /// GetRVP_Cpu_UsageData throws, and the exception is caught and logged per instance.
        /// </summary>
        public int c_NumVirtualProcessors;
        public List<Class_Data_Root_CPUINFO> c_CpuInfo_RVPs;
        /// <summary>
        /// Created once with the object, so the previous samples for the _Total instance persist
        /// across calls to GetWmiStaticItems, unlike the per-processor list.
        /// </summary>
        public Class_Data_Root_CPUINFO C_CpuInfo_TotalRVP = new Class_Data_Root_CPUINFO();
        public Class_Data_Root_MEMINFO C_MemInfo = new Class_Data_Root_MEMINFO();
        public Class_Data_Root_IOINFO C_IoInfo = new Class_Data_Root_IOINFO();
        public Class_Data_Root(string ServerName)
        {
            c_ServerName = ServerName;
            // For a server named HV01, this gives \\HV01\root\CIMV2. Every query in this class
            // runs against that path.
            c_WmiConnectName = @"\\" + ServerName + @"\root\CIMV2";
        }

        /// <summary>
        /// The static read runs first, so the per-processor list exists and has its size before
        /// GetRVP_Cpu_UsageData indexes into it.
        /// </summary>
        public void GetWmiInfo(int TimeIntervalmSec)
        {
            GetWmiStaticItems();
            GetWmiVolatileItems(TimeIntervalmSec);
        }

        public void GetWmiStaticItems()
        {
            // A fresh list is made on each call, which discards per-processor previous samples.
            // The first CPU pass after this therefore subtracts from zero, while the _Total and
            // C_IoInfo previous values carry over.
            c_CpuInfo_RVPs = new List<Class_Data_Root_CPUINFO>();
            c_NumVirtualProcessors = GetNumVirtualProcessors();
            for (int i = 0; i < c_NumVirtualProcessors; i++)
            {
                c_CpuInfo_RVPs.Add(new Class_Data_Root_CPUINFO());
            }
            C_MemInfo.TotalMemory = GetMemoryInstalled();
        }

        /// <summary>
        /// The three reads are independent. Each keeps its own previous values, and none uses the
        /// others' results.
        /// </summary>
        public void GetWmiVolatileItems(int TimeIntervalmSec)
        {
            GetRVP_Cpu_UsageData();
            C_MemInfo.AvailableMemory = GetMemoryAvailable();
            Get_IoInfo(TimeIntervalmSec);
        }
        /// <summary>
        /// Counts the instances of the formatted-data class, leaving out _Total. If the query
        /// itself fails, the exception is logged and 0 is returned, so the per-processor list stays
        /// empty.
        /// </summary>
        public Int32 GetNumVirtualProcessors()
        {
            Int32 NumVirtualProcessors = 0;
            try
            {
                string WmiQryStr = "SELECT * FROM Win32_PerfFormattedData_HvStats_HyperVHypervisorRootVirtualProcessor WHERE Name != \"_Total\"";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(c_WmiConnectName, WmiQryStr))
                using (ManagementObjectCollection Results = searcher.Get())
                {
                    foreach (ManagementObject share in Results)
                    {
                        try
                        {
                            NumVirtualProcessors++;
                        }
                        catch (Exception e)
                        {
                            Window1.DbgLog.WrtMsg(1, "Err: GetNumVirtualProcessors2: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: GetNumVirtualProcessors1: " + e.Message);
            }
            return NumVirtualProcessors;
        }

        /// <summary>
        /// Converts raw cumulative run-time counters into percentages by differencing against the
        /// previous call. Returns how many non-_Total instances were reached, including ones whose
        /// update threw. GetWmiVolatileItems does not use this return value.
        /// </summary>
        int GetRVP_Cpu_UsageData()
        {
            UInt64 UsedUnitsPerSec = 65536;
            Int32 numitems = 0;

            try
            {
                string WmiQryStr = "SELECT * FROM Win32_PerfRawData_HvStats_HyperVHypervisorRootVirtualProcessor";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(c_WmiConnectName, WmiQryStr);

                foreach (ManagementObject share in searcher.Get())
                {
                    try
                    {
                        // Name separates _Total from the per-processor instances. A null Name
                        // throws here, and the outer per-instance catch skips that instance
                        // without advancing numitems.
                        string MonInstance = share.GetPropertyValue("Name").ToString();

                        UInt64 CPU_Guest = 0;
                        UInt64 CPU_Hypervisor = 0;
                        UInt64 CPU_TotalUsed = 0;
                        UInt64 Timestamp_PerfTime = 0;
                        UInt64 Frequency_PerfTime = 0;

                        // Each property is read on its own. One that is missing or cannot be
                        // converted stays 0 without affecting the others.
                        try { CPU_Guest = Convert.ToUInt64(share.GetPropertyValue("PercentGuestRunTime")); }
                        catch { }

                        try { CPU_Hypervisor = Convert.ToUInt64(share.GetPropertyValue("PercentHyperVisorRunTime")); }
                        catch { }

                        try { CPU_TotalUsed = Convert.ToUInt64(share.GetPropertyValue("PercentTotalRunTime")); }
                        catch { }

                        try { Timestamp_PerfTime = Convert.ToUInt64(share.GetPropertyValue("Timestamp_PerfTime")); }
                        catch { }

                        try { Frequency_PerfTime = Convert.ToUInt64(share.GetPropertyValue("Frequency_PerfTime")); }
                        catch { }



                        UInt64 diffCpu_Guest;
                        UInt64 diffCpu_Hypervisor;
                        UInt64 diffCpu_TotalUsed;
                        UInt64 diffTimestamp_PerfTime;

                        if (MonInstance.Equals("_Total"))
                        {
                            diffCpu_Guest = CPU_Guest - C_CpuInfo_TotalRVP.Prev_Cpu_Guest;
                            diffCpu_Hypervisor = CPU_Hypervisor - C_CpuInfo_TotalRVP.Prev_Cpu_Hypervisor;
                            diffCpu_TotalUsed = CPU_TotalUsed - C_CpuInfo_TotalRVP.Prev_Cpu_TotalUsed;
                            diffTimestamp_PerfTime = Timestamp_PerfTime - C_CpuInfo_TotalRVP.Prev_Timestamp_PerfTime;

                            if (diffTimestamp_PerfTime > 0)
                            {
                                // Multiplying by 1.0 turns the numerator into double arithmetic,
                                // so the division keeps its fraction. With Frequency 10,000,000,
                                // timestamp difference 20,000,000 and counter difference
                                // 9,830,400, the result is 10,000,000 × 9,830,400 / (20,000,000 ×
                                // 65,536) = 75.
                                C_CpuInfo_TotalRVP.Cpu_Pct_Guest = (1.0 * Frequency_PerfTime * diffCpu_Guest) / (diffTimestamp_PerfTime * UsedUnitsPerSec);
                                C_CpuInfo_TotalRVP.Cpu_Pct_Hypervisor = (1.0 * Frequency_PerfTime * diffCpu_Hypervisor) / (diffTimestamp_PerfTime * UsedUnitsPerSec);
                                C_CpuInfo_TotalRVP.Cpu_Pct_TotalUsed = (1.0 * Frequency_PerfTime * diffCpu_TotalUsed) / (diffTimestamp_PerfTime * UsedUnitsPerSec);
                            }

                            // The previous values are overwritten even when the timestamp
                            // difference was 0. In that case the percentages simply keep their
                            // earlier values.
                            C_CpuInfo_TotalRVP.Prev_Cpu_Guest = CPU_Guest;
                            C_CpuInfo_TotalRVP.Prev_Cpu_Hypervisor = CPU_Hypervisor;
                            C_CpuInfo_TotalRVP.Prev_Cpu_TotalUsed = CPU_TotalUsed;
                            C_CpuInfo_TotalRVP.Prev_Timestamp_PerfTime = Timestamp_PerfTime;
                            C_CpuInfo_TotalRVP.Prev_Frequency_PerfTime = Frequency_PerfTime;
                        }
                        else
                        {
                            try
                            {
                                // Instances are matched to list slots by the order WMI returns
                                // them, not by name. An index past the end throws
                                // ArgumentOutOfRangeException, which is logged below, and numitems
                                // still advances.
                                diffCpu_Guest = CPU_Guest - c_CpuInfo_RVPs[numitems].Prev_Cpu_Guest;
                                diffCpu_Hypervisor = CPU_Hypervisor - c_CpuInfo_RVPs[numitems].Prev_Cpu_Hypervisor;
                                diffCpu_TotalUsed = CPU_TotalUsed - c_CpuInfo_RVPs[numitems].Prev_Cpu_TotalUsed;
                                diffTimestamp_PerfTime = Timestamp_PerfTime - c_CpuInfo_RVPs[numitems].Prev_Timestamp_PerfTime;

                                if (diffTimestamp_PerfTime > 0)
                                {
                                    c_CpuInfo_RVPs[numitems].Cpu_Pct_Guest = (1.0 * Frequency_PerfTime * diffCpu_Guest) / (diffTimestamp_PerfTime * UsedUnitsPerSec);
                                    c_CpuInfo_RVPs[numitems].Cpu_Pct_Hypervisor = (1.0 * Frequency_PerfTime * diffCpu_Hypervisor) / (diffTimestamp_PerfTime * UsedUnitsPerSec);
                                    c_CpuInfo_RVPs[numitems].Cpu_Pct_TotalUsed = (1.0 * Frequency_PerfTime * diffCpu_TotalUsed) / (diffTimestamp_PerfTime * UsedUnitsPerSec);
                                }

                                c_CpuInfo_RVPs[numitems].Prev_Cpu_Guest = CPU_Guest;
                                c_CpuInfo_RVPs[numitems].Prev_Cpu_Hypervisor = CPU_Hypervisor;
                                c_CpuInfo_RVPs[numitems].Prev_Cpu_TotalUsed = CPU_TotalUsed;
                                c_CpuInfo_RVPs[numitems].Prev_Timestamp_PerfTime = Timestamp_PerfTime;
                                c_CpuInfo_RVPs[numitems].Prev_Frequency_PerfTime = Frequency_PerfTime;
                            }
                            catch (Exception e)
                            {
                                Window1.DbgLog.WrtMsg(1, "Err: RVP GetCpuCounters3: " + e.Message);
                            }

                            numitems++;
                        }
                    }
                    catch (Exception e)
                    {
                        Window1.DbgLog.WrtMsg(1, "Err: RVP GetCpuCounters2: " + e.Message);
                    }
                }
                searcher.Dispose();
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: RVP GetCpuCounters1: " + e.Message);
            }
            return numitems;
        }

        /// <summary>
        /// Sums Capacity across every returned memory module. For example, two modules of
        /// 8,589,934,592 bytes give 17,179,869,184. A module whose Capacity fails to convert is
        /// logged and left out of the sum, and a failed query returns 0.
        /// </summary>
        public UInt64 GetMemoryInstalled()
        {
            UInt64 RetVal = 0;

            try
            {
                string WmiQryStr = "SELECT Capacity FROM Win32_PhysicalMemory WHERE Name != \"_Total\"";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(c_WmiConnectName, WmiQryStr);
                foreach (ManagementObject share in searcher.Get())
                {
                    try
                    {
                        RetVal += Convert.ToUInt64(share.GetPropertyValue("Capacity"));
                    }
                    catch (Exception e)
                    {
                        Window1.DbgLog.WrtMsg(1, "Err: GetMemoryInstalled2: " + e.Message);
                    }
                }
                searcher.Dispose();
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: GetMemoryInstalled1: " + e.Message);
            }
            return (RetVal);
        }

        /// <summary>
        /// Returns AvailableBytes from the last instance returned. A value that fails to convert is
        /// ignored by the bare catch, leaving the previous instance's value or 0.
        /// </summary>
        public UInt64 GetMemoryAvailable()
        {
            UInt64 RetVal = 0;
            try
            {
                string WmiQryStr = "SELECT AvailableBytes FROM Win32_PerfRawData_PerfOS_Memory";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(c_WmiConnectName, WmiQryStr);

                foreach (ManagementObject share in searcher.Get())
                {
                    try
                    {
                        try { RetVal = Convert.ToUInt64(share.GetPropertyValue("AvailableBytes")); }
                        catch { }

                    }
                    catch (Exception e)
                    {
                        Window1.DbgLog.WrtMsg(1, "Err: GetMemoryAvailable2: " + e.Message);
                    }
                }
                searcher.Dispose();
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: GetMemoryAvailable1: " + e.Message);
            }
            return (RetVal);
        }


        public void Get_IoInfo(int TimeIntervalmSec)
        {
            // Each step is independent and keeps its own *_Last values in C_IoInfo. A failure in
            // one does not stop the others.
            Get_PagesInput(TimeIntervalmSec);
            Get_SystemIO(TimeIntervalmSec);
            Get_TCPIP(TimeIntervalmSec);
        }
        /// <summary>
        /// The raw PagesInputPerSec value is a running total, and the rate is taken from its change
        /// since the last call. Here the rate is computed inside the loop for each returned
        /// instance rather than once after summing.
        /// </summary>
        public void Get_PagesInput(int TimeIntervalmSec)
        {
            UInt64 PagesInputPerSec = 0;

            try
            {
                string WmiQryStr = "SELECT PagesInputPerSec FROM Win32_PerfRawData_PerfOS_Memory";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(c_WmiConnectName, WmiQryStr);
                foreach (ManagementObject share in searcher.Get())
                {
                    try
                    {
                        try
                        {
                            PagesInputPerSec = Convert.ToUInt64(share.GetPropertyValue("PagesInputPerSec"));
                            // With a last value of 5,000, a current value of 9,000 and 2,000 ms,
                            // the rate is 4,000 × 1,000 / 2,000 = 2,000 per second. Integer
                            // division truncates, so a difference of 1,001 over 2,000 ms gives
                            // 500.
                            C_IoInfo.Memory_PagesInputPerSec = ((PagesInputPerSec - C_IoInfo.Memory_PagesInputLast) * 1000) / (UInt64)TimeIntervalmSec;
                            C_IoInfo.Memory_PagesInputLast = PagesInputPerSec;
                        }
                        catch (Exception e)
                        {
                            Window1.DbgLog.WrtMsg(1, "Err: Get_PagesInput3: " + e.Message);
                        }
                    }
                    catch (Exception e)
                    {
                        Window1.DbgLog.WrtMsg(1, "Err: Get_PagesInput2: " + e.Message);
                    }
                }
                searcher.Dispose();
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: Get_PagesInput1: " + e.Message);
            }
        }
        /// <summary>
        /// Adds up the raw file read and write totals of every returned instance, then derives one
        /// rate for each from the change against the stored totals.
        /// </summary>
        public void Get_SystemIO(int TimeIntervalmSec)
        {
            UInt64 FileReadBytes = 0;
            UInt64 FileWriteBytes = 0;

            try
            {
                string WmiQryStr = "SELECT FileReadBytesPersec,FileWriteBytesPersec FROM Win32_PerfRawData_PerfOS_System";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(c_WmiConnectName, WmiQryStr);
                foreach (ManagementObject share in searcher.Get())
                {
                    try
                    {
                        try
                        {
                            FileReadBytes += Convert.ToUInt64(share.GetPropertyValue("FileReadBytesPersec"));
                        }
                        catch (Exception e)
                        {
                            Window1.DbgLog.WrtMsg(1, "Err: Get_SystemIO4: " + e.Message);
                        }
                        try
                        {
                            FileWriteBytes += Convert.ToUInt64(share.GetPropertyValue("FileWriteBytesPersec"));
                        }
                        catch (Exception e)
                        {
                            Window1.DbgLog.WrtMsg(1, "Err: Get_SystemIO3: " + e.Message);
                        }
                    }
                    catch (Exception e)
                    {
                        Window1.DbgLog.WrtMsg(1, "Err: Get_SystemIO2: " + e.Message);
                    }

                }
                // If the stored total is 3,000,000, the new total is 7,500,000 and the interval is
                // 1,500 ms, the rate is 4,500,000 × 1,000 / 1,500 = 3,000,000 bytes per second.
                C_IoInfo.System_FileReadBytes_PerSec = ((FileReadBytes - C_IoInfo.System_FileReadBytes_Last) * 1000) / (UInt64)TimeIntervalmSec;
                C_IoInfo.System_FileReadBytes_Last = FileReadBytes;

                C_IoInfo.System_FileWriteBytes_PerSec = ((FileWriteBytes - C_IoInfo.System_FileWriteBytes_Last) * 1000) / (UInt64)TimeIntervalmSec;
                C_IoInfo.System_FileWriteBytes_Last = FileWriteBytes;

                // isvalid is tested before it is set, so haveprevious becomes true only on a
                // second successful pass. If the query throws, neither flag changes.
                if (C_IoInfo.isvalid) { C_IoInfo.haveprevious = true; }
                C_IoInfo.isvalid = true;

                searcher.Dispose();
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: Get_SystemIO1: " + e.Message);
            }
        }
        /// <summary>
        /// Sums the received and sent byte totals over every returned network interface, then
        /// derives one rate for each direction. An interface whose value fails to convert is logged
        /// and left out of that pass's total. This method does not touch the isvalid or
        /// haveprevious flags.
        /// </summary>
        public void Get_TCPIP(int TimeIntervalmSec)
        {
            UInt64 NetworkInterface_BytesReceived = 0;
            UInt64 NetworkInterface_BytesSent = 0;

            try
            {
                string WmiQryStr = "SELECT BytesReceivedPersec,BytesSentPersec FROM Win32_PerfRawData_Tcpip_NetworkInterface";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(c_WmiConnectName, WmiQryStr);
                foreach (ManagementObject share in searcher.Get())
                {
                    try
                    {
                        try
                        {
                            NetworkInterface_BytesReceived += Convert.ToUInt64(share.GetPropertyValue("BytesReceivedPersec"));
                        }
                        catch (Exception e)
                        {
                            Window1.DbgLog.WrtMsg(1, "Err: Get_TCPIP4: " + e.Message);
                        }
                        try
                        {
                            NetworkInterface_BytesSent += Convert.ToUInt64(share.GetPropertyValue("BytesSentPersec"));
                        }
                        catch (Exception e)
                        {
                            Window1.DbgLog.WrtMsg(1, "Err: Get_TCPIP3: " + e.Message);
                        }
                    }
                    catch (Exception e)
                    {
                        Window1.DbgLog.WrtMsg(1, "Err: Get_TCPIP2: " + e.Message);
                    }

                }
                // For two interfaces reporting 1,000,000 and 2,000,000 bytes received, the total
                // is 3,000,000. Against a stored 2,500,000 over 1,000 ms, that gives 500,000 bytes
                // per second.
                C_IoInfo.Tcpip_NetworkInterface_BytesReceived_PerSec = ((NetworkInterface_BytesReceived - C_IoInfo.Tcpip_NetworkInterface_BytesReceived_Last) * 1000) / (UInt64)TimeIntervalmSec;
                C_IoInfo.Tcpip_NetworkInterface_BytesReceived_Last = NetworkInterface_BytesReceived;

                C_IoInfo.Tcpip_NetworkInterface_BytesSent_PerSec = ((NetworkInterface_BytesSent - C_IoInfo.Tcpip_NetworkInterface_BytesSent_Last) * 1000) / (UInt64)TimeIntervalmSec;
                C_IoInfo.Tcpip_NetworkInterface_BytesSent_Last = NetworkInterface_BytesSent;

                searcher.Dispose();
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: Get_TCPIP1: " + e.Message);
            }
        }

    }

}
