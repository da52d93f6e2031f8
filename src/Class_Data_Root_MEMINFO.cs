/*
 * Pairs an available-memory figure with a total-memory figure, both unsigned.
 */
namespace HyperV_Mon
{
    public class Class_Data_Root_MEMINFO
    {
        public ulong AvailableMemory;
        public ulong TotalMemory;
    }
}
