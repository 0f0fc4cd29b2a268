/*
 * Plain data holders with settable properties and no behavior of their own: a process row with
 * identity, location, memory and CPU figures; a system-wide snapshot of CPU, memory and battery
 * state; and the switches for a boost request.
 */
using System.Collections.Generic;

namespace ElveLia
{
    public sealed class ProcessEntry
    {
        public int Id { get; set; }
        public long StartTicks { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Path { get; set; }
        public double MemoryMb { get; set; }
        public double CpuPercent { get; set; }
        public bool IsProtected { get; set; }
    }

    public sealed class SystemSnapshot
    {
        public double CpuPercent { get; set; }
        public double MemoryTotalMb { get; set; }
        public double MemoryUsedMb { get; set; }
        public double AppMemoryMb { get; set; }
        public double AppCpuPercent { get; set; }
        public double GameMemoryMb { get; set; }
        public double GameCpuPercent { get; set; }
        public bool OnBattery { get; set; }
        public int ManagedCount { get; set; }
    }

    public sealed class BoostOptions
    {
        public bool PrioritizeGame { get; set; }
        public bool ReduceBackground { get; set; }
        public bool CloseSelected { get; set; }
        public bool PerformancePower { get; set; }
        /// <summary>
        /// Starts as null, since nothing here initializes it, so readers must handle a missing list
        /// as well as an empty one.
        /// </summary>
        public List<int> BackgroundIds { get; set; }
    }
}
