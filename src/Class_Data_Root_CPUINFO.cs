/*
 * Holds guest, hypervisor and total CPU percentages with the previous raw counter, timestamp and
 * frequency readings needed to difference the next sample.
 */
namespace HyperV_Mon
{
    class Class_Data_Root_CPUINFO
    {
        public double Cpu_Pct_Guest;
        public double Cpu_Pct_Hypervisor;
        public double Cpu_Pct_TotalUsed;
        public ulong Prev_Cpu_Guest;
        public ulong Prev_Cpu_Hypervisor;
        public ulong Prev_Cpu_TotalUsed;
        public ulong Prev_Timestamp_PerfTime;
        public ulong Prev_Frequency_PerfTime;
    }
}
