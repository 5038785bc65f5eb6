using System;
using System.Collections.Generic;

// Filled by the issue "Attendance clocks, device sync and biometrics"
internal static class AttendanceService
{
    internal sealed class SyncOutcome
    {
        public int uploaded, saved, alreadyPresent, skippedById, skippedByTenantPortal, failed, unknownMembers;
        public bool pendingCloudProbe, cloudConfigured;
        public List<string> uploadErrors = new List<string>();
        public List<EntryEvent> printed = new List<EntryEvent>();
    }

    internal static SyncOutcome SyncDevice(Store store, Device device, ClockConnection clock, string direction, DateTimeOffset from, DateTimeOffset until, bool batch) { throw new NotSupportedException(); }
}
