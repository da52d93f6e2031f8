/*
 * Declares the numeric value sets that the monitor uses for Hyper-V WMI properties, such as
 * enabled, health, operational and replication states, along with its own display options and
 * categories. Most sets add 9999 as an in-program "no value" marker that sits outside the real
 * values listed.
 */
namespace HyperV_Mon
{
    #region enums
    /// <summary>
    /// Values are used as declared; Both_Display is 3, not 2.
    /// </summary>
    public enum HLVP_DisplayTypes
    {
        CPU_Display = (0),
        CNum_Display = (1),
        Both_Display = (3)
    }    

    /// <summary>
    /// Holds two ranges, 0–10 and 0x8000–0x8009; Pauseing (0x8000) and Pausing (0x8008) are
    /// distinct values despite the similar names.
    /// </summary>
    public enum HV_EnabledStates
    {
        Unknown = 0,
        Other = 1,
        Running = 2,
        Disabled = 3,
        ShuttingDown = 4,
        NotApplicable = 5,
        Saved = 6,
        InTest = 7,
        Deferred = 8,
        Paused = 9,
        Starting = 10,
        Pauseing = 0x8000,
        Suspended = 0x8001,
        Starting2 = 0x8002,
        Snapshotting = 0x8003,
        UnknownEnabledState = 0x8004,
        Saving = 0x8005,
        Stopping = 0x8006,
        UnknownEnabledState2 = 0x8007,
        Pausing = 0x8008,
        Resuming = 0x8009
    }

    public enum HV_EnhancedSessionModeStates
    {
        AllowedAvailable = 2,
        NotAllowed = 3,
        AllowedNotAvailable = 6,
        /// <summary>
        /// 9999 is the in-program default, not a value from WMI.
        /// </summary>
        TMurgentDefault = 9999
    }

    /// <summary>
    /// Values as Msvm_ComputerSystem.RequestStateChange in root\virtualization\v2 takes them;
    /// Suspended (6) is the saved state. TMurgentDefault (9999) is the in-program "no value".
    /// </summary>
    public enum HV_RequestedStates
    {
        Enabled = 2,
        Disabled = 3,
        Suspended = 6,
        Quiesce = 9,
        Reset = 11,
        TMurgentDefault = 9999
    }

    public enum HV_HealthStates
    {
        Ok = 5,
        MajorFailure = 20,
        Criticalfailure = 25,
        NotApplicable = 9999
    }

    public enum HV_Net_ProtocolIDTypes
    {
        Unknown = 0,
        Other = 1,
        IPv4 = 4096,
        IPv6 = 4097,
        IPv4v6 = 4098
    }

    /// <summary>
    /// VMRunning treats a machine as running only when one of its OperationalStatus entries equals
    /// Ok (2).
    /// </summary>
    public enum HV_OperationalStatus0
    {
        Ok = 2,
        Degraded = 3,
        PredictiveFailure = 5,
        Stopped = 10,
        InService = 11,
        Dormant = 15,
        NoStatus = 9999

    }

    /// <summary>
    /// These values start at 0x8000, so none of them can satisfy VMRunning's check for Ok.
    /// </summary>
    public enum HV_OperationalStatus1
    {
        CreatingSnapshot = 0x8000,
        ApplyingSnapshot = 0x8001,
        DeletingSnapshot = 0x8002,
        WaitingToStart = 0x8003,
        MergingDisks = 0x8004,
        ExportingVirtualMachine = 0x8005,
        MigratingVirtualMachine = 0x8006,
        NoExtraStatus = 9999
    }

    /// <summary>
    /// Unlike the other replication sets, NotApplicable here is 0 rather than 9999.
    /// </summary>
    public enum HV_ReplicationHealths
    {
        NotApplicable = 0,
        Ok = 1,
        Warning = 2,
        Critical = 3
    }

    public enum HV_ReplicationModes
    {
        None = 0,
        Primary = 1,
        Recovery = 2,
        Replica = 3,
        ExtendedReplica = 4,
        NotApplicable = 9999
    }

    public enum HV_ReplicationStates
    {
        Disabled = 0,
        ReadyForReplication = 1,
        WaitingToCompleteInitialReplication = 2,
        Replicating = 3,
        SynchedReplicationComplete = 4,
        Recovered = 5,
        Committed = 6,
        Suspended = 7,
        Critical = 8,
        WaitingToStartResychronization = 9,
        Resynchronizing = 10,
        ResynchronizationSuspended = 11,
        FailoverInProgress = 12,
        FailbackInProgress = 13,
        FailbackComplete = 14,
        NotApplicable = 9999
    }

    public enum HV_ReplicationTypes
    {
        None = 0,
        Regular = 1,
        ApplicatoinConsistent = 2,
        Planned = 3,
        NotApplicable = 9999
    }

    /// <summary>
    /// VMC_MaxCategories equals the number of real categories (0–3), so it can size per-category
    /// arrays or bound loops over them.
    /// </summary>
    public enum VMDispCategories : int
    {
        VMC_Active = 0,
        VMC_UsingResources = 1,
        VMC_Saved = 2,
        VMC_Off = 3,
        VMC_MaxCategories = 4
    }
    #endregion
}
