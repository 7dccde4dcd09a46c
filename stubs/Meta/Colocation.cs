// Stand-in for the headset SDK's colocation sessions (OVRColocationSession): an advertisement is a file
// in the folder shared by the headset processes of this machine (its process id and its data), so a
// headset that discovers finds the others' advertisements there. Discovery is reported through
// OVRManager's Update, as the SDK delivers its events; each session once per discovery.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

public static class OVRColocationSession
{
    public enum Result { Success = 0, AlreadyAdvertising = 3001, AlreadyDiscovering = 3002, Failure = -1000 }

    public readonly struct Data
    {
        public Guid AdvertisementUuid { get; }
        public byte[] Metadata { get; }
        internal Data(Guid advertisementUuid, byte[] metadata) { AdvertisementUuid = advertisementUuid; Metadata = metadata; }
    }

    public static event Action<Data> ColocationSessionDiscovered;

    /// <summary>
    /// Only processes on this machine see each other's sessions here, through this folder, unlike
    /// the SDK, whose discovery finds sessions advertised by other headsets nearby.
    /// </summary>
    static readonly string Sessions = Path.Combine(HeadsetSpace.Folder, "sessions");
    static Guid advertising;
    static bool discovering;
    static readonly HashSet<Guid> reported = new HashSet<Guid>();
    static double nextPoll;

    static OVRColocationSession()
    {
        // A process that ends stops advertising; one that dies is skipped by its process id.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Unadvertise();
    }

    static string SessionFile(Guid uuid) => Path.Combine(Sessions, uuid.ToString());

    public static OVRTask<OVRResult<Guid, Result>> StartAdvertisementAsync(byte[] colocationSessionData)
    {
        if (advertising != Guid.Empty) return Done(advertising, Result.AlreadyAdvertising);
        var uuid = Guid.NewGuid();
        try
        {
            Directory.CreateDirectory(Sessions);
            string file = SessionFile(uuid), temp = file + ".tmp";
            File.WriteAllLines(temp, new[] { Environment.ProcessId.ToString(), Convert.ToBase64String(colocationSessionData ?? new byte[0]) });
            File.Move(temp, file, true);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return Done(Guid.Empty, Result.Failure);
        }
        advertising = uuid;
        return Done(uuid, Result.Success);
    }

    public static OVRTask<OVRResult<Result>> StopAdvertisementAsync()
    {
        Unadvertise();
        return OVRTask<OVRResult<Result>>.Later(new OVRResult<Result>(Result.Success));
    }

    static void Unadvertise()
    {
        if (advertising == Guid.Empty) return;
        try { File.Delete(SessionFile(advertising)); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        advertising = Guid.Empty;
    }

    public static OVRTask<OVRResult<Result>> StartDiscoveryAsync()
    {
        Result status = discovering ? Result.AlreadyDiscovering : Result.Success;
        if (!discovering) reported.Clear();
        discovering = true;
        nextPoll = UnityEngine.Time.realtimeSinceStartupAsDouble + 0.5;
        return OVRTask<OVRResult<Result>>.Later(new OVRResult<Result>(status));
    }

    public static OVRTask<OVRResult<Result>> StopDiscoveryAsync()
    {
        discovering = false;
        return OVRTask<OVRResult<Result>>.Later(new OVRResult<Result>(Result.Success));
    }

    static OVRTask<OVRResult<Guid, Result>> Done(Guid uuid, Result status) =>
        OVRTask<OVRResult<Guid, Result>>.Later(new OVRResult<Guid, Result>(uuid, status));

    /// <summary>Twice a second while discovering: the other live processes' advertisements not yet
    /// reported.</summary>
    internal static void Poll()
    {
        if (!discovering || UnityEngine.Time.realtimeSinceStartupAsDouble < nextPoll) return;
        nextPoll = UnityEngine.Time.realtimeSinceStartupAsDouble + 0.5;
        if (!Directory.Exists(Sessions)) return;
        foreach (string file in Directory.GetFiles(Sessions))
        {
            if (!Guid.TryParse(Path.GetFileName(file), out Guid uuid) || uuid == advertising || reported.Contains(uuid)) continue;
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch (IOException) { continue; }
            if (lines.Length < 2 || !int.TryParse(lines[0], out int pid) || !Alive(pid)) continue;
            byte[] metadata;
            try { metadata = Convert.FromBase64String(lines[1]); }
            catch (FormatException) { continue; }
            reported.Add(uuid);
            ColocationSessionDiscovered?.Invoke(new Data(uuid, metadata));
            if (!discovering) return;
        }
    }

    static bool Alive(int pid)
    {
        try
        {
            using Process p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
}
