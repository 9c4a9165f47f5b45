namespace Fenlavia.Desktop.Shared;

/// <summary>준비된 드라이브 목록. 응답이 없는 드라이브(네트워크·광학)는 시간 초과 후 건너뛴다.</summary>
public static class DriveListing
{
    /// <summary>
    /// Probes every drive in parallel and waits at most timeout in total. Probes that are still
    /// running or have faulted count as not ready.
    /// </summary>
    public static IReadOnlyList<DriveInfo> GetReadyDrives(TimeSpan timeout)
    {
        var drives = DriveInfo.GetDrives();
        // IsReady can block on unresponsive drives, so each probe runs on its own task.
        var probes = drives.Select(d => Task.Run(() => d.IsReady)).ToArray();
        // Returns when all probes finish or the timeout elapses. With a 2 s timeout, a hung drive
        // is dropped after 2 s.
        Task.WaitAny(Task.WhenAll(probes), Task.Delay(timeout));
        return drives.Where((_, i) => probes[i].IsCompletedSuccessfully && probes[i].Result).ToList();
    }
}
