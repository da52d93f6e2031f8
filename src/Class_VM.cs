/*
 * Holds plain data for per-VM figures: CPU percentages and rates kept beside previous raw
 * readings, memory, dynamic memory pressure, disk controller counters, system state, settings,
 * metrics, guest network configuration and guest key/value items. None of the classes has methods,
 * and every field is public and mutable, so the code that fills them is responsible for keeping
 * related fields consistent. Fields with no initializer start at zero, false or null. Most string
 * fields start empty, so they can be concatenated or compared without a null check, unlike the few
 * that are left null.
 */
using System;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Management;

namespace HyperV_Mon
{
    #region VM Class data
    /// <summary>
    /// The derived figures are doubles for percentages and unsigned 64-bit counts for the rest, and
    /// each sits beside Prev_* fields of the same unsigned type. All of them start at zero.
    /// </summary>
    public class Class_Data_VMVP_CPUINFO
    {
        public double Cpu_Pct_Guest;
        public double Cpu_Pct_Hypervisor;
        public double Cpu_Pct_TotalUsed;

        public UInt64 HypercallsPersec;
        public UInt64 IOInstructionsPersec;
        public UInt64 LongSpinWaitHypercallsPersec;
        public UInt64 TotalInterceptsPersec;

        public UInt64 Prev_Cpu_Guest;
        public UInt64 Prev_Cpu_Hypervisor;
        public UInt64 Prev_Cpu_TotalUsed;
        public UInt64 Prev_Timestamp_PerfTime;
        public UInt64 Prev_Frequency_PerfTime;
        public UInt64 Prev_Hypercalls;
        public UInt64 Prev_IOInstructions;
        public UInt64 Prev_LongSpinWaitHypercalls;
        public UInt64 Prev_TotalIntercepts;
    }

    /// <summary>
    /// datavalid and installvalid start false, and the memory values start at zero, so a zero
    /// reading cannot by itself be told apart from a value that was never set.
    /// </summary>
    public class Class_Data_VM_Memory
    {
        public UInt64 Memory_Avail;
        public UInt64 Memory_Installed;
        public UInt64 Memory_PagesInputPerSec;
        public UInt64 Memory_PagesInputLast;
        public bool datavalid;
        public bool installvalid;
    }

    public class Class_Data_VM_Virtualization
    {
        /// <summary>
        /// InstanceName starts empty rather than null. The numeric fields start at zero and
        /// DynamicMemoryEnabled starts false.
        /// </summary>
        public string InstanceName = "";
        public UInt64 OnTimeInMilliseconds;
        public UInt64 Reservation;
        public UInt64 Limit;
        public bool DynamicMemoryEnabled;
        public UInt64 Weight;
    }

    public class Class_Data_VM_DynMem
    {
        /// <summary>
        /// bIsResultValid starts false, and the pressure and memory figures start at zero. These
        /// are 32-bit unsigned values, unlike the 64-bit counters elsewhere in this file.
        /// </summary>
        public bool bIsResultValid;
        public UInt32 CurrentPressure;
        public UInt32 AveragePressure;
        public UInt32 MaximumPressure;
        public UInt32 MinimumPressure;
        public UInt32 GuestVisiblePhysicalMemory;
        public UInt32 PhysicalMemory;
        public UInt32 SmartPagingWorkingSetSize;
    }

    public class Class_Data_VM_IdeController
    {
        public bool bIsResultValid;
        public UInt64 ReadBytes;
        public UInt64 ReadSectors;
        public UInt64 WriteBytes;
        public UInt64 WriteSectors;
        public UInt64 Timestamp_PerfTime;

        public UInt64 Prev_ReadBytes;
        public UInt64 Prev_ReadSectors;
        public UInt64 Prev_WriteBytes;
        public UInt64 Prev_WriteSectors;
        public UInt64 Prev_Timestamp_PerfTime;

        /// <summary>
        /// Both Sys100NS timestamps start at the same nonzero value, so their difference is zero
        /// until one of them is updated. The PerfTime timestamps and all byte and sector counters
        /// start at zero.
        /// </summary>
        public UInt64 Timestamp_Sys100NS = 10000000;
        public UInt64 Prev_Timestamp_Sys100NS = 10000000;
    }

    public class Class_Data_MSVM_ComputerSystem
    {
        public string Caption = "";
        public string Description = "";
        public string ElementName = "";
        public string NameAsGuid = "";
        public DateTime InstallDate = DateTime.MinValue;
        public UInt16 CommunicationStatus;
        /// <summary>
        /// EnabledState and ReplicationHealth have no initializer, so they start at their enum's
        /// zero value. The other enum fields start at explicit defaults, and the dates start at
        /// DateTime.MinValue.
        /// </summary>
        public HV_EnabledStates EnabledState;
        public DateTime TimeOfLastConfigurationChange = DateTime.MinValue;
        public HV_RequestedStates RequestedState = HV_RequestedStates.TMurgentDefault;
        public HV_RequestedStates TransitioningToState = HV_RequestedStates.TMurgentDefault;
        public HV_OperationalStatus0 OperationalStatus0 = HV_OperationalStatus0.NoStatus;
        public HV_OperationalStatus1 OperationalStatus1 = HV_OperationalStatus1.NoExtraStatus;
        public HV_HealthStates HealthState = HV_HealthStates.NotApplicable;
        public UInt32 ProcessId;
        public UInt64 OnTimeInMilliseconds;
        public HV_ReplicationHealths ReplicationHealth;
        public HV_ReplicationStates ReplicationState = HV_ReplicationStates.NotApplicable;
        public HV_ReplicationModes ReplicationMode = HV_ReplicationModes.NotApplicable;
        public HV_ReplicationTypes ReplicationType = HV_ReplicationTypes.NotApplicable;
        public HV_ReplicationTypes FailedOverReplicationType = HV_ReplicationTypes.NotApplicable;
        public HV_ReplicationTypes LastReplicationType = HV_ReplicationTypes.NotApplicable;
        public DateTime LastReplicationTime = DateTime.MinValue;
    }

    public class Class_Data_MSVM_VirtualSystemSettingData
    {
        public bool IsSaved;
        public bool IncrementalBackupEnabled;
        public string ElementName = "";
        public string Version = "";
        public string VirtualSystemIdentifier = "";
        public string VirtualSubSystemType = "";
        public string VirtualSystemType = "";
        public string RecoveryFile = "";
        public string SnapshotDataRoot = "";
        public string SuspendDataRoot = "";
        public string SwapFileDataRoot = "";
        public string LogDataRoot = "";
    }
    public class Class_Data_MSVM_Metrics
    {
        public UInt64 AverageDiskLatencyMicroseconds;
        public UInt64 NormalizedDiskThroughputIOPS;
        public UInt64 MaximumForDiskAllocationGB;
    }

    public class Class_Data_MCSM_SynthericEthernetPortSettingData
    {
        public string InstanceID;
        public bool StaticMacAddress;
        public string Address;
    }

    public class Class_Data_MSVM_GuestNetworkAdapterConfiguration
    {
        /// <summary>
        /// SynthPortInstance and every array field stay null until assigned. Code walking
        /// IPAddresses, Subnets, DNSServers, DefaultGateways or IPAddressOrigins has to allow for
        /// null.
        /// </summary>
        public Class_Data_MCSM_SynthericEthernetPortSettingData SynthPortInstance;
        public string[] DefaultGateways;
        public bool DHCPEnabled;
        public string[] DNSServers;
        public string InstanceID;
        public string[] IPAddresses;
        public UInt16[] IPAddressOrigins;
        public HV_Net_ProtocolIDTypes ProtocolIFType;
        public string[] Subnets;

        public UInt64 BytesReceivedPersec;
        public UInt64 BytesSentPersec;
        public UInt64 IPsecoffloadBytesReceivePersec;
        public UInt64 IPsecoffloadBytesSentPersec;
    }

    public class Class_KvpGuestIntrinsicExchangeItems
    {
        public string CSDVersion = "";
        public string FullyQualifiedDomainName = "";
        /// <summary>
        /// Every string here starts empty except IntegrationServicesVersion, which starts as
        /// "unknown". An unset version therefore reads differently from an unset OS field.
        /// </summary>
        public string IntegrationServicesVersion = "unknown";

        public string NetworkAddressIPv4 = "";
        public string NetworkAddressIPv6 = "";
        public string OsBuildNumber = "";
        public string OSEditionId = "";
        public string OSMajorVersion = "";
        public string OSMinorVersion = "";
        public string OSName = "";
        public string OSPlatformId = "";
        public string OSSignature = "";
        public string OSVendor = "";
        public string OSVersion = "";
        public string ProcessorArchitecture = "";
        public string ProductType = "";
        public string RdpAddressIPv4 = "";
        public string RdpAddressIpV6 = "";
        public string ServicePackMajor = "";
        public string ServicePackMinor = "";
        public string SuiteMask = "";
    }
    #endregion

}
