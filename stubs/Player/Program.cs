// The headless player: a host stand-in that starts the game as the engine would (game assembly,
// its [RuntimeInitializeOnLoadMethod] statics, then frames) and lets a person or a script drive it.
// Its own options are --data DIR, --script FILE and --size WxH; the whole command line stays the
// process command line, so the game reads its own arguments from Environment.GetCommandLineArgs().
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

static class Program
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static int Main(string[] args)
    {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Moonmail2");
        string script = null;
        int width = 1280, height = 720;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--data") data = args[++i];
            else if (args[i] == "--script") script = args[++i];
            else if (args[i] == "--size")
            {
                var wh = args[++i].Split('x');
                width = int.Parse(wh[0], Inv);
                height = int.Parse(wh[1], Inv);
            }
        }

        var lines = new BlockingCollection<string>();
        var reader = new Thread(() =>
        {
            if (script != null) foreach (var l in File.ReadAllLines(script)) lines.Add(l);
            else for (string l; (l = Console.In.ReadLine()) != null;) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true };

        EngineHost.Boot(Assembly.Load("Moonmail2"), data, width, height);
        // One frame first, so the first command finds the start's screen drawn.
        EngineHost.Frame();
        reader.Start();
        // Unlike the Unity player, which runs its frames on its own, this loop advances the game
        // only through EngineHost.Frame calls: one per pass while no input line is waiting, plus
        // whatever frames the current command steps itself.
        while (!EngineHost.HasQuit)
        {
            if (lines.TryTake(out var line))
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                try
                {
                    if (!Run(line)) return Finish(1);
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
                {
                    Console.WriteLine("bad command: " + e.Message);
                }
            }
            else if (lines.IsCompleted) break;
            else EngineHost.Frame();
        }
        return Finish(EngineHost.ExitCode);
    }

    // Ending the input ends the game through the Application.Quit path.
    static int Finish(int code)
    {
        if (!EngineHost.HasQuit) EngineHost.Quit();
        Console.Out.Flush();
        return code == 0 ? EngineHost.ExitCode : code;
    }

    static float F(string s) => float.Parse(s, Inv);

    // Splits on spaces, keeping "quoted text" (and a #n right after it) as one word.
    static List<string> Words(string line)
    {
        var w = new List<string>();
        int i = 0;
        while (i < line.Length)
        {
            if (line[i] == ' ') { i++; continue; }
            int start = i;
            if (line[i] == '"')
            {
                int end = line.IndexOf('"', i + 1);
                i = end < 0 ? line.Length : end + 1;
            }
            while (i < line.Length && line[i] != ' ') i++;
            w.Add(line.Substring(start, i - start));
        }
        return w;
    }

    static string Unquote(string s, out int n)
    {
        n = 1;
        int hash = s.LastIndexOf('#');
        if (hash > 0 && hash > s.LastIndexOf('"') && int.TryParse(s.Substring(hash + 1), out var k)) { n = k; s = s.Substring(0, hash); }
        if (s.Length >= 2 && s[0] == '"' && s[^1] == '"') s = s.Substring(1, s.Length - 2);
        return s;
    }

    static KeyCode Key(string name)
    {
        switch (name.ToLowerInvariant())
        {
            case "up": return KeyCode.UpArrow;
            case "down": return KeyCode.DownArrow;
            case "left": return KeyCode.LeftArrow;
            case "right": return KeyCode.RightArrow;
            case "enter": return KeyCode.Return;
            case "esc": return KeyCode.Escape;
        }
        if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
        return Enum.Parse<KeyCode>(name, true);
    }

    static KeyCode[] Keys(string spec) => spec.Split('+').Select(Key).ToArray();

    static void Press(float x, float y)
    {
        EngineHost.MouseMove(x, y);
        EngineHost.MouseDown(x, y);
        EngineHost.Frame();
        EngineHost.MouseUp(x, y);
        EngineHost.Frames(2);
    }

    static bool Run(string line)
    {
        var w = Words(line);
        switch (w[0])
        {
            case "click":
                if (w.Count >= 3) { Press(F(w[1]), F(w[2])); return true; }
                {
                    string text = Unquote(w[1], out int n);
                    var d = EngineHost.FindText(text, n);
                    if (d == null) { Console.WriteLine($"click: no \"{text}\" #{n} on screen"); return true; }
                    Press(d.Rect.center.x, d.Rect.center.y);
                }
                return true;
            case "drag":
            {
                float x1 = F(w[1]), y1 = F(w[2]), x2 = F(w[3]), y2 = F(w[4]);
                float sec = w.Count > 5 ? F(w[5]) : 0.5f;
                EngineHost.MouseMove(x1, y1);
                EngineHost.MouseDown(x1, y1);
                EngineHost.Frame();
                float start = Time.realtimeSinceStartup;
                for (float t = 0f; t < 1f;)
                {
                    t = sec > 0f ? Math.Min(1f, (Time.realtimeSinceStartup - start) / sec) : 1f;
                    EngineHost.MouseDrag(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t);
                    EngineHost.Frame();
                }
                EngineHost.MouseUp(x2, y2);
                EngineHost.Frames(2);
                return true;
            }
            case "key":
            {
                var keys = Keys(w[1]);
                foreach (var k in keys) EngineHost.KeyDown(k);
                EngineHost.Frame();
                foreach (var k in keys) EngineHost.KeyUp(k);
                EngineHost.Frames(2);
                return true;
            }
            case "hold":
            {
                var keys = Keys(w[1]);
                foreach (var k in keys) EngineHost.KeyDown(k);
                EngineHost.Wait(F(w[2]));
                foreach (var k in keys) EngineHost.KeyUp(k);
                EngineHost.Frames(2);
                return true;
            }
            case "type":
                foreach (char c in Unquote(line.Substring(line.IndexOf(' ') + 1).Trim(), out _)) EngineHost.TypeChar(c);
                EngineHost.Frames(2);
                return true;
            case "wait":
                EngineHost.Wait(F(w[1]));
                return true;
            case "frames":
                EngineHost.Frames(int.Parse(w[1], Inv));
                return true;
            case "until":
            {
                string text = Unquote(w[1], out int n);
                float end = Time.realtimeSinceStartup + (w.Count > 2 ? F(w[2]) : 10f);
                while (EngineHost.FindText(text, n) == null)
                {
                    if (EngineHost.HasQuit || Time.realtimeSinceStartup >= end)
                    {
                        Console.WriteLine($"until: \"{text}\" did not appear");
                        return false;
                    }
                    EngineHost.Frame();
                }
                return true;
            }
            case "dump":
                Console.Write(EngineHost.DumpScreen());
                return true;
            case "world":
                Console.Write(EngineHost.DumpWorld());
                return true;
            case "get":
                Console.WriteLine(Get(w[1]));
                return true;
            case "link":
                EngineHost.Link(w[1]);
                EngineHost.Frame();
                return true;
            case "quit":
                EngineHost.Quit();
                return true;
        }
        Console.WriteLine("unknown command: " + w[0]);
        return true;
    }

    // A public member of the live component, read by reflection; further dots walk into the value.
    static string Get(string path)
    {
        var parts = path.Split('.');
        var t = EngineHost.Game.GetTypes().FirstOrDefault(x => x.Name == parts[0]);
        if (t == null) return "get: no type " + parts[0];
        object target = EngineHost.Find(parts[0]);
        Type type = t;
        for (int i = 1; i < parts.Length; i++)
        {
            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
            var p = type.GetProperty(parts[i], flags);
            var f = p == null ? type.GetField(parts[i], flags) : null;
            bool isStatic = p != null ? p.GetMethod?.IsStatic == true : f != null && f.IsStatic;
            if (p == null && f == null) return $"get: {type.Name} has no public {parts[i]}";
            if (!isStatic && target == null) return $"get: no live {type.Name}";
            target = p != null ? p.GetValue(isStatic ? null : target) : f.GetValue(isStatic ? null : target);
            type = p != null ? p.PropertyType : f.FieldType;
            if (target != null) type = target.GetType();
        }
        return path + " = " + Show(target);
    }

    static string Show(object v)
    {
        if (v == null) return "null";
        if (v is string s) return "\"" + s + "\"";
        if (v is float f) return f.ToString("R", Inv);
        if (v is System.Collections.IEnumerable e) return "[" + string.Join(", ", e.Cast<object>().Select(Show)) + "]";
        return Convert.ToString(v, Inv);
    }
}
