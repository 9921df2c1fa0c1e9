// The start: a console host that plays the game's part, and its user's, from typed commands on
// standard input, one a line, each followed by one frame. See README.md for the commands.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using GameHost;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Main feeds each typed line to Run, which turns it into calls on the Game host and then
    /// advances time by running frames.
    /// </summary>
    public static class Commands
    {
        /// <summary>Loads the game folder and the plug-in, as the game does at start.</summary>
        public static void Start(string gameFolder)
        {
            // This sets KSPUtil.ApplicationRootPath, which the craft and save commands combine
            // their paths with, so Start must run before any command.
            Game.LoadGameFolder(gameFolder);
            // Loading the plug-in's assembly lets the AppDomain scan in LoadScene find its
            // [KSPAddon] classes and modules.
            Assembly.Load(new AssemblyName("RfsFinishPainter"));
        }

        public static void Main(string[] args)
        {
            if (args.Length != 1) { Console.WriteLine("usage: dotnet run --project example -- GAME_FOLDER"); return; }
            Start(args[0]);
            string line;
            // Input ends when ReadLine returns null. Blank lines and lines starting with # are
            // skipped without running a frame.
            while ((line = Console.ReadLine()) != null)
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#")) Run(line.Trim());
        }

        /// <summary>Runs one command, then one frame; a command that can't be done says so.</summary>
        public static void Run(string line)
        {
            // The line splits at its first space into the command word w[0] and the rest, arg.
            string[] w = line.Split(new[] { ' ' }, 2);
            string arg = w.Length > 1 ? w[1].Trim() : "";
            // Empty entries are dropped, so "drag 3  0.5 0.25" gives a = ["3", "0.5", "0.25"].
            string[] a = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // Only "frames N" changes this count, and an N of zero or less runs no frame.
                int frames = 1;
                switch (w[0])
                {
                    case "scene":
                        if (arg != "editor" && arg != "flight") throw new ArgumentException("scene editor|flight");
                        Game.LoadScene(arg == "editor");
                        break;
                    case "craft": Game.LoadCraft(Path.Combine(KSPUtil.ApplicationRootPath, arg)); break;
                    case "save": Game.SaveCraft(Path.Combine(KSPUtil.ApplicationRootPath, arg)); break;
                    case "button": Game.ClickButton(); break;
                    case "click":
                        // "#3" clicks control 3 of the last drawn window; any other argument
                        // clicks by the control's text.
                        if (arg.StartsWith("#")) Game.Click(int.Parse(arg.Substring(1))); else Game.Click(arg);
                        break;
                    // The text is everything after the index, so it may contain spaces.
                    case "type": Game.Type(int.Parse(a[0]), arg.Substring(a[0].Length).Trim()); break;
                    case "drag": Game.Drag(int.Parse(a[0]), Number(a[1]), Number(a[2])); break;
                    case "hover": Mouse.HoveredPart = arg == "none" ? null : Game.PartAt(int.Parse(arg)); break;
                    // Key names match case-insensitively, and an unknown name throws
                    // ArgumentException, which is caught below.
                    case "key": Game.Key((KeyCode)Enum.Parse(typeof(KeyCode), arg, true)); break;
                    case "screen":
                        // For example, "#ff8000" gives 0xFF8000: red 255/255 = 1, green 128/255 ≈
                        // 0.502 and blue 0.
                        int rgb = int.Parse(arg.TrimStart('#'), NumberStyles.HexNumber);
                        Game.FillScreen(new Color((rgb >> 16) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f));
                        break;
                    case "mouse": Game.MouseClick(Number(a[0]), Number(a[1])); break;
                    case "frames": frames = int.Parse(arg); break;
                    case "modify": GameEvents.onEditorShipModified.Fire(EditorLogic.fetch == null ? null : EditorLogic.fetch.ship); break;
                    case "rebuild": Game.Rebuild(Game.PartAt(int.Parse(arg))); break;
                    case "parts":
                        for (int i = 0; i < Game.Parts.Count; i++) Console.WriteLine(Game.Describe(i));
                        break;
                    case "window":
                        for (int i = 0; i < Game.Window.Count; i++)
                        {
                            GUIControl c = Game.Window[i];
                            Console.WriteLine("#" + i + " " + c.kind + (c.text == null ? "" : " " + c.text) + (c.value == null ? "" : " = " + c.value));
                        }
                        if (Game.Window.Count == 0) Console.WriteLine("(no window)");
                        break;
                    default: Console.WriteLine("unknown command: " + line); break;
                }
                // The frame runs after the command, so that frame's OnGUI sees a click, typed text
                // or press. Unknown commands also reach this line.
                for (int i = 0; i < frames; i++) Game.Frame();
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException
                || e is InvalidOperationException || e is IOException || e is OverflowException)
            {
                // Only the listed exception types print this message and skip the frame; any other
                // exception leaves Run and ends Main.
                Console.WriteLine("can't: " + e.Message);
            }
        }

        /// <summary>
        /// Using the invariant culture makes "0.5" parse the same under any locale.
        /// </summary>
        private static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    }
}
