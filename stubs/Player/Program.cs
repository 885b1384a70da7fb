// Stand-in for the engine's player, written for this project (not Unity's code): it loads the game
// assembly, calls its [RuntimeInitializeOnLoadMethod] methods as the engine does after the first
// scene, runs the frame loop in real time and applies the commands typed on standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace Player
{
    static class Program
    {
        static readonly BlockingCollection<string> input = new BlockingCollection<string>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame;
        static Action afterFrames;
        static bool quit;

        static int Main()
        {
            new Thread(() =>
            {
                for (string line; (line = Console.In.ReadLine()) != null;) input.Add(line);
                input.CompleteAdding();
            }) { IsBackground = true }.Start();
            Engine.RunInitializers(Assembly.Load("ElementsCombat"));
            // The first frame runs before any command, so that there is a screen to read and click.
            Frame();
            bool readAny = false;
            int frames = 0;
            while (true)
            {
                // Commands are applied between frames; one that runs frames holds back the next.
                while (frames == 0 && !quit && input.TryTake(out var line)) { readAny = true; frames = Apply(line.TrimStart().TrimEnd('\r')); }
                if (quit) break;
                // A script that has run out ends the program; with no input at all the game runs until it quits.
                if (frames == 0 && input.IsCompleted && input.Count == 0 && readAny) break;
                Frame();
                if (frames > 0 && --frames == 0) { afterFrames?.Invoke(); afterFrames = null; }
                if (Engine.exitCode is int code) return End(code);
            }
            return End(0);
        }

        static int End(int code)
        {
            Engine.Shutdown();
            Console.Out.Flush();
            return code;
        }

        /// <summary>Waits for the frame's turn at Application.targetFrameRate, then steps it with the real time elapsed.</summary>
        static void Frame()
        {
            double rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double wait = lastFrame + 1 / rate - clock.Elapsed.TotalSeconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            double now = clock.Elapsed.TotalSeconds;
            Engine.Step((float)(now - lastFrame));
            lastFrame = now;
        }

        /// <summary>Applies one command; returns how many frames it runs before the next command.</summary>
        static int Apply(string line)
        {
            if (line.Length == 0 || line.StartsWith('#')) return 0;
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1);
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int Count(int i, int fallback) => args.Length > i && int.TryParse(args[i], out var n) && n >= 0 ? n : fallback;
            switch (word)
            {
                case "frames": return Count(0, 1);
                case "screen": Print(); return 0;
                case "click":
                    // A click is taken by the next pass; one more frame draws what it changed.
                    if (args.Length == 2 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                        && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                        GUI.Click(new Vector2(x, y));
                    else if (!GUI.Click(rest)) { Console.Error.WriteLine("click: nothing on screen reads \"" + rest + "\""); return 0; }
                    return 2;
                case "type": GUI.Type(rest); return 2;
                case "erase": GUI.Erase(Count(0, 1)); return 2;
                case "key":
                    // Several names are held together, e.g. "key W LeftShift 60" sprints forward.
                    int names = args.Length > 0 && int.TryParse(args[^1], out _) ? args.Length - 1 : args.Length;
                    var keys = new KeyCode[names];
                    for (int i = 0; i < names; i++)
                        if (!Enum.TryParse(args[i], true, out keys[i]) || !Enum.IsDefined(keys[i]))
                        { Console.Error.WriteLine("key: unknown key " + args[i]); return 0; }
                    if (names == 0) { Console.Error.WriteLine("key: needs a key name"); return 0; }
                    foreach (var key in keys) { Input.held.Add(key); Input.pressed.Add(key); }
                    afterFrames = () => Input.held.ExceptWith(keys);
                    return Math.Max(1, Count(names, 1));
                case "mouse":
                    int button = Count(0, -1);
                    if (button < 0 || button >= Input.mouse.Length) { Console.Error.WriteLine("mouse: unknown button " + rest); return 0; }
                    Input.mouse[button] = true;
                    afterFrames = () => Input.mouse[button] = false;
                    return Math.Max(1, Count(1, 1));
                case "look":
                    if (args.Length != 2 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out Input.mouseX)
                        || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out Input.mouseY))
                    { Input.mouseX = Input.mouseY = 0; Console.Error.WriteLine("look: needs DX DY"); return 0; }
                    return 1;
                case "quit": quit = true; return 0;
                default: Console.Error.WriteLine("unknown command: " + line); return 0;
            }
        }

        /// <summary>What the last OnGUI pass drew, in draw order, in canvas units; plain filled rectangles are left out.</summary>
        static void Print()
        {
            var drawn = GUI.last;
            Console.WriteLine("--- screen, frame " + Time.frameCount + " ---");
            for (int i = 0; i < drawn.Count; i++)
            {
                var d = drawn[i];
                // The game draws a button as its text in a label, then an invisible button on the same rect.
                if (d.kind == "label" && i + 1 < drawn.Count && drawn[i + 1].kind == "button" && drawn[i + 1].screen == d.screen) continue;
                string kind = d.kind, text = d.text;
                if (kind == "button" && i > 0 && drawn[i - 1].kind == "label" && drawn[i - 1].screen == d.screen) text = drawn[i - 1].text;
                if (kind == "texture")
                {
                    if (d.texture == Texture2D.whiteTexture) continue;
                    text = (d.texture.name.Length > 0 ? d.texture.name : d.texture.GetType().Name) + " " + d.texture.width + "x" + d.texture.height;
                }
                if (kind == "label" && text.Length == 0) continue;
                if (kind == "field") text = "\"" + text + "\"" + (d.focused ? " (focus)" : "");
                var r = GUI.ToCanvas(d.screen);
                Console.WriteLine(FormattableString.Invariant($"{kind,-7} {r.x,5:0} {r.y,4:0} {r.width,4:0} {r.height,4:0}  {text.Replace("\n", " / ")}"));
            }
        }
    }
}
