// The host's part: starts the engine and game stand-ins, loads the plug-in as
// BepInEx does, then plays lines "SECONDS STICK_X STICK_Y [PRESS...]" from
// standard input, a PRESS being a key name or pad:NAME.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using GK2Skateboard;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Each Engine.Frame call advances this much time.
    /// </summary>
    const float Frame = 1f / 60f;

    [DllImport("xinput1_4")]
    static extern void XPadSet(ushort buttons, byte leftTrigger, byte rightTrigger);

    static void Main()
    {
        Time.fixedDeltaTime = Frame;   // one physics step a frame
        // AddComponent runs Awake at once, so the game object exists before the plug-in's Awake
        // runs.
        new GameObject("Game").AddComponent<MainGame>();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // Reads until the end of input; blank lines are passed over silently, and malformed ones
        // are echoed back.
        for (string line; (line = Console.ReadLine()) != null;)
            if (line.Trim().Length > 0 && !Play(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
                Console.WriteLine("skipped: " + line);
    }

    static bool Play(string[] words)
    {
        var n = words.Take(3).Select(w => float.TryParse(w, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
        var pad = words.Skip(3).Where(p => p.StartsWith("pad:")).Select(p => XPad.MaskFor(p[4..])).ToArray();
        // IsDefined turns numeric names such as "5", which TryParse accepts, into None, so the
        // line is rejected.
        var keys = words.Skip(3).Where(p => !p.StartsWith("pad:")).Select(p => Enum.TryParse<KeyCode>(p, true, out var k) && Enum.IsDefined(k) ? k : KeyCode.None).ToArray();
        if (n.Length < 3 || n.Any(float.IsNaN) || pad.Contains(0) || keys.Contains(KeyCode.None)) return false;

        // LT and RT sit above the 16 button bits: pad:A pad:RT gives 0x21000, sent as buttons
        // 0x1000, left trigger 0 and right trigger 255.
        int mask = pad.Aggregate(0, (a, m) => a | m);
        XPadSet((ushort)mask, (byte)((mask >> 16 & 1) * 255), (byte)((mask >> 17 & 1) * 255));   // LT, RT
        Array.ForEach(keys, Input.Press);
        MainGame.PlayerController.Stick = new Vector2(n[1], n[2]);
        var body = MainGame.PlayerController.PhysicalBody;
        var moved = Vector3.zero;
        // A duration of 0.5 runs 30 frames; 0 runs none, leaving moved at zero.
        for (int i = 0; i * Frame < n[0]; i++)
        {
            var at = body.transform.position;
            Engine.Frame(Frame);
            // Only the last frame's displacement survives, so the printed speed is that frame's.
            moved = body.transform.position - at;
            // Releasing the pad after the first frame makes each press a single down edge rather
            // than a hold.
            if (i == 0) XPadSet(0, 0, 0);
        }

        var keeper = body.PlayerView.GetComponentsInChildren<SpriteRenderer>()[0];
        // This is the height of the first sprite above the body, turned into sprite pixels by
        // pixelsPerUnit and divided by the sprite's world scale.
        float lift = (keeper.transform.position.y - body.transform.position.y) * keeper.sprite.pixelsPerUnit / keeper.transform.lossyScale.y;
        var board = Skate.View?.GetComponentsInChildren<SpriteRenderer>()[0];
        var sounds = Skate.View?.GetComponentsInChildren<AudioSource>()[0].Played;
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,6:F2}s {1,-7} speed {2:F2}/{3:F2} lift {4:F0}px{5}{6}",
            Time.time, Skate.Active ? "riding" : "on foot", Skate.ToScreen(moved).magnitude / Frame, Skate.TopSpeed, lift,
            board == null ? "" : $" board {board.sprite.name}{(board.flipX ? " flipped" : "")}", string.Concat(sounds?.Select(p => $" {p.clip.name}@{p.volume:F2}") ?? new string[0])));
        // Cleared so that the next line reports only its own sounds.
        sounds?.Clear();
        return true;
    }
}
