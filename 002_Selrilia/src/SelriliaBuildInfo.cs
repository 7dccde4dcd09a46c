using System.Linq;
using UnityEngine;

/// <summary>
/// This app's build: the number the build stamps last in Application.version ("1.4.123" gives 123);
/// 0 or less when the version carries none. Headsets send theirs in the tracking packets.
/// </summary>
public static class SelriliaBuildInfo
{
    public static int Number { get; } = int.TryParse(Application.version.Split('.').Last(), out int n) ? n : 0;
    public static string Short => Number > 0 ? "build " + Number : "build ?";
    public static string Label => "Version " + Application.version + (Number > 0 ? ", build " + Number : ", build unknown");
}
