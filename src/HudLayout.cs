/*
 * Draws the camera's on-screen overlay onto an IHudCanvas, using image fractions for all positions
 * and sizes. Draw may first lay down a rule-of-thirds grid, then returns early if the HUD is
 * hidden. Otherwise it renders the elements of the profile's HUD style from shared settings, the
 * composed clock from Now, and the recording state and timer from CameraRig, with helpers for the
 * battery icon and zoom bar. Widths are divided by the canvas aspect so shapes keep their
 * proportions. Custom text goes at bottom centre after the switch unless a style already used it
 * and cleared the local.
 */
using UnityEngine;

namespace Camerium;

public static class HudLayout
{
    /// <summary>
    /// Expression-bodied, so Core.S is read on every access and setting changes show on the next
    /// draw.
    /// </summary>
    private static Settings S => Core.S;

    // Compose the HUD clock/date: true device clock, with the year optionally replaced
    // by FakeYear (or the profile's default year) while keeping the real month, day
    // and time-of-day.
    public static System.DateTime Now()
    {
        System.DateTime t = System.DateTime.Now;
        // FakeYear wins only inside 1900–9999; otherwise the profile default is tried, and if that
        // is out of range too the real year is kept.
        int year = S.FakeYear >= 1900 && S.FakeYear <= 9999 ? S.FakeYear : CameraRig.Fx.DefaultYear;
        if (year >= 1900 && year <= 9999)
        {
            // Clamps the day so a real Feb 29 shown with a non-leap year becomes Feb 28 instead of
            // making the constructor throw.
            int day = System.Math.Min(t.Day, System.DateTime.DaysInMonth(year, t.Month));
            // Rebuilding drops milliseconds and gives the value an unspecified kind.
            t = new System.DateTime(year, t.Month, day, t.Hour, t.Minute, t.Second);
        }
        return t;
    }

    private static string Time12(System.DateTime t)
        => S.Use24h ? t.ToString("HH:mm:ss") : t.ToString("h:mm:ss tt");

    /// <summary>
    /// Hours are truncated from TotalHours and never wrap at 24, e.g. 3725.4 s gives "1:02:05".
    /// </summary>
    public static string Timer(float s)
    {
        var ts = System.TimeSpan.FromSeconds(s);
        return $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}";
    }

    /// <summary>
    /// On for the first 60% of each 1/rate-second cycle; rate 0.5 gives a 2 s cycle lit for 1.2 s.
    /// Unscaled time keeps it blinking while game time is paused.
    /// </summary>
    private static bool Blink(float rate = 1f) => Time.unscaledTime * rate % 1f < 0.6f;

    public static void Draw(IHudCanvas c, EffectProfile fx)
    {
        if (S.ShowGrid)
        {
            var gc = new Color(1, 1, 1, 0.35f);
            // Vertical line width is divided by aspect so it matches the 0.004 height of the
            // horizontal lines in pixels; each line is centred on its third by subtracting half
            // its thickness.
            float t = 0.004f / c.Aspect;
            for (int i = 1; i < 3; i++)
            {
                c.Box(i / 3f - t / 2f, 0, t, 1, gc);
                c.Box(0, i / 3f - 0.004f / 2f, 1, 0.004f, gc);
            }
        }

        // The grid above is still drawn when the HUD is hidden.
        if (!S.ShowHud) return;

        var now = Now();
        bool rec = CameraRig.Recording;
        var white = new Color(1, 1, 1, 0.95f);
        var red = new Color(1f, 0.16f, 0.12f, 1f);
        var green = new Color(0.45f, 1f, 0.45f, 0.95f);
        string custom = S.CustomText ?? "";

        switch (fx.Hud)
        {
            case HudStyle.Camcorder:
                c.Osd = true;
                {
                    if (S.ShowRecDot)
                    {
                        if (rec)
                        {
                            if (Blink()) c.Dot(0.06f, 0.068f, 0.055f, red);
                            // REC sits to the right of the dot, offset by 0.075 of the image
                            // height converted to a width fraction.
                            c.Text(0.06f + 0.075f / c.Aspect, 0.06f, "REC", 0.075f, white);
                        }
                        else c.Text(0.06f, 0.06f, "STBY", 0.075f, white);
                    }
                    c.Text(0.94f, 0.06f, Timer(CameraRig.RecordTime), 0.065f, white, TextAnchor.UpperRight);
                    if (S.ShowBattery) Battery(c, 0.94f, 0.16f, 0.042f, white);
                    c.Text(0.06f, 0.16f, "SP", 0.06f, white);
                    if (S.ShowTimestamp)
                    {
                        c.Text(0.06f, 0.94f, now.ToString("MMM. d yyyy").ToUpperInvariant(), 0.07f, white, TextAnchor.LowerLeft);
                        c.Text(0.94f, 0.94f, S.Use24h ? now.ToString("H:mm:ss") : now.ToString("h:mm:ss tt"), 0.07f, white, TextAnchor.LowerRight);
                    }
                    Zoom(c, white);
                }
                c.Osd = false;
                break;

            case HudStyle.Android:
                if (S.ShowRecDot && rec)
                {
                    if (Blink()) c.Dot(0.8f, 0.05f, 0.05f, red);
                    // Minutes are not capped, so 3725 s shows "62:05".
                    c.Text(0.97f, 0.04f, ((int)CameraRig.RecordTime / 60).ToString("00") + ":" + ((int)CameraRig.RecordTime % 60).ToString("00"), 0.07f, white, TextAnchor.UpperRight);
                }
                break;

            case HudStyle.Bodycam:
            {
                // ToUniversalTime treats the local or unspecified kind from Now as local time and
                // shifts it by the zone offset.
                var u = now.ToUniversalTime();
                string time = S.ShowTimestamp ? u.ToString("yyyy-MM-dd") + " T" + u.ToString("HH:mm:ss") + "Z" : "";
                string id = string.IsNullOrEmpty(S.UnitId) ? "" : S.UnitId.ToUpperInvariant();
                // Unit id and custom text each get their own line only when non-empty; with the
                // timestamp off and an id set, the block begins with a blank line.
                string block = time + (id != "" ? "\n" + id : "") + (custom != "" ? "\n" + custom.ToUpperInvariant() : "");
                c.Text(0.975f, 0.04f, block, 0.04f, white, TextAnchor.UpperRight);
                if (S.ShowRecDot && rec && Blink(0.5f)) c.Dot(0.03f, 0.05f, 0.035f, red);
                if (S.ShowBattery) Battery(c, 0.975f, 0.22f, 0.03f, white);
                // Cleared so the shared bottom-centre custom line after the switch is not drawn as
                // well.
                custom = "";
                break;
            }

            case HudStyle.CCTV:
                // Camera number is the Mode ordinal plus one behind a fixed "0", so ordinal 0
                // reads "CAM 01".
                c.Text(0.04f, 0.05f, "CAM 0" + ((int)S.Mode + 1) + (custom != "" ? "  " + custom.ToUpperInvariant() : ""), 0.055f, white, TextAnchor.UpperLeft);
                if (S.ShowTimestamp)
                    c.Text(0.96f, 0.05f, now.ToString("MM-dd-yyyy") + "\n" + now.ToString(S.Use24h ? "HH:mm:ss" : "hh:mm:ss tt"), 0.055f, white, TextAnchor.UpperRight);
                if (S.ShowRecDot && rec)
                {
                    if (Blink()) c.Dot(0.04f, 0.88f, 0.045f, red);
                    c.Text(0.1f, 0.875f, "REC", 0.05f, white);
                }
                // Custom text was already appended to the camera label, so it is cleared here.
                custom = "";
                break;

            case HudStyle.NightVision:
            {
                c.Text(0.05f, 0.05f, "NV  IR ON", 0.05f, green);
                // Crosshair of four arms, each 0.7r long, leaving a 0.6r gap at centre; the left
                // arm spans 0.5−r to 0.5−0.3r, with horizontal extents divided by aspect.
                float r = 0.04f, asp = c.Aspect, th = 0.004f;
                c.Box(0.5f - r / asp, 0.5f - th / 2, r * 0.7f / asp, th, green);
                c.Box(0.5f + r * 0.3f / asp, 0.5f - th / 2, r * 0.7f / asp, th, green);
                c.Box(0.5f - th / 2 / asp, 0.5f - r, th / asp, r * 0.7f, green);
                c.Box(0.5f - th / 2 / asp, 0.5f + r * 0.3f, th / asp, r * 0.7f, green);
                if (S.ShowTimestamp) c.Text(0.95f, 0.95f, now.ToString("HH:mm:ss"), 0.05f, green, TextAnchor.LowerRight);
                // The whole REC line blinks, not just a dot.
                if (S.ShowRecDot && rec && Blink()) c.Text(0.05f, 0.95f, "REC " + Timer(CameraRig.RecordTime), 0.05f, green, TextAnchor.LowerLeft);
                break;
            }

            case HudStyle.VHS:
                c.Osd = true;
                // PLAY shows for the first 4 s after a mode change while not recording; this uses
                // scaled Time.time, unlike Blink.
                if (Time.time - CameraRig.ModeStartTime < 4f && !rec) c.Text(0.06f, 0.06f, "PLAY >", 0.075f, white);
                if (S.ShowRecDot && rec)
                {
                    if (Blink()) c.Dot(0.06f, 0.068f, 0.055f, red);
                    c.Text(0.06f + 0.075f / c.Aspect, 0.06f, "REC", 0.075f, white);
                }
                c.Text(0.06f, 0.93f, "SP", 0.065f, white, TextAnchor.LowerLeft);
                if (S.ShowTimestamp)
                {
                    c.Text(0.94f, 0.84f, S.Use24h ? now.ToString("HH:mm") : now.ToString("tt h:mm"), 0.065f, white, TextAnchor.LowerRight);
                    c.Text(0.94f, 0.93f, now.ToString("MMM. dd yyyy").ToUpperInvariant(), 0.065f, white, TextAnchor.LowerRight);
                }
                c.Osd = false;
                break;

            case HudStyle.Cinematic:
                if (S.ShowRecDot && rec && Blink()) c.Dot(0.02f, 0.03f, 0.03f, red);
                break;

            case HudStyle.ActionCam:
            {
                if (S.ShowRecDot && rec)
                {
                    // Unlike the other styles, the action-cam dot stays lit.
                    c.Dot(0.03f, 0.045f, 0.04f, red);
                    c.Text(0.065f, 0.035f, Timer(CameraRig.RecordTime), 0.045f, white);
                }
                var tsz = CameraRig.TargetSize();
                // Vertical resolution comes from the rig's target size; an FpsCap of zero or less
                // is shown as 60.
                c.Text(0.5f, 0.035f, tsz.y + "p · " + (S.FpsCap > 0 ? S.FpsCap : 60) + " · WIDE", 0.04f, white, TextAnchor.UpperCenter);
                if (S.ShowBattery) Battery(c, 0.97f, 0.045f, 0.035f, white);
                if (S.ShowTimestamp)
                    c.Text(0.97f, 0.96f, now.ToString("yyyy-MM-dd  HH:mm:ss"), 0.038f, white, TextAnchor.LowerRight);
                break;
            }

            default: // None
                if (S.ShowRecDot && rec)
                {
                    if (Blink()) c.Dot(0.025f, 0.04f, 0.035f, red);
                    c.Text(0.065f, 0.035f, Timer(CameraRig.RecordTime), 0.04f, white);
                }
                break;
        }

        // Reached only by styles that left custom set.
        if (!string.IsNullOrEmpty(custom))
            c.Text(0.5f, 0.93f, custom, 0.05f, white, TextAnchor.LowerCenter);
    }

    private static void Battery(IHudCanvas c, float xRight, float y, float size, Color col)
    {
        float a = c.Aspect;
        // Outline is size tall and 2.1 times that wide in pixels, with a border 0.13 of the height
        // thick.
        float h = size, bw = h * 2.1f / a, tw = h * 0.13f;
        float x = xRight - bw;
        c.Box(x, y, bw, tw, col);
        c.Box(x, y + h - tw, bw, tw, col);
        c.Box(x, y, tw / a, h, col);
        c.Box(x + bw - tw / a, y, tw / a, h, col);
        // Small nub on the right edge, centred vertically over the middle 40% of the height.
        c.Box(x + bw, y + h * 0.3f, h * 0.15f / a, h * 0.4f, col);
        // Simulated drain over a 2400 s cycle: at t=1900 the remaining fraction is 1−0.79=0.21,
        // times 4 is 0.83, ceiling 1, so one bar; at t=0 it shows four.
        int bars = Mathf.Clamp(Mathf.CeilToInt((1f - Time.unscaledTime / 2400 % 1f) * 4), 1, 4);
        // The last bar turns red and blinks on a 0.5 s cycle.
        var bcol = bars == 1 && Blink(2) ? new Color(1, 0.3f, 0.2f) : col;
        // Bars are inset 0.25 of the height, each a quarter of the inner width less a 0.08-height
        // gap.
        float bx0 = x + h * 0.25f / a, maxw = bw - h * 0.5f / a;
        for (int i = 0; i < bars; i++)
            c.Box(bx0 + i * maxw / 4, y + h * 0.25f, maxw / 4 - h * 0.08f / a, h * 0.5f, bcol);
    }

    private static void Zoom(IHudCanvas c, Color col)
    {
        // The zoom bar shows only while the rig's timer is positive.
        if (CameraRig.ZoomHudTimer <= 0) return;
        // InverseLerp clamps, so zoom 1 gives an empty bar, 10 a full bar and 5.5 half.
        float t = Mathf.InverseLerp(1f, 10f, S.Zoom);
        const float bw = 0.3f, th = 0.014f;
        const float bx = 0.35f, y = 0.8f;
        c.Text(bx - 0.01f, y - 0.015f, "W", 0.045f, col, TextAnchor.UpperRight);
        c.Text(bx + bw + 0.01f, y - 0.015f, "T", 0.045f, col);
        c.Box(bx, y, bw, th, new Color(1, 1, 1, 0.35f));
        c.Box(bx, y, bw * t, th, col);
        c.Text(0.5f, y + 0.03f, "x" + S.Zoom.ToString("0.0"), 0.04f, col, TextAnchor.UpperCenter);
    }
}

/// <summary>
/// What HudLayout draws on: fractions of the image from the top-left, y down. Overlay draws in
/// the capture, Hud.ImguiCanvas on the desktop.
/// </summary>
public interface IHudCanvas
{
    /// <summary>
    /// HudLayout divides horizontal sizes by this to match vertical sizes in pixels.
    /// </summary>
    float Aspect { get; }
    /// <summary>
    /// Write-only; HudLayout sets it for the camcorder and VHS styles and clears it after their
    /// elements.
    /// </summary>
    bool Osd { set; }
    void Box(float x, float y, float w, float h, Color c);
    void Dot(float x, float y, float size, Color c);
    /// <summary>
    /// HudLayout passes x and y as the point the anchor aligns to, e.g. UpperRight at 0.94
    /// right-aligns text there.
    /// </summary>
    void Text(float x, float y, string s, float size, Color c, TextAnchor anchor = TextAnchor.UpperLeft);
}
