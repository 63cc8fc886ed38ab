// The player: runs the game the way the Unity player does (hooks, first scene, real-time frames); typed lines on stdin are its keyboard, mouse and screen.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using UnityStandIn;

namespace NomadPlayer
{
    public static class Program
    {
        /// <summary>
        /// Each frame's delta is capped at 0.1 seconds here, so a long stall yields a shorter step
        /// than in Unity, whose default maximum delta time is a third of a second.
        /// </summary>
        const float MaximumDeltaTime = .1f;
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static volatile bool inputEnded, stopRequested;

        public static int Main(string[] args)
        {
            bool batch = Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopRequested = true; });
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopRequested = true; });
            new Thread(ReadInput) { IsBackground = true, Name = "stdin" }.Start();

            // The game's command line is this process's (Environment.GetCommandLineArgs). Start as Unity does:
            // early hooks, the first scene, then the AfterSceneLoad hooks (the online session's Bootstrap).
            PlayerLoop.SceneComposer = name => { if (name == GameScene.Name) GameScene.Compose(); };
            var game = typeof(NomadGame.NomadPlayground).Assembly;
            foreach (var type in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                         RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                PlayerLoop.RunInitializeHooks(type, game);
            GameScene.Compose();
            PlayerLoop.RunInitializeHooks(RuntimeInitializeLoadType.AfterSceneLoad, game);

            var clock = Stopwatch.StartNew();
            double last = 0, resumeAt = 0;
            int settleFrames = 5; // typed commands wait for the start: the session opens its panel on its third frame
            while (!stopRequested && !PlayerLoop.QuitRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                // Commands apply between frames; an input command lets two frames pass (one to act, one to redraw).
                while (settleFrames == 0 && now >= resumeAt && lines.TryDequeue(out var line))
                {
                    if (!Apply(line.Trim(), ref settleFrames, ref resumeAt, now)) { stopRequested = true; break; }
                }
                if (stopRequested) break;
                if (inputEnded && !batch && lines.IsEmpty && settleFrames == 0 && now >= resumeAt) break;

                float delta = (float)Math.Clamp(now - last, 1e-4, MaximumDeltaTime);
                last = now;
                try { PlayerLoop.Frame(delta); }
                catch (Exception exception) { Console.Error.WriteLine(exception); }
                if (settleFrames > 0) settleFrames--;

                int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double sleep = 1.0 / rate - (clock.Elapsed.TotalSeconds - now);
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
            }
            int code = PlayerLoop.QuitRequested ? PlayerLoop.ExitCode : 0;
            try { PlayerLoop.Reset(); } // the player's quit: every object is destroyed (OnDisable/OnDestroy run)
            catch (Exception exception) { Console.Error.WriteLine(exception); }
            return code;
        }

        static void ReadInput()
        {
            try
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
            }
            catch (Exception) { }
            inputEnded = true;
        }

        /// <summary>Applies one typed command; false to quit.</summary>
        static bool Apply(string line, ref int settleFrames, ref double resumeAt, double now)
        {
            if (line.Length == 0 || line[0] == '#') return true;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (verb)
                {
                    case "key": InputState.Press(words[0]); break;
                    case "hold": InputState.Hold(words[0]); break;
                    case "release": InputState.Release(words[0]); break;
                    case "mouse":
                        if (words.Length > 1) InputState.MouseButton(words[0], words[1] == "down");
                        else InputState.ClickMouse(words[0]);
                        break;
                    case "move": InputState.MoveMouse(Number(words[0]), Number(words[1])); break;
                    case "scroll": InputState.Scroll(Number(words[0])); break;
                    case "click": ScreenRecord.Click(rest); break;
                    case "type":
                    {
                        // type LABEL TEXT — a label with spaces is quoted: type "Confirma parola" secret
                        string label, text;
                        if (rest.StartsWith('"'))
                        {
                            int close = rest.IndexOf('"', 1);
                            label = rest.Substring(1, close - 1);
                            text = rest.Substring(close + 1).TrimStart();
                        }
                        else
                        {
                            label = words[0];
                            text = rest.Substring(label.Length).TrimStart();
                        }
                        ScreenRecord.Type(label, text);
                        break;
                    }
                    case "wait": resumeAt = now + Number(words[0]); return true;
                    case "screen":
                        foreach (var text in ScreenRecord.Lines) Console.Out.WriteLine(text);
                        Console.Out.WriteLine("---");
                        Console.Out.Flush();
                        return true;
                    case "quit": return false;
                    default:
                        Console.Error.WriteLine("player: unknown command '" + verb + "' (key, hold, release, mouse, move, scroll, click, type, wait, screen, quit)");
                        return true;
                }
                settleFrames = 2;
            }
            catch (Exception exception) when (exception is IndexOutOfRangeException || exception is FormatException || exception is ArgumentException)
            {
                Console.Error.WriteLine("player: cannot read '" + line + "'");
            }
            return true;
        }

        static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
