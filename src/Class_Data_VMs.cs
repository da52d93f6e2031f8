/*
 * Keeps a per-server list of Hyper-V virtual machines up to date over WMI and fills in
 * per-virtual-processor CPU figures for each of them. A poll enters through GetWmiVolatileItems,
 * which first rebuilds the VM list and then runs the two virtual-processor passes. The rebuild
 * clears every entry's updated flag, marks or adds the VMs the host reports, and then stops and
 * removes the entries left unmarked. Both processor passes build count arrays indexed by position
 * in c_CD_VMs, so the list is expected to stay the same from the rebuild to the end of those
 * passes. Discovery tries the virtualization v2 namespace through the host's Msvm_HostedDependency
 * associations, and falls back to the hypervisor partition performance counters in CIMV2 when no
 * such enumeration completes. Two small holder classes at the end clamp remembered CPU and core
 * values into fixed ranges.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Threading;

namespace HyperV_Mon
{
    // Class to record and manage HyperV Virtual Machines detail values, such as CPU value.
    public class Class_Data_VMs
    {
        // Remember, for future calls.
        private string c_ServerName;
        /// <summary>
        /// Namespace paths built once in the constructor: CIMV2 serves the performance-counter
        /// queries and virtualization v2 serves the Msvm_ComputerSystem queries.
        /// </summary>
        private string c_WmiConnectName;
        private string c_WmiVirtualization;
        private string c_WmiVirtualizationV2;
        /// <summary>
        /// Poll interval handed to each Class_Data_VM when it is created; entries already in the
        /// list keep the value they were given then.
        /// </summary>
        public int     c_PollInterval;
        /// <summary>
        /// Returns the server name exactly as it was passed to the constructor; the name is escaped
        /// only where it is put into a WQL string.
        /// </summary>
        public string  c_safe_ServerName
        {
            get
            {
                return c_ServerName;
            }
        }

        /// <summary>
        /// Tracked VMs for this server; the processor passes index their count arrays by position
        /// in this list, and the removal loop in GetWmiVM_List shifts those positions.
        /// </summary>
        public List<Class_Data_VM> c_CD_VMs = new List<Class_Data_VM>();

        public Class_Data_VMs(string ServerName, int PollInterval)
        {
            // Example: ServerName HOST1 gives \\HOST1\root\CIMV2, \\HOST1\root\virtualization and
            // \\HOST1\root\virtualization\v2.
            c_ServerName          = ServerName;
            c_WmiConnectName      = @"\\" + ServerName + @"\root\CIMV2";
            c_WmiVirtualization   = @"\\" + ServerName + @"\root\virtualization";
            c_WmiVirtualizationV2 = @"\\" + ServerName + @"\root\virtualization\v2";
            c_PollInterval        = PollInterval;
        }


        /// <summary>
        /// Stops the background work of every tracked VM; the list itself is not cleared, so the
        /// entries stay in c_CD_VMs afterwards.
        /// </summary>
        public void Cleanup()
        {
            Window1.DbgLog.WrtMsg(5, "Ending Class_Data_VMs");
            foreach(Class_Data_VM my_VM in c_CD_VMs)
            {
                my_VM.EndBackground();
            }
        }




        /// <summary>
        /// Builds an entry from this server's name and poll interval, but sets neither c_bUseV2, a
        /// computer-system snapshot nor the updated flag. An entry added only this way is therefore
        /// dropped by the next list rebuild unless discovery marks it.
        /// </summary>
        private void Add(string name, string dnsName)
        {
            c_CD_VMs.Add(new Class_Data_VM(c_ServerName,
                                           name,
                                           dnsName,
                                           c_PollInterval));
        }

        public int Count()
        {
            return c_CD_VMs.Count;
        }


        /// <summary>
        /// Linear search by exact, case-sensitive comparison with c_VM_Name; returns the first
        /// match, or null when no entry has that name. nameVM must not be null, since Equals is
        /// called on it.
        /// </summary>
        public Class_Data_VM Find(string nameVM)
        {
            for(int v=0; v < c_CD_VMs.Count; v++)
            {
                if (nameVM.Equals(c_CD_VMs[v].c_VM_Name))
                {
                return c_CD_VMs[v];
                }
            }
            return null;
        }

        /// <summary>
        /// Runs before a discovery pass so that only the entries seen again in that pass end up
        /// marked, and the rest can be removed at the end of GetWmiVM_List.
        /// </summary>
        private void ClearUpdatedFlags()
        {
            for(int v=0; v < c_CD_VMs.Count; v++)
            {
                c_CD_VMs[v].ClearUpdated();
            }
        }

        // Get properties that charge after VM enabled, stopped, etc.
        public string GetWmiVolatileItems(int TimeIntervalmSec)
        {
            // The list is rebuilt first because both processor passes size their arrays from
            // c_CD_VMs and match instances against its names. The summary text returned to the
            // caller comes from this rebuild.
            string myRtn = GetWmiVM_List();

            GetVmNumProcessorsList();
            GetVmNumProcessorsDetail();
            return myRtn;
        }

        // Retrieves list of VMs on server. For version 2, this uses the MSVM_ComputerSystem class.
        private string GetWmiVM_List()
        {
            // Counters for the summary string: entries found again, entries added and entries
            // removed in this call.
            int iNew = 0;
            int iOld = 0;
            int iRem = 0;

            string myRtn = "";

            // Set only after an associators enumeration for some host object finishes without
            // throwing; while it stays false, the partition counters below are used instead.
            bool MsVmSuccess = false;

            // Every entry starts unmarked here; SetUpdated below marks those still reported, and
            // the removal loop at the end drops the rest.
            ClearUpdatedFlags();

            // Released in the finally, also when the query throws.
            ManagementObjectSearcher searcher = null;
            try
            {
                // Backslashes are doubled and double quotes escaped so the server name fits inside
                // the quoted WQL literal; for example Srv"1 becomes Srv\"1. A null name is turned
                // into an empty one first.
                string safeName = (this.c_safe_ServerName ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                string query = "SELECT * FROM Msvm_ComputerSystem WHERE Name = \"" + safeName + "\"";

                searcher =
                    new ManagementObjectSearcher(this.c_WmiVirtualizationV2, query);

                // Each matching host object gets its own associators query; an error inside one is
                // logged and the loop goes on to the next host object.
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    // Released in the finally, also when the enumeration throws.
                    ManagementObjectSearcher mySearcher = null;
                    try
                    {
                        // MSVM_HostedDependency says that VMs are dependent on the host computer (this system).
                        // To obtain this information, we use "Associator" to delve into all of the assocated classes.

                        string myQuery = @"ASSOCIATORS OF {" + queryObj.Path + @"} WHERE AssocClass = Msvm_HostedDependency";
                        mySearcher =
                            new ManagementObjectSearcher(this.c_WmiVirtualizationV2, myQuery);

                        foreach (ManagementObject myQueryObj in mySearcher.Get())
                        {
                            Class_Data_VM myVM = null;
                            // A fresh snapshot is built per VM, and every property is read in its
                            // own try block so that one missing or unconvertible property does not
                            // lose the others. Text properties keep the snapshot's own defaults on
                            // failure, while numeric, enum and date properties get the fallback
                            // values set in each catch.
                            Class_Data_MSVM_ComputerSystem myCS =  new Class_Data_MSVM_ComputerSystem();

                            // Get data from queried item.
                            // Set it aside for later, if we need it and it is not known via HvPartition class test.

                            try
                            {
                                // ElementName is the display name used to find and create entries;
                                // if the property is null, ToString throws and the snapshot keeps
                                // its default.
                                myCS.ElementName = myQueryObj.GetPropertyValue("ElementName").ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                // Convert.ToString turns a null property into an empty string
                                // instead of throwing, so these text reads rarely reach their
                                // catch.
                                myCS.NameAsGuid = Convert.ToString(myQueryObj.GetPropertyValue("Name"));
                            }
                            catch
                            {
                            }

                            try
                            {
                                myCS.Caption = Convert.ToString(myQueryObj.GetPropertyValue("Caption"));
                            }
                            catch
                            {
                            }
                            try
                            {
                                myCS.CommunicationStatus = Convert.ToUInt16(myQueryObj.GetPropertyValue("CommunicationStatus"));
                            }
                            catch
                            {
                                myCS.CommunicationStatus = 0;
                            }
                            try
                            {
                                myCS.Description = Convert.ToString(myQueryObj.GetPropertyValue("Description"));
                            }
                            catch
                            {
                            }
                            try
                            {
                                myCS.EnabledState = (HV_EnabledStates)Convert.ToUInt32(myQueryObj.GetPropertyValue("EnabledState"));
                            }
                            catch
                            {
                                myCS.EnabledState = HV_EnabledStates.Unknown;
                            }
                            try
                            {
                                myCS.FailedOverReplicationType = (HV_ReplicationTypes)Convert.ToUInt32(myQueryObj.GetPropertyValue("FailedOverReplicationType"));
                            }
                            catch
                            {
                                myCS.FailedOverReplicationType = HV_ReplicationTypes.NotApplicable;
                            }
                            try
                            {
                                myCS.HealthState = (HV_HealthStates)Convert.ToUInt32(myQueryObj.GetPropertyValue("HealthState"));
                            }
                            catch
                            {
                                myCS.HealthState = HV_HealthStates.NotApplicable;
                            }
                            try
                            {
                                // WMI dates arrive as DMTF datetime strings, which
                                // ManagementDateTimeConverter turns into DateTime; a value that
                                // cannot be converted falls back to DateTime.MinValue.
                                myCS.InstallDate = ManagementDateTimeConverter.ToDateTime(Convert.ToString(myQueryObj.GetPropertyValue("InstallDate")));
                            }
                            catch
                            {
                                myCS.InstallDate = System.DateTime.MinValue;
                            }
                            try
                            {
                                myCS.LastReplicationTime = ManagementDateTimeConverter.ToDateTime(Convert.ToString(myQueryObj.GetPropertyValue("LastReplicationTime")));
                            }
                            catch
                            {
                                myCS.LastReplicationTime = System.DateTime.MinValue;
                            }
                            try
                            {
                                myCS.LastReplicationType = (HV_ReplicationTypes)Convert.ToUInt32(myQueryObj.GetPropertyValue("LastReplicationType"));
                            }
                            catch
                            {
                                myCS.LastReplicationType = HV_ReplicationTypes.NotApplicable;
                            }
                            try
                            {
                                myCS.OnTimeInMilliseconds = Convert.ToUInt64(myQueryObj.GetPropertyValue("OnTimeInMilliseconds"));
                            }
                            catch
                            {
                                myCS.OnTimeInMilliseconds = 0;
                            }
                            try
                            {
                                // OperationalStatus is an array: its first element fills
                                // OperationalStatus0 and its second, when there is one, fills
                                // OperationalStatus1. A one-element array sets OperationalStatus1
                                // to NoExtraStatus. A null or empty array throws, and both fields
                                // get their no-status values.
                                ushort[] status = (ushort[])myQueryObj.GetPropertyValue("OperationalStatus");
                                myCS.OperationalStatus0 = (HV_OperationalStatus0)status[0];
                                if (status.Length > 1)
                                {
                                    myCS.OperationalStatus1 = (HV_OperationalStatus1)status[1];
                                }
                                else
                                {
                                    myCS.OperationalStatus1 = HV_OperationalStatus1.NoExtraStatus;
                                }
                            }
                            catch
                            {
                                myCS.OperationalStatus0 = HV_OperationalStatus0.NoStatus;
                                myCS.OperationalStatus1 = HV_OperationalStatus1.NoExtraStatus;
                            }
                            try
                            {
                                myCS.ProcessId = Convert.ToUInt32(myQueryObj.GetPropertyValue("ProcessId"));
                            }
                            catch
                            {
                                myCS.ProcessId = 0;
                            }
                            try
                            {
                                myCS.ReplicationHealth = (HV_ReplicationHealths)Convert.ToUInt32(myQueryObj.GetPropertyValue("ReplicationHealth"));
                            }
                            catch
                            {
                                myCS.ReplicationHealth = HV_ReplicationHealths.NotApplicable;
                            }
                            try
                            {
                                myCS.ReplicationMode = (HV_ReplicationModes)Convert.ToUInt32(myQueryObj.GetPropertyValue("ReplicationMode"));
                            }
                            catch
                            {
                                myCS.ReplicationMode = HV_ReplicationModes.NotApplicable;
                            }
                            try
                            {
                                myCS.ReplicationState = (HV_ReplicationStates)Convert.ToUInt32(myQueryObj.GetPropertyValue("ReplicationState"));
                            }
                            catch
                            {
                                myCS.ReplicationState = HV_ReplicationStates.NotApplicable;
                            }
                            try
                            {
                                myCS.ReplicationType = (HV_ReplicationTypes)Convert.ToUInt32(myQueryObj.GetPropertyValue("ReplicationType"));
                            }
                            catch
                            {
                                myCS.ReplicationType = HV_ReplicationTypes.NotApplicable;
                            }

                            try
                            {
                                myCS.RequestedState = (HV_RequestedStates)Convert.ToUInt32(myQueryObj.GetPropertyValue("RequestedState"));
                            }
                            catch
                            {
                                myCS.RequestedState = HV_RequestedStates.TMurgentDefault;
                            }
                            try
                            {
                                myCS.TimeOfLastConfigurationChange = ManagementDateTimeConverter.ToDateTime(Convert.ToString(myQueryObj.GetPropertyValue("TimeOfLastConfigurationChange")));
                            }
                            catch
                            {
                                myCS.TimeOfLastConfigurationChange = System.DateTime.MinValue;
                            }
                            try
                            {
                                myCS.TransitioningToState = (HV_RequestedStates)Convert.ToUInt32(myQueryObj.GetPropertyValue("TransitioningToState"));
                            }
                            catch
                            {
                                myCS.TransitioningToState = HV_RequestedStates.TMurgentDefault;
                            }


                            // VMs are matched to entries by ElementName, so two VMs with the same
                            // display name land on one entry and the later one's snapshot replaces
                            // the earlier one's.
                            myVM = Find(myCS.ElementName);

                            if (myVM == null)
                            {
                                // DNS lookup order is the v2 lookup first, then the older lookup,
                                // then the VM name itself; c_bUseV2 is true only when the v2
                                // lookup returned a non-empty name. Example: if neither lookup
                                // returns anything for Web1, the entry gets Web1 as its DNS name
                                // and c_bUseV2 stays false.
                                WmiVmUtils myWmiCalls = new WmiVmUtils(c_ServerName);
                                string myDns = myWmiCalls.GetVirtualSystemDNSV2(myCS.ElementName);
                                bool bUseV2 = false;
                                if (myDns.Length == 0)
                                {
                                    myDns = myWmiCalls.GetVirtualSystemDNS(myCS.ElementName);
                                }
                                else
                                {
                                    bUseV2 = true;
                                }

                                if (myDns.Length == 0)
                                {
                                    myDns = myCS.ElementName;
                                }


                                myVM = new Class_Data_VM(c_ServerName,
                                                          myCS.ElementName,
                                                          myDns,
                                                          c_PollInterval);
                                // The snapshot read above is attached so that the next poll can
                                // compare its EnabledState.
                                myVM.C_ComputerSystem = myCS;
                                myVM.c_bUseV2  = bUseV2;
                                // Marked at once so that the removal loop at the end keeps the new
                                // entry.
                                myVM.SetUpdated();
                                c_CD_VMs.Add(myVM);
                                iNew++;

                                // Each new VM appends text such as " DNS[Web1] Web1" to the
                                // summary returned to the caller.
                                myRtn = myRtn + " DNS[" + myCS.ElementName + "] " + myDns;

                            } // if == null - Not found in list.
                            else
                            {
                                // The comparison uses the previous snapshot, so this check must
                                // run before C_ComputerSystem is replaced below; a change of
                                // enabled state restarts the bad-poll count.
                                if (myVM.C_ComputerSystem.EnabledState != myCS.EnabledState)
                                {
                                    // Changed from Off to On or reverse.
                                    myVM.CountOfBadVMPolls = 0;
                                }
                                // The DNS lookup is repeated only while the stored name is empty;
                                // once a name is set, later polls do not look it up again.
                                if (myVM.c_Dns_Name.Length == 0)
                                {
                                    WmiVmUtils myWmiCalls = new WmiVmUtils(c_ServerName);
                                    string myDns = myWmiCalls.GetVirtualSystemDNSV2(myCS.ElementName);

                                    if (myDns.Length == 0)
                                    {
                                        myDns = myWmiCalls.GetVirtualSystemDNS(myCS.ElementName);
                                    }
                                    else
                                    {
                                        myVM.c_bUseV2 = true;
                                    }

                                    if (myDns.Length == 0)
                                    {
                                        myDns = myCS.ElementName;
                                    }
                                    myVM.c_Dns_Name = myDns;
                                }

                                // Replaced on each poll that reports this VM, so the entry holds
                                // the values from the most recent such poll.
                                myVM.C_ComputerSystem = myCS;
                                myVM.SetUpdated();   // Say this VM entry has been checked and still good.
                                iOld++;
                            }
                        } // foreach VM - part 2 using mySearcher.

                        // Reached only when this host object's associators enumeration ran to its
                        // end, even if it returned no VMs.
                        MsVmSuccess = true;
                    }
                    catch (Exception e)  // Inside foreach
                    {
                        // Errors here are logged with their own tag and leave MsVmSuccess
                        // unchanged, so if no host object completes, the fallback below still
                        // runs.
                        Window1.DbgLog.WrtMsg(1, "Err: VMs GetMsvm_ComputerSystem2: " + e.Message);
                    }
                    finally
                    {
                        // Each associators searcher is disposed before the next host object is
                        // handled, whether or not its enumeration threw.
                        if (mySearcher != null) { mySearcher.Dispose(); }
                    }
                }
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: VMs GetMsvm_ComputerSystem1: " + e.Message);
            }
            finally
            {
                if (searcher != null) { searcher.Dispose(); }
            }

            // Fallback for when no associators enumeration completed, for example because the v2
            // query threw or found no host object. Entries added in this branch get no
            // C_ComputerSystem snapshot.
            if (!MsVmSuccess)
            {
                // Get list of HvPartiton data instances, if not already found above.
                // Iterate through the instances of Win32_PerfRawData_HvStats_HyperVHypervisorPartition.
                try
                {
                    // Only the instance names are needed; each instance stands for one partition,
                    // plus a _Total aggregate that is skipped below.
                    string query = "SELECT Name FROM Win32_PerfRawData_HvStats_HyperVHypervisorPartition";
                    searcher =
                        new ManagementObjectSearcher(this.c_WmiConnectName, query);

                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        try
                        {
                            // Get Instance name, which is name of all VMs.
                            string name = queryObj.GetPropertyValue("Name").ToString();
                            // The text before the first colon is used as the VM name, with [ and ]
                            // mapped to ( and ), so an instance whose first part is Web[2] is
                            // matched against an entry named Web(2).
                            if (!name.Equals("_Total"))
                            {
                                // Name looks like: 3CCB1540-5CF2-4f9e-895F-E8E3FEF346C0:Hyper-V_Mon_AddRemovTestB_10/10/2012_4:27:25_PM

                                string[] name_parts = name.Split(':');
                                // Counter names carry "[" and "]" where the VM name has "(" and ")";
                                // the name is kept as the VM has it, as the processor passes expect.
                                name_parts[0] = name_parts[0].Replace("[", "(").Replace("]", ")");

                                // See if this "VM" is already in the collection.
                                // Can we use a cast/convert that also does a search/find? Class<t> Add &Array[] { i }?  Nah.

                                Class_Data_VM myVM = Find(name_parts[0]);

                                if (myVM != null)
                                {
                                    // Found this guy, so indicate he should stay in the list.
                                    myVM.SetUpdated();
                                    // The DNS name is retried in the same v2, older, then
                                    // plain-name order as for new entries, and c_bUseV2 is set
                                    // only when the v2 lookup gives a name.
                                    if (myVM.c_Dns_Name.Length == 0)
                                    {
                                        WmiVmUtils myWmiCalls = new WmiVmUtils(c_ServerName);
                                        string myDns = myWmiCalls.GetVirtualSystemDNSV2(name_parts[0]);

                                    if (myDns.Length == 0)
                                    {
                                        myDns = myWmiCalls.GetVirtualSystemDNS(name_parts[0]);
                                    }
                                    else
                                    {
                                        myVM.c_bUseV2 = true;
                                    }

                                        if (myDns.Length == 0)
                                        {
                                            myDns = name_parts[0];
                                        }
                                        myVM.c_Dns_Name = myDns;
                                    }

                                    iOld++;
                                }
                                else
                                {
                                    // A new partition is built with the same DNS order and marked
                                    // as updated so that the removal loop keeps it.
                                    WmiVmUtils myWmiCalls = new WmiVmUtils(c_ServerName);
                                    string myDns = myWmiCalls.GetVirtualSystemDNSV2(name_parts[0]);
                                    bool bUseV2 = false;
                                    if (myDns.Length == 0)
                                    {
                                        myDns = myWmiCalls.GetVirtualSystemDNS(name_parts[0]);
                                    }
                                    else
                                    {
                                        bUseV2 = true;
                                    }
                                    if (myDns.Length == 0)
                                    {
                                        myDns = name_parts[0];
                                    }

                                    myVM = new Class_Data_VM(c_ServerName,
                                                              name_parts[0],
                                                              myDns,
                                                              c_PollInterval);
                                    myVM.c_bUseV2  = bUseV2 ;
                                    myVM.SetUpdated();   // Say this VM entry has been checked and still good.
                                    c_CD_VMs.Add(myVM);
                                    iNew++;

                                    // Appended in the same " DNS[name] dns" form as in the v2
                                    // path.
                                    myRtn = myRtn + " DNS[" + name_parts[0] + "] " + myDns;
                                }
                            } // if (!name.Equals("_Total"))
                        }
                        catch (Exception e) // queryObj - across HvPartitions
                        {
                            // A failure for one instance is logged and the remaining instances are
                            // still processed.
                            Window1.DbgLog.WrtMsg(1, "Err: VMs GetHvPartion2: " + e.Message);
                        }
                    } // foreach VM
                }
                catch (Exception e)  // HvPartition query.
                {
                    Window1.DbgLog.WrtMsg(1, "Err: VMs GetHvPartition1: " + e.Message);

                }
                finally
                {
                    if (searcher != null) { searcher.Dispose(); }
                }
            }

            // Finally.  Remove any VMs that are not current.
            // Make several passes through VM list after removing one.

            bool isLast = false;
            // Unmarked entries are removed one at a time, and each entry's background work is
            // stopped first. After each RemoveAt the scan starts again from index 0 because the
            // later indexes have shifted. With two stale entries the loop runs three passes, and
            // the last pass finds none.
            do
            {
                isLast = false;
                for (int v=0; v < c_CD_VMs.Count; v++)
                {
                    if ( ! c_CD_VMs[v].IsUpdated())
                    {
                        c_CD_VMs[v].EndBackground();  // Kill Timer, etc.
                        c_CD_VMs.RemoveAt(v);
                        isLast = true;
                        iRem++;
                        break;
                    }
                }
            }while(isLast);
            // Example result: "Old=3 New=1 Rem=2 DNS[Web1] Web1" means three entries were seen
            // again, one was added and two were removed.
            return "Old=" + iOld.ToString() + " New=" + iNew.ToString() + " Rem=" + iRem.ToString() + myRtn;
        }

        // Retrieves the number of virtual processors that each VM has.
        // This sets the UI display count of processors at the same time.
        private void GetVmNumProcessorsList()
        {
            // Counts, for each VM, how many virtual-processor counter instances name it; myNumProc
            // is indexed like c_CD_VMs, so entry v's count is at myNumProc[v].
            try
            {
                int[] myNumProc = new int[c_CD_VMs.Count];
                for (int v = 0; v < c_CD_VMs.Count; v++)
                {
                    myNumProc[v] = 0;
                }

                // Only the names are read here; the figures themselves are read by
                // GetVmNumProcessorsDetail.
                string query = "SELECT Name FROM Win32_PerfRawData_HvStats_HyperVHypervisorVirtualProcessor";

                ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher(this.c_WmiConnectName, query);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        // Get Instance name, which is name of all VMs
                        // Instance Name looks like: 3CCB1540-5CF2-4f9e-895F-E8E3FEF346C0:Hyper-V_Mon_AddRemoveTestB_10/10/2012_4:27:25_PM:05
                        // Or: Root:Hyper-V_Mon_AddRemoveTestB_10/10/2012_4:27:25_PM:05
                        string name = queryObj.GetPropertyValue("Name").ToString();
                        if (!name.Equals("_Total"))
                        {
                            // The first colon-separated part, with [ and ] mapped to ( and ), is
                            // compared with each VM name, and the instance counts only for the
                            // first matching entry. Example: two instances whose first part is
                            // Web[1] both map to Web(1) and give that VM a count of 2.
                            string[] name_parts = name.Split(':');

                            // Because they don't handle "()" inside query strings OR WMI Name strings.. Argh.
                            // They don't mean they cannot HANDLE "()" in the string.  It is rejected as if a Syntax Error, so name must be changed.
                            // SO, edit the name_parts[0] to build a string that should match.

                            for (int v = 0; v < c_CD_VMs.Count; v++)
                            {
                                // WMI names carry "[" and "]" where the VM name has "(" and ")",
                                // so the name is mapped back before comparing; both processor
                                // passes and the fallback VM list must use the same mapping.
                                if (name_parts[0].Replace("[", "(").Replace("]", ")").Equals(c_CD_VMs[v].c_VM_Name))
                                {
                                    // Found this guy, so count this processor.
                                    myNumProc[v]++;
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // An instance that fails is logged and skipped, and the others still
                        // count.
                        Window1.DbgLog.WrtMsg(1, "Err: VMs GetVmNumProcessorsList2: " + e.Message);
                    }
                } // foreach processor

                searcher.Dispose();

                // Only VMs with at least one instance get a new count here; a VM with none keeps
                // its previous count, although the detail pass may still set it to zero.
                for (int v=0; v < c_CD_VMs.Count; v++)
                {
                    if (myNumProc[v] > 0)
                    {
                        c_CD_VMs[v].SetNumVirtualProcessors(myNumProc[v]);
                    }
                }
            }
            catch (Exception e)
            {
                Window1.DbgLog.WrtMsg(1, "Err: VMs GetVmNumProcessorsList1: " + e.Message);
            }
        }

        // Get Processor usage numbers for each processor for each VM.
        private void GetVmNumProcessorsDetail()
        {
            // Full scale of the raw run-time counters per unit of elapsed perf time, 16,777,216 or
            // 2 to the 24th; dividing by it scales a delta into the range 0 to 1.
            const ulong ENDJIFFY = 16777216;

            try
            {
                // Counts the matched instances per VM, indexed like c_CD_VMs, as in the list pass.
                int[] myNumProc = new int[c_CD_VMs.Count];
                for (int v = 0; v < c_CD_VMs.Count; v++)
                {
                    myNumProc[v] = 0;
                }

                // All properties are read because the rates need the raw counters together with
                // the perf timestamp and frequency.
                string query = "SELECT * FROM Win32_PerfRawData_HvStats_HyperVHypervisorVirtualProcessor";

                ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher(this.c_WmiConnectName, query);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    try
                    {
                        // Get Instance name, which is name of all VMs
                        // Instance Name looks like: 3CCB1540-5CF2-4f9e-895F-E8E3FEF346C0:Hyper-V_Mon_AddRemoveTestB_10/10/2012_4:27:25_PM:05
                        string name = queryObj.GetPropertyValue("Name").ToString();
                        if (!name.Equals("_Total"))
                        {
                            string[] name_parts = name.Split(':');

                            // An instance is applied to every VM whose name matches, since this
                            // loop has no break. An error for one VM, such as a processor number
                            // outside c_Proc_List, is logged without stopping the others.
                            for (int v = 0; v < c_CD_VMs.Count; v++)
                            {
                                try
                                {
                                    string searchName = name_parts[0].Replace("[", "(").Replace("]", ")");
                                    // The second colon-separated part carries the processor label;
                                    // a name with no colon makes this index throw, which is caught
                                    // and logged below.
                                    string searchType = name_parts[1];
                                    if (searchName.Equals(c_CD_VMs[v].c_VM_Name))
                                    {

                                        ulong PercentGuestRunTime        = Convert.ToUInt64(queryObj.GetPropertyValue("PercentGuestRunTime"));
                                        ulong PercentHypervisorRunTime   = Convert.ToUInt64(queryObj.GetPropertyValue("PercentHypervisorRunTime"));
                                        ulong PercentTotalRunTime        = Convert.ToUInt64(queryObj.GetPropertyValue("PercentTotalRunTime"));
                                        ulong Timestamp_PerfTime         = Convert.ToUInt64(queryObj.GetPropertyValue("Timestamp_PerfTime"));
                                        ulong Frequency_PerfTime         = Convert.ToUInt64(queryObj.GetPropertyValue("Frequency_PerfTime"));
                                        ulong HypercallsPersec           = Convert.ToUInt64(queryObj.GetPropertyValue("HypercallsPersec"));
                                        ulong IOInstructionsPersec       = Convert.ToUInt64(queryObj.GetPropertyValue("IOInstructionsPersec"));
                                        ulong LongSpinWaitHypercallsPersec = Convert.ToUInt64(queryObj.GetPropertyValue("LongSpinWaitHypercallsPersec"));
                                        ulong TotalInterceptsPersec      = Convert.ToUInt64(queryObj.GetPropertyValue("TotalInterceptsPersec"));

                                        // The processor number is the third space-separated word
                                        // of that label, and it indexes c_Proc_List directly; a
                                        // label whose third word is 3 updates c_Proc_List[3].
                                        int   iProcessorNumber = Convert.ToInt32(searchType.Split(' ')[2]);

                                        // Differences between this sample and the values kept from
                                        // the previous sample of the same processor, so each
                                        // figure covers only the interval between the two polls.
                                        ulong C_PercentGuestRunTime = PercentGuestRunTime - c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Cpu_Guest;
                                        ulong C_PercentHypervisorRunTime = PercentHypervisorRunTime - c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Cpu_Hypervisor;
                                        ulong C_PercentTotalRunTime = PercentTotalRunTime - c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Cpu_TotalUsed;
                                        ulong C_Timestamp_PerfTime = Timestamp_PerfTime - c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Timestamp_PerfTime;
                                        ulong C_HypercallsPersec = HypercallsPersec - c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Hypercalls;
                                        ulong C_IOInstructionsPersec = IOInstructionsPersec - c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_IOInstructions;
                                        ulong C_LongSpinWaitHypercallsPersec = LongSpinWaitHypercallsPersec - c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_LongSpinWaitHypercalls;
                                        ulong C_TotalInterceptsPersec = TotalInterceptsPersec - c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_TotalIntercepts;

                                        // Skipped when the perf timestamp has not advanced, which
                                        // avoids dividing by zero; the previous values are still
                                        // overwritten below.
                                        if (C_Timestamp_PerfTime>0)
                                        {
                                            // Example: a frequency of 10,000,000 ticks per second,
                                            // a timestamp delta of 10,000,000 and a run-time delta
                                            // of 8,388,608 give 10,000,000 * 8,388,608 /
                                            // (10,000,000 * 16,777,216) = 0.5.
                                            c_CD_VMs[v].c_Proc_List[iProcessorNumber].Cpu_Pct_Guest       = (double)Frequency_PerfTime * C_PercentGuestRunTime / (C_Timestamp_PerfTime * ENDJIFFY);
                                            c_CD_VMs[v].c_Proc_List[iProcessorNumber].Cpu_Pct_Hypervisor  = (double)Frequency_PerfTime * C_PercentHypervisorRunTime / (C_Timestamp_PerfTime * ENDJIFFY);
                                            c_CD_VMs[v].c_Proc_List[iProcessorNumber].Cpu_Pct_TotalUsed   = (double)Frequency_PerfTime * C_PercentTotalRunTime / (C_Timestamp_PerfTime * ENDJIFFY);

                                            // Rates use integer ulong arithmetic and truncate: 500
                                            // hypercalls over a timestamp delta of 5,000,000 at a
                                            // frequency of 10,000,000 give 500 * 10,000,000 /
                                            // 5,000,000 = 1000 per second.
                                            c_CD_VMs[v].c_Proc_List[iProcessorNumber].HypercallsPersec = C_HypercallsPersec * Frequency_PerfTime / C_Timestamp_PerfTime;
                                            c_CD_VMs[v].c_Proc_List[iProcessorNumber].IOInstructionsPersec = C_IOInstructionsPersec * Frequency_PerfTime / C_Timestamp_PerfTime;
                                            c_CD_VMs[v].c_Proc_List[iProcessorNumber].LongSpinWaitHypercallsPersec = C_LongSpinWaitHypercallsPersec * Frequency_PerfTime / C_Timestamp_PerfTime;
                                            c_CD_VMs[v].c_Proc_List[iProcessorNumber].TotalInterceptsPersec = C_TotalInterceptsPersec * Frequency_PerfTime / C_Timestamp_PerfTime;
                                        }

                                        // Remember data for next pass.  Percentages normally near 100% are actually range of 0-16,000,000.
                                        //   I see 0 - 16,777,216 so that's why ENDJIFFY = 16 million.

                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Cpu_Guest        = PercentGuestRunTime;
                                        // Stored after the calculation so that the next poll
                                        // measures from this sample.
                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Cpu_Hypervisor   = PercentHypervisorRunTime;
                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Cpu_TotalUsed    = PercentTotalRunTime;
                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Timestamp_PerfTime = Timestamp_PerfTime;
                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Frequency_PerfTime = Frequency_PerfTime;
                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_Hypercalls       = HypercallsPersec; 
                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_IOInstructions   = IOInstructionsPersec;
                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_LongSpinWaitHypercalls   = LongSpinWaitHypercallsPersec;
                                        c_CD_VMs[v].c_Proc_List[iProcessorNumber].Prev_TotalIntercepts  = TotalInterceptsPersec; 

                                        // Counts this processor for the VM; the final count
                                        // includes only instances processed without an error.
                                        myNumProc[v]++;
                                    } // c_CD_VM found.
                                }
                                catch (Exception e)
                                {
                                    Window1.DbgLog.WrtMsg(1, "Err: VMs GetVmNumProcessorsDetail3: " + e.Message);
                                }
                            } // Foreach CD_VM
                        } // if (!name.Equals("_Total"))
                    } // foreach processor
                    catch (Exception e)
                    {
                        // A failure for one instance, such as a missing Name, is logged and the
                        // next instance is handled.
                        Window1.DbgLog.WrtMsg(1, "Err: VMs GetVmNumProcessorsDetail2: " + e.Message);
                    }
                } // foreach processor

                searcher.Dispose();

                // Unlike the list pass, any difference is applied here, including a drop to zero
                // for a VM with no matched instances; since this pass runs last, its count is the
                // one that stays.
                for (int v = 0; v < c_CD_VMs.Count; v++)
                {
                    if (myNumProc[v] != c_CD_VMs[v].c_Num_VirtualProcessors)
                    {
                        c_CD_VMs[v].SetNumVirtualProcessors(myNumProc[v]);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure outside the per-instance handling, such as a failed query, is logged
                // and ends the pass before the counts are adjusted.
                Window1.DbgLog.WrtMsg(1, "Err: VMs GetVmNumProcessorsDetail1: " + e.Message);
            }
        }  // GetVmNumProcessorsDetail
    }



    // Class to serve up previous CPU data.
    public class Class_Remember_CPU
    {
        /// <summary>
        /// Holds one remembered CPU sample: the guest and hypervisor values are clamped to 0
        /// through 100, and the current average is stored as passed.
        /// </summary>
        public double c_Guest    = 0;
        public double c_HV       = 0;
        public double c_CurAvg;

        public Class_Remember_CPU(double Guest, double HV, double CurAvg)
        {
            // Example: a Guest of 104.5 is stored as 100, -2 is stored as 0, and 37.2 is kept
            // unchanged; HV is clamped the same way below.
            if (Guest < 0)
            {
                c_Guest = 0;
            }
            else if (Guest > 100.0)
            {
                c_Guest = 100;
            }
            else
            {
                c_Guest = Guest;
            }

            if (HV < 0)
            {
                c_HV = 0;
            }
            else if (HV > 100.0)
            {
                c_HV = 100;
            }
            else
            {
                c_HV = HV;
            }

            // CurAvg is not clamped, so values outside 0 to 100 are kept as given.
            c_CurAvg = CurAvg;
        }
    }
    
    // Class to serve up previous Number of CPUs (Core) data
    public class Class_Remember_CNum
    {
        /// <summary>
        /// Three core values and their ratios to the total, each clamped to the range 0.1 through
        /// 100 by the constructor.
        /// </summary>
        public double c_C1  = 0;
        public double c_C2  = 0;
        public double c_C3  = 0;
        public double c_C1VsTotal   = 0;
        public double c_C2VsTotal   = 0;
        public double c_C3VsTotal   = 0;

        public Class_Remember_CNum(double c1, double c2, double c3, double c1VsTotal, double c2VsTotal, double c3VsTotal)
        {
            // The lower bound is 0.1, not 0: a c1 of 0 or -5 is stored as 0.1, 250 is stored as
            // 100, and 42 is kept unchanged.
            if (c1 < 0.1)
            {
                c_C1 = 0.1;
            }
            else if (c1 > 100.0)
            {
                c_C1 = 100;
            }
            else
            {
                c_C1 = c1;
            }

            if (c2 < 0.1)
            {
                c_C2 = 0.1;
            }
            else if (c2 > 100.0)
            {
                c_C2 = 100;
            }
            else
            {
                c_C2 = c2;
            }

            if (c3 < 0.1)
            {
                c_C3 = 0.1;
            }
            else if (c3 > 100.0)
            {
                c_C3 = 100;
            }
            else
            {
                c_C3 = c3;
            }

            // The three ratio values use the same 0.1 to 100 bounds as the core values above.
            if (c1VsTotal < 0.1)
            {
                c_C1VsTotal = 0.1;
            }
            else if (c1VsTotal > 100.0)
            {
                c_C1VsTotal = 100;
            }
            else
            {
                c_C1VsTotal = c1VsTotal;
            }

            if (c2VsTotal < 0.1)
            {
                c_C2VsTotal = 0.1;
            }
            else if (c2VsTotal > 100.0)
            {
                c_C2VsTotal = 100;
            }
            else
            {
                c_C2VsTotal = c2VsTotal;
            }

            if (c3VsTotal < 0.1)
            {
                c_C3VsTotal = 0.1;
            }
            else if (c3VsTotal > 100.0)
            {
                c_C3VsTotal = 100;
            }
            else
            {
                c_C3VsTotal = c3VsTotal;
            }

        }
    }
}
