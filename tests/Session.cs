using System;
using System.Collections;
using System.IO;
using System.Reflection;
using Example;
using GameHost;
using RfsFinishPainter;
using UnityEngine;
using Xunit;

// The engine, the game and the plug-in's presets are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A game session on a copy of stubs/game, driven by the example's commands, with the
    /// screen messages captured.</summary>
    public abstract class Session : IDisposable
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "rfs-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console = Console.Out;

        protected Session()
        {
            string game = Path.Combine(AppContext.BaseDirectory, "game");
            foreach (string f in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(folder, Path.GetRelativePath(game, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            foreach (string list in new[] { "userFinish", "userColor" })
                ((IList)Static(list).GetValue(null)).Clear();
            NewGameSession();
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(folder, true);
        }

        private static FieldInfo Static(string name)
        {
            return typeof(FinishPainter).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        }

        /// <summary>The game starts again: it loads its folder, and the plug-in reads its presets when
        /// it first starts.</summary>
        protected void NewGameSession()
        {
            Static("presetsLoaded").SetValue(null, false);
            Commands.Start(folder);
        }

        protected string Out { get { return output.ToString(); } }
        protected string PresetsFile { get { return Path.Combine(folder, "GameData/ReforgedMaterials/Switcher/PluginData/RfsPresets.cfg"); } }

        protected static void Run(params string[] lines)
        {
            foreach (string line in lines) Commands.Run(line);
        }

        /// <summary>The scene with the sample craft and the window open, in whole-vessel or spot mode.</summary>
        protected static void Open(string scene, bool wholeVessel)
        {
            Run("scene " + scene, "craft Ships/Sample.craft", "button");
            if (wholeVessel) Run("click Whole vessel");
        }

        protected static int At(string text) { return Game.Window.FindIndex(c => c.text == text); }
        protected static string Text(int index) { return Game.Window[index].text; }

        protected static float Mat(int part, string property)
        {
            return Game.Materials(Game.PartAt(part))[0].GetFloat(Shader.PropertyToID(property));
        }

        protected static Color Col(int part)
        {
            return Game.Materials(Game.PartAt(part))[0].GetColor(Shader.PropertyToID("_Color"));
        }

        protected static void Near(Color expected, Color actual)
        {
            Assert.Equal(new[] { expected.r, expected.g, expected.b }, new[] { actual.r, actual.g, actual.b }, (a, b) => Math.Abs(a - b) < 1e-3);
        }

        protected static string Switch(int part, string moduleId)
        {
            return Game.PartAt(part).Modules.GetModules<ModuleB9PartSwitch>().Find(m => m.moduleID == moduleId).currentSubtypeName;
        }

        protected static ModuleRfsCustom Custom(int part) { return Game.PartAt(part).Modules.GetModule<ModuleRfsCustom>(); }
    }
}
