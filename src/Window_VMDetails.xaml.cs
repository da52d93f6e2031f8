/*
 * Fills a WPF details window for one virtual machine from a Class_Data_VM snapshot. The
 * constructor keeps the VM's position in the shared Window1.CD_VMs.c_CD_VMs list. UpdateDisplay
 * can be called repeatedly with fresh snapshots: it rewrites the label sections in a fixed order
 * and merges network adapters into a tree, matching them by adapter instance id. Most sections
 * show "n/a" when their source object is missing. Disk and network byte rates are turned into text
 * by FormatKMG in base-1024 groups. The finalizer clears the popup-active flag of the list entry
 * at the stored position.
 */
using System;

namespace HyperV_Mon
{
    public partial class Window_VMDetails
    {
        /// <summary>
        /// Position of this VM in Window1.CD_VMs.c_CD_VMs. Only the finalizer reads it, to reach
        /// the matching entry's isPopupActive flag.
        /// </summary>
        private int index;

        /// <summary>
        /// Stores the list position before building the XAML content. No VM data is shown until
        /// UpdateDisplay is first called.
        /// </summary>
        public Window_VMDetails(int Inx)
        {
            this.index = Inx;
            this.InitializeComponent();
        }

        /// <summary>
        /// Runs on the garbage collector's finalizer thread at an unpredictable time after the
        /// window is no longer referenced, not when it closes. It marks the shared list entry as
        /// having no open popup. Any exception, such as an index that no longer fits the list, is
        /// swallowed so finalization cannot throw.
        /// </summary>
        ~Window_VMDetails()
        {
            try
            {
                Window1.CD_VMs.c_CD_VMs[this.index].isPopupActive = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies one snapshot into the labels and the network tree, section by section. A null
        /// snapshot leaves everything as it was. Most sections write "n/a" when their source is
        /// null, so stale values are replaced on each call. The IDE and TCP/IP rate labels are the
        /// exception: they keep their previous text when their conditions fail.
        /// </summary>
        public void UpdateDisplay(Class_Data_VM cdvm)
        {
            if (cdvm == null) { return; }

            try
            {
                this.Title = "Virtual Machine " + cdvm.c_VM_Name + " Details";
            }
            catch
            {
            }

            this.hypervisorName.Content = cdvm.c_Server_Name;
            // A process id of 0 is treated as not available, the same as a missing computer-system
            // object.
            if (cdvm.C_ComputerSystem != null && cdvm.C_ComputerSystem.ProcessId != 0)
                this.hypervisorPID.Content = cdvm.C_ComputerSystem.ProcessId.ToString();
            else
                this.hypervisorPID.Content = "n/a";
            this.vmName.Content = cdvm.c_VM_Name;
            this.dnsName.Content = cdvm.c_Dns_Name;
            this.nameAsGuid.Content = (cdvm.C_ComputerSystem != null) ? cdvm.C_ComputerSystem.NameAsGuid : "n/a";
            // DateTime.MinValue marks an unset time here. It and a missing object both show "n/a";
            // otherwise the long date and long time are joined with a space. The install date and
            // the last replication time below follow the same rule.
            if (cdvm.C_ComputerSystem == null || cdvm.C_ComputerSystem.TimeOfLastConfigurationChange.Equals(DateTime.MinValue))
                this.lastConfigChange.Content = "n/a";
            else
                this.lastConfigChange.Content = cdvm.C_ComputerSystem.TimeOfLastConfigurationChange.ToLongDateString() + " " + cdvm.C_ComputerSystem.TimeOfLastConfigurationChange.ToLongTimeString();

            this.osVersionName.Content = cdvm.C_Class_KvpGuestIntrinsicExchangeItems.OSName;
            this.cdsVersion.Content = cdvm.C_Class_KvpGuestIntrinsicExchangeItems.CSDVersion;
            this.osVersion.Content = cdvm.C_Class_KvpGuestIntrinsicExchangeItems.OSVersion;
            this.processorArchitecture.Content = cdvm.C_Class_KvpGuestIntrinsicExchangeItems.ProcessorArchitecture;
            this.integrationServices.Content = cdvm.C_Class_KvpGuestIntrinsicExchangeItems.IntegrationServicesVersion;
            if (cdvm.C_ComputerSystem == null || cdvm.C_ComputerSystem.InstallDate.Equals(DateTime.MinValue))
                this.installDateField.Content = "n/a";
            else
                this.installDateField.Content = cdvm.C_ComputerSystem.InstallDate.ToLongDateString() + " " + cdvm.C_ComputerSystem.InstallDate.ToLongTimeString();


            // parse VM info
            if (cdvm.C_VirtInfo != null)
            {
                this.dynMemory.Content = cdvm.C_VirtInfo.DynamicMemoryEnabled.ToString();
                this.weight.Content = cdvm.C_VirtInfo.Weight.ToString();
                this.reservation.Content = cdvm.C_VirtInfo.Reservation.ToString();
                this.limit.Content = cdvm.C_VirtInfo.Limit.ToString();
            }
            else
            {
                // Without virtualization info, dynamic memory is reported as "False" rather than
                // "n/a", while the other three values show "n/a".
                this.dynMemory.Content = "False";
                this.weight.Content = "n/a";
                this.reservation.Content = "n/a";
                this.limit.Content = "n/a";
            }
            // parse MM
            if (cdvm.C_DynMemory != null)
            {
                this.physical.Content = cdvm.C_DynMemory.PhysicalMemory.ToString();
                this.visible.Content = cdvm.C_DynMemory.GuestVisiblePhysicalMemory.ToString();
                // Used is derived as guest visible minus available. For example, 4096 visible and
                // 1024 available shows 3072. Without availability data it shows "n/a".
                if (cdvm.c_Memory != null)
                {
                    this.usedmem.Content = (cdvm.C_DynMemory.GuestVisiblePhysicalMemory - cdvm.c_Memory.Memory_Avail).ToString();
                    this.available.Content = cdvm.c_Memory.Memory_Avail.ToString();
                }
                else
                {
                    this.usedmem.Content = "n/a";
                }
                // The four pressure readings share one label, each on its own line.
                this.pressure.Content = "Current = " + cdvm.C_DynMemory.CurrentPressure.ToString() + "\nAverage = " +
                    cdvm.C_DynMemory.AveragePressure.ToString() + "\nMinimum = " + cdvm.C_DynMemory.MinimumPressure.ToString() + "\nMaximum = " + cdvm.C_DynMemory.MaximumPressure.ToString();
            }
            else 
            {
                this.physical.Content = "n/a";
                this.visible.Content = "n/a";
                this.available.Content = "n/a";
                this.usedmem.Content = "n/a";
                this.pressure.Content = "n/a";
            }
            // override with WMI call
            if(cdvm.c_Memory != null)
            {
                // This block runs last for the available label, so its final text depends only on
                // c_Memory. It replaces whatever the dynamic-memory branch wrote above, including
                // the "n/a" written there when C_DynMemory is null.
                this.available.Content = cdvm.c_Memory.Memory_Avail.ToString();
            }
            else 
            {
                this.available.Content = "n/a";
            }


            // parse CPU 
            try
            {
                // Per-second counters are summed across virtual processors, while the three
                // percentages are averaged.
                ulong Sum_Persec_Hypercalls = 0;
                ulong Sum_Persec_IOInstructions = 0;
                ulong Sum_Persec_LongSpinWaitHypercalls = 0;
                ulong Sum_Persec_TotalIntercepts = 0;
                double SumPct_Total = 0;
                double SumPct_Guest = 0;
                double SumPct_Hypervisor = 0;

                if (cdvm.c_Proc_List != null)
                {
                    // sum the list (to get the average).
                    int i;
                    // If reading an entry throws, the loop stops and the partial sums gathered so
                    // far are still displayed below.
                    try
                    {
                        // Each processor's share is divided by Count before it is added, so the
                        // sum ends as the mean. For example, two processors at 30 and 50 percent
                        // guest time add 15 and 25, showing 40.00%. An empty list skips the loop,
                        // so the count shows 0 and every value shows zero.
                        for (i = 0; i < cdvm.c_Proc_List.Count; i++)
                        {
                            SumPct_Guest = SumPct_Guest + (cdvm.c_Proc_List[i].Cpu_Pct_Guest / cdvm.c_Proc_List.Count);
                            SumPct_Hypervisor = SumPct_Hypervisor + (cdvm.c_Proc_List[i].Cpu_Pct_Hypervisor / cdvm.c_Proc_List.Count);
                            SumPct_Total = SumPct_Total + ((cdvm.c_Proc_List[i].Cpu_Pct_Guest + cdvm.c_Proc_List[i].Cpu_Pct_Hypervisor) / cdvm.c_Proc_List.Count);
                            Sum_Persec_Hypercalls = Sum_Persec_Hypercalls + (cdvm.c_Proc_List[i].HypercallsPersec);
                            Sum_Persec_IOInstructions = Sum_Persec_IOInstructions + (cdvm.c_Proc_List[i].IOInstructionsPersec);
                            Sum_Persec_LongSpinWaitHypercalls = Sum_Persec_LongSpinWaitHypercalls + (cdvm.c_Proc_List[i].LongSpinWaitHypercallsPersec);
                            Sum_Persec_TotalIntercepts = Sum_Persec_TotalIntercepts + (cdvm.c_Proc_List[i].TotalInterceptsPersec);
                        }
                    } catch { }

                    this.numProc.Content = cdvm.c_Proc_List.Count.ToString();
                    // The "#0.00" format keeps two decimals, so 40 becomes "40.00%".
                    this.pctTotal.Content = SumPct_Total.ToString("#0.00").PadLeft(4) + "%";
                    this.pctGuest.Content = SumPct_Guest.ToString("#0.00").PadLeft(4) + "%";
                    this.pctHypervisor.Content = SumPct_Hypervisor.ToString("#0.00").PadLeft(4) + "%";
                    this.hyperCallsPerSec.Content = Sum_Persec_Hypercalls.ToString();
                    this.ioInstructionsPerSec.Content = Sum_Persec_IOInstructions.ToString();
                    this.longSpinWaitHypercallsPerSec.Content = Sum_Persec_LongSpinWaitHypercalls.ToString();
                    this.totalInterceptsPerSec.Content = Sum_Persec_TotalIntercepts.ToString();
                }
                else
                {
                    this.numProc.Content = "n/a";
                    this.pctTotal.Content = "n/a";
                    this.pctGuest.Content = "n/a";
                    this.pctHypervisor.Content = "n/a";
                    this.hyperCallsPerSec.Content = "n/a";
                    this.ioInstructionsPerSec.Content = "n/a";
                    this.longSpinWaitHypercallsPerSec.Content = "n/a";
                    this.totalInterceptsPerSec.Content = "n/a";
                }
            }
            catch
            {
                // Any exception elsewhere in the processor section sets all eight processor labels
                // to "n/a".
                this.numProc.Content = "n/a";
                this.pctTotal.Content = "n/a";
                this.pctGuest.Content = "n/a";
                this.pctHypervisor.Content = "n/a";
                this.hyperCallsPerSec.Content = "n/a";
                this.ioInstructionsPerSec.Content = "n/a";
                this.longSpinWaitHypercallsPerSec.Content = "n/a";
                this.totalInterceptsPerSec.Content = "n/a";
            }

            // parse net adapters
            if (cdvm.C_GuestNetworkAdapterConfigurations != null)
            {
                // Each adapter is rebuilt into a fresh set of tree items. The top-level item's
                // header lists the adapter's IP addresses, and its first child names the adapter
                // id, which is how later refreshes find it again.
                foreach (Class_Data_MSVM_GuestNetworkAdapterConfiguration networkAdapter in cdvm.C_GuestNetworkAdapterConfigurations)
                {
                    // main node content addresses
                    System.Windows.Controls.TreeViewItem mainNode = new System.Windows.Controls.TreeViewItem();
                    mainNode.Header = "Address(es): ";

                    // adapter id content
                    System.Windows.Controls.TreeViewItem adapterIdNode = new System.Windows.Controls.TreeViewItem();
                    adapterIdNode.Header = "Adapter: " + networkAdapter.InstanceID;

                    // adapter MAC Address
                    System.Windows.Controls.TreeViewItem adapterMACAddressNode = new System.Windows.Controls.TreeViewItem();
                    string mac = "MAC ADDRESS: ";
                    // A colon follows every second character except the last, so the 12-character
                    // address "AABBCCDDEEFF" becomes "AA:BB:CC:DD:EE:FF". The string is used as
                    // stored, with no case change or validation.
                    for (int i = 0; i < networkAdapter.SynthPortInstance.Address.Length; i++)
                    {
                        mac = mac + networkAdapter.SynthPortInstance.Address[i];
                        // add a : after every second char, but not at the end.
                        if (((i % 2) == 1) && i != networkAdapter.SynthPortInstance.Address.Length - 1)
                        {
                            mac += ":";
                        }

                    }
                    if (networkAdapter.SynthPortInstance.StaticMacAddress)
                        mac += "  (Static)";
                    else
                        mac += "  (Dynamic)";
                    adapterMACAddressNode.Header = mac;

                    // protocol type
                    System.Windows.Controls.TreeViewItem adapterProtocolNode = new System.Windows.Controls.TreeViewItem();
                    string protocols = "Protocols Supported: " + networkAdapter.ProtocolIFType;
                    adapterProtocolNode.Header = protocols;

                    // DHCP is on off
                    System.Windows.Controls.TreeViewItem adapterDHCPNode = new System.Windows.Controls.TreeViewItem();
                    adapterDHCPNode.Header = "DHCP Enabled: " + networkAdapter.DHCPEnabled;

                    // The row count is the longest of the three arrays, so no entry is dropped.
                    // With two addresses, one subnet and no gateways there are two rows, and
                    // missing positions print "*": "IP=a SUBNET=s GATEWAY=*" then "IP=b SUBNET=*
                    // GATEWAY=*".
                    int IpIndex = 0;
                    if (networkAdapter.IPAddresses.Length > IpIndex) { IpIndex = networkAdapter.IPAddresses.Length; }
                    if (networkAdapter.Subnets.Length > IpIndex) { IpIndex = networkAdapter.Subnets.Length; }
                    if (networkAdapter.DefaultGateways.Length > IpIndex) { IpIndex = networkAdapter.DefaultGateways.Length; }

                    // per address information
                    System.Collections.Generic.List<System.Windows.Controls.TreeViewItem> Ip_List = new System.Collections.Generic.List<System.Windows.Controls.TreeViewItem>();
                    for (int i = 0; i < IpIndex; i++)
                    {
                        // An exception while building a row drops only that row; the remaining
                        // rows are still added.
                        try
                        {
                            System.Windows.Controls.TreeViewItem ip_node = new System.Windows.Controls.TreeViewItem();
                            string text = "IP=";
                            if (networkAdapter.IPAddresses.Length > i)
                            {
                                text += networkAdapter.IPAddresses[i];
                                // Each address present is also appended to the top-level header
                                // with a trailing space, so the header reads "Address(es): a b ".
                                mainNode.Header = mainNode.Header + networkAdapter.IPAddresses[i] + " ";
                            }
                            else
                            {
                                text += "*";
                            }
                            text += " SUBNET=";
                            if (networkAdapter.Subnets.Length > i)
                            {
                                text += networkAdapter.Subnets[i];
                            }
                            else
                            {
                                text += "*";
                            }
                            text += " GATEWAY=";
                            if (networkAdapter.DefaultGateways.Length > i)
                            {
                                text += networkAdapter.DefaultGateways[i];
                            }
                            else
                            {
                                text += "*";
                            }
                            ip_node.Header = text;
                            Ip_List.Add(ip_node);
                        }
                        catch
                        {
                            // nothing to do.
                        }
                    }

                    // DNS
                    System.Windows.Controls.TreeViewItem adapterDNSNode = new System.Windows.Controls.TreeViewItem();
                    string dns = "";
                    // Servers are joined with ", ". An empty array leaves the header as "DNS: ".
                    foreach (string s in networkAdapter.DNSServers)
                    {
                        if (dns.Length > 0) dns += ", ";
                        dns += s;
                    }
                    adapterDNSNode.Header = "DNS: " + dns;

                    // write data to tree
                    // first check to see if node already exists
                    bool bFound = false;
                    // Existing top-level items are matched on the header of their first child, the
                    // adapter id item. Items without children, such as the "No Adapters Found."
                    // placeholder, make GetItemAt(0) throw and are skipped by the catch.
                    foreach (System.Windows.Controls.TreeViewItem node in this.NetworkAdapters.Items)
                    {
                        try
                        {
                            System.Windows.Controls.TreeViewItem instanceNode = (System.Windows.Controls.TreeViewItem)node.Items.GetItemAt(0);
                            if (instanceNode.Header.Equals("Adapter: " + networkAdapter.InstanceID))
                            {
                                // On a match, the same top-level item object is kept and only its
                                // header and children are replaced. The children are added in the
                                // same order used for a new item.
                                node.Items.Clear();
                                node.Header = mainNode.Header;
                                node.Items.Add(adapterIdNode);
                                node.Items.Add(adapterMACAddressNode);
                                node.Items.Add(adapterProtocolNode);
                                node.Items.Add(adapterDHCPNode);
                                foreach (System.Windows.Controls.TreeViewItem ip_node in Ip_List)
                                {
                                    node.Items.Add(ip_node);
                                }
                                node.Items.Add(adapterDNSNode);
                                bFound = true;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // if it doesn't already exist, add it.
                    if (!bFound)
                    {
                        // Only adapters with no matching item are appended. Items for adapters
                        // that are no longer reported are not removed here; the tree is cleared
                        // only when the adapter list is null.
                        mainNode.Items.Add(adapterIdNode);
                        mainNode.Items.Add(adapterMACAddressNode);
                        mainNode.Items.Add(adapterProtocolNode);
                        mainNode.Items.Add(adapterDHCPNode);
                        foreach (System.Windows.Controls.TreeViewItem ip_node in Ip_List)
                        {
                            mainNode.Items.Add(ip_node);
                        }
                        mainNode.Items.Add(adapterDNSNode);
                        this.NetworkAdapters.Items.Add(mainNode);
                    }
                }
            }
            else
            {
                // A null adapter list empties the tree and leaves a single placeholder item.
                this.NetworkAdapters.Items.Clear();
                System.Windows.Controls.TreeViewItem AdapterNode = new System.Windows.Controls.TreeViewItem();
                AdapterNode.Header = "No Adapters Found.";
                this.NetworkAdapters.Items.Add(AdapterNode);
            }

            if (cdvm.C_ComputerSystem != null)
            {
                this.EnabledState.Content = cdvm.C_ComputerSystem.EnabledState.ToString();
                this.RequestedState.Content = cdvm.C_ComputerSystem.RequestedState.ToString();
                this.TransitioningToState.Content = cdvm.C_ComputerSystem.TransitioningToState.ToString();
                // Only the first two operational status values are shown, separated by " : ".
                this.OperationalStatus.Content = cdvm.C_ComputerSystem.OperationalStatus0.ToString() + " : " + cdvm.C_ComputerSystem.OperationalStatus1.ToString();
                this.HealthState.Content = cdvm.C_ComputerSystem.HealthState.ToString();

                // Multiplying OnTimeInMilliseconds by 10,000 gives 100-nanosecond ticks, the
                // TimeSpan unit. For example, 90,000 ms becomes 900,000,000 ticks and displays as
                // 00:01:30.
                TimeSpan uptime = new TimeSpan((long)cdvm.C_ComputerSystem.OnTimeInMilliseconds * 10000);
                this.OnTime.Content = uptime.ToString();
            }
            else
            {
                this.EnabledState.Content = "n/a";
                this.RequestedState.Content = "n/a";
                this.TransitioningToState.Content = "n/a";
                this.OperationalStatus.Content = "n/a";
                this.HealthState.Content = "n/a";
                this.OnTime.Content = "n/a";
            }

            // The metric is in microseconds and is divided by 1000 to show milliseconds.
            this.avgDiskLatency.Content = (cdvm.C_Class_Data_MSVM_Metrics.AverageDiskLatencyMicroseconds / 1000).ToString() + " ms";
            this.normDiskThroughput.Content = cdvm.C_Class_Data_MSVM_Metrics.NormalizedDiskThroughputIOPS.ToString();

            // The IDE rates are refreshed only when the controller reports a valid result and time
            // has advanced. Otherwise the two labels keep their previous text.
            if (cdvm.C_IdeController.bIsResultValid)
            {
                // Both timestamps are in 100-nanosecond units, so 10,000,000 of them make one
                // second.
                UInt64 timediff = cdvm.C_IdeController.Timestamp_Sys100NS - cdvm.C_IdeController.Prev_Timestamp_Sys100NS;
                UInt64 sys100NSecPerSec = 10000000;
                // This check avoids dividing by zero when two samples carry the same timestamp.
                if (timediff > 0)
                {
                    // Bytes per second is the byte delta scaled to one second and divided by the
                    // elapsed units. For example, 5,000,000 more bytes over 20,000,000 units (2 s)
                    // gives 5,000,000 × 10,000,000 / 20,000,000 = 2,500,000. Multiplying before
                    // dividing keeps integer precision for short intervals.
                    UInt64 ReadBytes = ((cdvm.C_IdeController.ReadBytes - cdvm.C_IdeController.Prev_ReadBytes) * sys100NSecPerSec) / timediff;
                    UInt64 WriteBytes = ((cdvm.C_IdeController.WriteBytes - cdvm.C_IdeController.Prev_WriteBytes) * sys100NSecPerSec) / timediff;

                    this.ideRx.Content = FormatKMGps(ReadBytes);
                    this.ideTx.Content = FormatKMGps(WriteBytes);
                }
            }

            if (cdvm.C_GuestNetworkAdapterConfigurations != null)
            {
                // Sum up the adapters 
                UInt64 BytesReceivedPersec = 0;
                UInt64 BytesSentPersec = 0;
                UInt64 IPsecoffloadBytesReceivePersec = 0;
                UInt64 IPsecoffloadBytesSentPersec = 0;
                // Per-adapter byte rates are added to give a figure for the whole VM. Only the
                // received and sent totals are displayed.
                foreach (Class_Data_MSVM_GuestNetworkAdapterConfiguration networkAdapter in cdvm.C_GuestNetworkAdapterConfigurations)
                {
                    BytesReceivedPersec += networkAdapter.BytesReceivedPersec;
                    BytesSentPersec += networkAdapter.BytesSentPersec;
                    IPsecoffloadBytesReceivePersec += networkAdapter.IPsecoffloadBytesReceivePersec;
                    IPsecoffloadBytesSentPersec += networkAdapter.IPsecoffloadBytesSentPersec;
                }
                this.tcpipRx.Content = FormatKMGps(BytesReceivedPersec);
                this.tcpipTx.Content = FormatKMGps(BytesSentPersec);
            }

            if (cdvm.C_VirtualSystemSettingData != null)
            {
                // Setting data fields are shown as returned, with no "n/a" substitution for
                // individual empty values.
                this.virtualSysId.Content = cdvm.C_VirtualSystemSettingData.VirtualSystemIdentifier;
                this.virtualVersion.Content = cdvm.C_VirtualSystemSettingData.Version;
                this.virtualIsSaved.Content = cdvm.C_VirtualSystemSettingData.IsSaved.ToString();
                this.virtualBackupEnabled.Content = cdvm.C_VirtualSystemSettingData.IncrementalBackupEnabled.ToString();
                this.virtualRecovery.Content = cdvm.C_VirtualSystemSettingData.RecoveryFile;
                this.virtualSnapshot.Content = cdvm.C_VirtualSystemSettingData.SnapshotDataRoot;
                this.virtualSuspend.Content = cdvm.C_VirtualSystemSettingData.SuspendDataRoot;
                this.virtualSwap.Content = cdvm.C_VirtualSystemSettingData.SwapFileDataRoot;
                this.virtualLog.Content = cdvm.C_VirtualSystemSettingData.LogDataRoot;
            }
            else
            {
                this.virtualSysId.Content = "n/a";
                this.virtualVersion.Content = "n/a";
                this.virtualIsSaved.Content = "n/a";
                this.virtualBackupEnabled.Content = "n/a";
                this.virtualRecovery.Content = "n/a";
                this.virtualSnapshot.Content = "n/a";
                this.virtualSuspend.Content = "n/a";
                this.virtualSwap.Content = "n/a";
                this.virtualLog.Content = "n/a";
            }

            if (cdvm.C_ComputerSystem != null)
            {
                this.ReplicationHealth.Content = cdvm.C_ComputerSystem.ReplicationHealth.ToString();
                this.ReplicationState.Content = cdvm.C_ComputerSystem.ReplicationState.ToString();
                this.LastReplicationReq.Content = cdvm.C_ComputerSystem.LastReplicationType.ToString();
                if (cdvm.C_ComputerSystem.LastReplicationTime.Equals(DateTime.MinValue))
                    this.lastReplicationTime.Content = "n/a";
                else
                    this.lastReplicationTime.Content = cdvm.C_ComputerSystem.LastReplicationTime.ToLongDateString() + " " + cdvm.C_ComputerSystem.LastReplicationTime.ToLongTimeString();
                this.replicationMode.Content = cdvm.C_ComputerSystem.ReplicationMode.ToString();
                this.replicationType.Content = cdvm.C_ComputerSystem.ReplicationType.ToString();
                this.failedReplicationType.Content = cdvm.C_ComputerSystem.FailedOverReplicationType.ToString();
            }
            else
            {
                this.ReplicationHealth.Content = "n/a";
                this.ReplicationState.Content = "n/a";
                this.LastReplicationReq.Content = "n/a";
                this.lastReplicationTime.Content = "n/a";
                this.replicationMode.Content = "n/a";
                this.replicationType.Content = "n/a";
                this.failedReplicationType.Content = "n/a";
            }
        }

        private string FormatKMGps(UInt64 value)
        {
            // Appends the " bps" suffix to the grouped number built by FormatKMG.
            return this.FormatKMG(value) + " bps";
        }

        /// <summary>
        /// Splits the value into base-1024 groups (giga, mega, kilo, remainder), printing each
        /// group as at least three digits and separating groups with commas. For 1,500,000: it
        /// exceeds 1,048,576 once, leaving 451,424; that holds 440 blocks of 1024, leaving 864. The
        /// result is "001,440,864". The groups are powers of 1024, not decimal thousands, so a
        /// group value can exceed 999 and then takes four digits.
        /// </summary>
        private string FormatKMG(UInt64 value)
        {
            string rtn = "";
            UInt64 wk = value;
            UInt64 z;

            UInt64 g = 1024 * 1024 * 1024;
            if (wk > g)
            {
                z = wk / g;
                wk = wk - (z * g);
                rtn = rtn + z.ToString("D3") + ",";	// format to # aligned.
            }
            else if (rtn.Length > 0)
            {
                rtn += "000,";
            }

            UInt64 m = 1024 * 1024;
            if (wk > m)
            {
                z = wk / m;
                wk = wk - (z * m);
                rtn = rtn + z.ToString("D3") + ",";	// format to # aligned.
            }
            else if (rtn.Length > 0)
            {
                // Once a higher group has been written, an empty lower group is written as "000,"
                // so positions stay aligned. For example, 5 GiB plus 10 bytes gives
                // "005,000,000,010".
                rtn += "000,";
            }

            UInt64 k = 1024;
            if (wk > k)
            {
                z = wk / k;
                wk = wk - (z * k);
                rtn = rtn + z.ToString("D3") + ",";	// format to # aligned.
            }
            else if (rtn.Length > 0)
            {
                rtn += "000,";
            }

            // If at least one group was written, the remainder is padded to three digits;
            // otherwise the plain number is returned. So 5000 gives "004,904", while 900 stays
            // "900", and a value of exactly 1024 passes every test and prints as "1024".
            if (rtn.Length > 0)
            {
                rtn += wk.ToString("D3");
            }
            else
            {
                rtn += wk.ToString();
            }
            return rtn;
        }
    }
}
