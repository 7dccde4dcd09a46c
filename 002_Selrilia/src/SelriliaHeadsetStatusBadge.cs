/*
 * Builds a fixed tree of UI Toolkit elements once in the constructor: a battery body with a fill
 * bar and a tip, a percentage label, four signal bars and a band label. Set then maps each
 * Status-bearing VRTrackingPacket onto that tree by toggling display, fill width, texts and
 * modifier classes. Colours and sizes other than bar heights are left to the "k-status" style
 * classes. Every child also ignores picking, so pointer input passes through the whole badge.
 */
using Selrilia.VR;
using UnityEngine.UIElements;

/// <summary>
/// Badge showing the headset state carried by the Status datagram.
/// Ignores pointer input.
/// </summary>
public class SelriliaHeadsetStatusBadge : VisualElement {
    private readonly VisualElement batteryFill;
    private readonly Label batteryText;
    private readonly Label bandText;
    private readonly VisualElement[] bars = new VisualElement[4];

    public SelriliaHeadsetStatusBadge() {
        pickingMode = PickingMode.Ignore;
        AddToClassList("k-status");

        var battery = new VisualElement() { pickingMode = PickingMode.Ignore };
        battery.AddToClassList("k-status__battery");
        var body = new VisualElement() { pickingMode = PickingMode.Ignore };
        body.AddToClassList("k-status__battery-body");
        batteryFill = new VisualElement() { pickingMode = PickingMode.Ignore };
        batteryFill.AddToClassList("k-status__battery-fill");
        body.Add(batteryFill);
        var tip = new VisualElement() { pickingMode = PickingMode.Ignore };
        tip.AddToClassList("k-status__battery-tip");
        battery.Add(body);
        battery.Add(tip);
        Add(battery);

        batteryText = new Label() { pickingMode = PickingMode.Ignore };
        batteryText.AddToClassList("k-status__text");
        Add(batteryText);

        var signal = new VisualElement() { pickingMode = PickingMode.Ignore };
        signal.AddToClassList("k-status__signal");
        for (int i = 0; i < bars.Length; i++) {
            bars[i] = new VisualElement() { pickingMode = PickingMode.Ignore };
            bars[i].AddToClassList("k-status__bar");
            // Bar heights rise by 3 per index: 4, 7, 10 and 13.
            bars[i].style.height = 4 + 3 * i;
            signal.Add(bars[i]);
        }
        Add(signal);

        bandText = new Label() { pickingMode = PickingMode.Ignore };
        bandText.AddToClassList("k-status__text");
        bandText.AddToClassList("k-status__band");
        Add(bandText);
    }

    /// <summary>Updates the badge. Hidden while no status has been received.</summary>
    public void Set(in VRTrackingPacket packet) {
        // The early return leaves the previous values in place, but they stay hidden until a
        // packet with a status arrives.
        style.display = packet.hasStatus ? DisplayStyle.Flex : DisplayStyle.None;
        if (!packet.hasStatus) return;

        int level = packet.batteryPercent;
        bool charging = (packet.statusFlags & VRTrackingPacket.StatusCharging) != 0;
        // A negative percentage means the level is unknown: the fill is empty, neither low nor mid
        // class is set and the text shows a dash.
        bool known = level >= 0;
        batteryFill.style.width = Length.Percent(known ? level : 0);
        // The low and mid classes are cleared while charging, so only the charging class applies
        // then; for example, 35 % and not charging sets only the mid class.
        EnableInClassList("k-status--battery-low", known && level < 20 && !charging);
        EnableInClassList("k-status--battery-mid", known && level >= 20 && level < 50 && !charging);
        EnableInClassList("k-status--charging", charging);
        batteryText.text = known ? $"{level}%{(charging ? " charging" : "")}" : "—";

        int rssi = packet.wifiRssi;
        // An RSSI of 0 means no signal and lights no bars; otherwise −60 dBm lights 3 bars and −80
        // dBm lights 1.
        int litBars = rssi == 0 ? 0 : rssi >= -55 ? 4 : rssi >= -65 ? 3 : rssi >= -72 ? 2 : 1;
        for (int i = 0; i < bars.Length; i++) {
            bars[i].EnableInClassList("k-status__bar--on", i < litBars);
        }
        EnableInClassList("k-status--signal-weak", litBars == 1);
        EnableInClassList("k-status--signal-fair", litBars == 2);

        int freq = packet.wifiFrequencyMHz;
        // Below 3000 MHz counts as 2.4 GHz, below 5925 as 5 GHz and anything higher as 6 GHz, so
        // 5180 shows "5 GHz". With no frequency the label reads "no Wi-Fi" only when RSSI is also
        // 0.
        bool is24 = freq > 0 && freq < 3000;
        EnableInClassList("k-status--band-24", is24);
        bandText.text = freq <= 0 ? rssi == 0 ? "no Wi-Fi" : "" :
            is24 ? "2.4 GHz" : freq < 5925 ? "5 GHz" : "6 GHz";
        // The tooltip is empty whenever RSSI is 0.
        tooltip = rssi == 0 ? "" : $"{rssi} dBm, {packet.wifiLinkMbps} Mbit/s, {freq} MHz";
    }
}
