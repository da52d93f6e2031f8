/*
 * Holds one logical processor's figures, or the host total: derived percentages and per-second
 * rates for display, alongside the last raw counter readings. Class_Data_Hv.GetLP_Cpu_UsageData
 * subtracts those readings from each new sample and then overwrites them. All fields start at
 * zero, so the first sample's deltas run from zero.
 */
namespace HyperV_Mon
{
    class Class_Data_CPUINFO
    {
        /// <summary>
        /// Each is the change in its raw time counter divided by the change in used-plus-idle time,
        /// times 100.
        /// </summary>
        public double Cpu_Pct_Guest;
        public double Cpu_Pct_Hypervisor;
        public double Cpu_Pct_TotalUsed;
        public double Cpu_Pct_Idle;

        /// <summary>
        /// Per-second rates: a counter's change scaled by counter-clock ticks per second over
        /// elapsed ticks.
        /// </summary>
        public ulong ContextSwitchesPerSecond;
        public ulong C1TransitionsPersec;
        public ulong C2TransitionsPersec;
        public ulong C3TransitionsPersec;

        public ulong HardwareInterruptsPerSecond;
        public ulong InterProcessorInteruptsPersec;
        public ulong InterProcessorInteruptsSentPersec;
        public ulong SchedulerInterruptsPersec;
        public ulong TimerInterruptsPersec;
        public ulong TotalInterruptsPersec;
        public ulong MonitortransitionCost;

        public ulong ParkingStatus;
        /// <summary>
        /// A C-state counter's change over its base counter's change, as a percentage; zero when
        /// the base did not move.
        /// </summary>
        public double Pct_C1Time;
        public double Pct_C2Time;
        public double Pct_C3Time;
        /// <summary>
        /// The matching C-state share multiplied by Cpu_Pct_Idle and divided by 100.
        /// </summary>
        public double Pct_C1TimeVsTotal;
        public double Pct_C2TimeVsTotal;
        public double Pct_C3TimeVsTotal;

        /// <summary>
        /// Clock speeds in MHz; only the total object gets them, from Win32_Processor.
        /// </summary>
        public int Proc_Curr_Frequency;
        public int Proc_Max_Frequency;

        /// <summary>
        /// Raw cumulative readings from the previous sample, kept only for differencing.
        /// </summary>
        public ulong Prev_Cpu_Guest;
        public ulong Prev_Cpu_Hypervisor;
        public ulong Prev_Cpu_TotalUsed;
        public ulong Prev_Cpu_Idle;
        public ulong Prev_CPU_ALL;

        public ulong Prev_Timestamp;

        public ulong Prev_ContextSwitches;
        public ulong Prev_C1TransitionsPersec;
        public ulong Prev_C2TransitionsPersec;
        public ulong Prev_C3TransitionsPersec;

        public ulong Prev_HardwareInterruptsPerSecond;
        public ulong Prev_InterProcessorInteruptsPersec;
        public ulong Prev_InterProcessorInteruptsSentPersec;
        public ulong Prev_SchedulerInterruptsPersec;
        public ulong Prev_TimerInterruptsPersec;
        public ulong Prev_TotalInterruptsPersec;
        public ulong Prev_MonitortransitionCost;

        public ulong Prev_PercentC1Time;
        public ulong Prev_PercentC1Time_Base;
        public ulong Prev_PercentC2Time;
        public ulong Prev_PercentC2Time_Base;
        public ulong Prev_PercentC3Time;
        public ulong Prev_PercentC3Time_Base;
    }
}
