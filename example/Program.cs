// The host's part: does what BepInEx, Unity and the player's hands do, reading one typed command a line
// from standard input. Usage: dotnet run --project example -- [DATA_FOLDER] [--guest] [--new-input] [--mod GUID:NAME:VERSION]... [--seed N]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Flags are read in order: --mod and --seed each take the next argument, and any other
    /// argument becomes the data folder, so the last one wins. For example, "run2 --guest --seed 7"
    /// gives data "run2", guest true and seed 7.
    /// </summary>
    static int Main(string[] args)
    {
        string data = "run";
        bool guest = false, newInput = false;
        int seed = 1;
        var mods = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--guest") guest = true;
            else if (args[i] == "--new-input") newInput = true;
            else if (args[i] == "--mod" && i + 1 < args.Length) mods.Add(args[++i]);
            else if (args[i] == "--seed" && i + 1 < args.Length) seed = int.Parse(args[++i]);
            else data = args[i];
        }
        // The data folder is created here because Chainloader.Start is handed this path further
        // down.
        Directory.CreateDirectory(data);
        foreach (var m in mods)
        {
            // A spec must split into exactly three parts on ':', so a value that has a colon
            // inside one of its parts is reported and skipped.
            var p = m.Split(':');
            if (p.Length == 3) Chainloader.AddForeign(p[0], p[1], p[2]);
            else Console.WriteLine("--mod wants GUID:NAME:VERSION, got " + m);
        }
        // A game that uses only the new Input System: the legacy Input throws from the start.
        Engine.LegacyInputDisabled = newInput;
        // This runs after the mods are registered and after LegacyInputDisabled is set, so the
        // plugin starts with both in place.
        Chainloader.Start(System.Reflection.Assembly.Load("LobbyWarden"), data);
        // The local player is called "Guest" or "Host", and the last argument is true only when
        // this process is the host.
        GameWorld.NewGame(seed, guest ? "Guest" : "Host", "76561190000000001", !guest);
        // As a guest, a remote player named "Host" is joined and given one frame before the shared
        // settling frames below.
        if (guest)
        {
            PhotonNetwork.JoinRemote("Host", "76561190000000002", true);
            Engine.Frame();
        }
        // Five frames let startup finish before the first typed command runs.
        Engine.Frames(5);
        Console.WriteLine("ready (" + (guest ? "guest" : "host") + "); type commands, one a line");
        string line;
        // The loop ends only when standard input closes. A failing command prints its message and
        // the loop goes on with the next line.
        while ((line = Console.ReadLine()) != null)
        {
            var a = Words(line);
            // Blank lines and lines whose first word starts with '#' are skipped as comments.
            if (a.Count == 0 || a[0].StartsWith("#")) continue;
            try { Run(a); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
        return 0;
    }

    static void Run(List<string> a)
    {
        // A missing argument throws an ArgumentException that names the command and the index. The
        // catch in Main prints it.
        string Arg(int i) => i < a.Count ? a[i] : throw new ArgumentException(a[0] + ": argument " + i + " missing");
        switch (a[0])
        {
            // Most commands then run two frames, so their effect has been processed before the
            // next line is read and "screen" or "state" show it.
            case "frames": Engine.Frames(int.Parse(Arg(1))); break;
            case "key": Engine.PressKey(Key(Arg(1))); Engine.Frames(2); break;
            // A held key stays down through later commands until "release". Each of these two runs
            // one frame.
            case "hold": Engine.HoldKey(Key(Arg(1))); Engine.Frame(); break;
            case "release": Engine.ReleaseKey(Key(Arg(1))); Engine.Frame(); break;
            case "click":
                // The optional third word is an int count that defaults to 1, so "click Kill 2"
                // passes 2.
                if (!GUIHost.Click(Arg(1), a.Count > 2 ? int.Parse(a[2]) : 1)) Console.WriteLine("not on screen: " + a[1]);
                Engine.Frames(2); break;
            case "type":
                if (!GUIHost.Type(Arg(1), Arg(2))) Console.WriteLine("no field: " + a[1]);
                Engine.Frames(2); break;
            case "slide":
                // Invariant culture makes "0.5" parse the same on every machine locale.
                if (!GUIHost.Slide(Arg(1), float.Parse(Arg(2), System.Globalization.CultureInfo.InvariantCulture))) Console.WriteLine("no slider: " + a[1]);
                Engine.Frames(2); break;
            case "screen": foreach (var l in GUIHost.ScreenLines()) Console.WriteLine(l); break;
            case "state": foreach (var l in GameWorld.State()) Console.WriteLine(l); break;
            // Without an explicit id, one is built from the name's hash: the hash mod 1e9 is added
            // to 1e10, which gives 11 digits after "7656119". In .NET string hashes differ between
            // processes, so the same name gets a different id on each run.
            case "join": PhotonNetwork.JoinRemote(Arg(1), a.Count > 2 ? a[2] : "7656119" + (10000000000 + Math.Abs(a[1].GetHashCode()) % 1000000000)); Engine.Frames(2); break;
            case "leave": PhotonNetwork.LeaveRemote(PlayerNamed(Arg(1))); Engine.Frames(2); break;
            case "props":
                // Splitting at most once keeps any later '=' in the value: "a=b=c" sets key "a" to
                // "b=c", and "a" alone sets it to null.
                var kv = Arg(2).Split('=', 2);
                PhotonNetwork.SetRemoteProp(PlayerNamed(Arg(1)), kv[0], kv.Length > 1 ? Value(kv[1]) : null);
                Engine.Frames(2); break;
            case "level": GameWorld.LoadLevel(Arg(1)); Engine.Frames(2); break;
            case "grab":
                // With no name, null is passed to Hands.Grab.
                var held = Hands.Grab(a.Count > 1 ? a[1] : null);
                Console.WriteLine(held != null ? "holding " + held.name + " at " + held.transform.position : "hands empty");
                Engine.Frames(2); break;
            case "use": Console.WriteLine(Hands.Use()); Engine.Frames(2); break;
            case "hit": Console.WriteLine(Hands.Hit(Arg(1), int.Parse(Arg(2)))); Engine.Frames(2); break;
            case "voice": Hands.Voice(Arg(1), float.Parse(Arg(2), System.Globalization.CultureInfo.InvariantCulture)); Engine.Frames(2); break;
            case "master": PhotonNetwork.MoveMaster(PlayerNamed(Arg(1))); Engine.Frames(2); break;
            default: Console.WriteLine("unknown command: " + a[0]); break;
        }
    }

    /// <summary>
    /// The match ignores case, so "space" gives KeyCode.Space. An unknown name throws, and the
    /// command loop reports it.
    /// </summary>
    static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);

    /// <summary>
    /// Only remote players match. With duplicate nicknames, the first in PlayerList is used.
    /// </summary>
    static Photon.Realtime.Player PlayerNamed(string name) =>
        PhotonNetwork.PlayerList.FirstOrDefault(p => !p.IsLocal && p.NickName == name) ?? throw new ArgumentException("no remote player " + name);

    static object Value(string s)
    {
        // Ints are tried first, then bools, so "5" gives 5, "True" gives true, and "5.0" stays a
        // string.
        if (int.TryParse(s, out int i)) return i;
        if (bool.TryParse(s, out bool b)) return b;
        return s;
    }

    // Splits a line into words; "a quoted argument" keeps its spaces.
    static List<string> Words(string line)
    {
        // any records that a word has begun, so "" between spaces yields an empty word while runs
        // of spaces yield nothing.
        var r = new List<string>();
        var sb = new StringBuilder();
        bool q = false, any = false;
        foreach (char c in line)
        {
            // A quote only toggles quoting and is dropped, so ab"c d"e gives the single word "abc
            // de". An unclosed quote runs to the end of the line.
            if (c == '"') { q = !q; any = true; }
            else if (char.IsWhiteSpace(c) && !q) { if (any) r.Add(sb.ToString()); sb.Clear(); any = false; }
            else { sb.Append(c); any = true; }
        }
        // The last word has no whitespace after it, so it is added here.
        if (any) r.Add(sb.ToString());
        return r;
    }
}
