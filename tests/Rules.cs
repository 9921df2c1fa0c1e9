/*
 * Pins the rules the jobs rest on: how a finish resolves by style, when the spot brush acts and
 * which parts it takes, what the custom module writes and clears, when the fairing's repaint ends,
 * and how the colour table, presets file and typed text behave when duplicated, malformed, missing
 * or out of range. Tests that rewrite a file call NewGameSession before opening the window again.
 */
using System.IO;
using System.Linq;
using GameHost;
using RfsFinishPainter;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules and error paths the jobs rest on.</summary>
    public class Rules : Session
    {
        /// <summary>
        /// Default Rocket sets the Default subtype and wing metallic 0.88; Default Plane switches
        /// to DefaultPlane. After a custom finish on the tank, Auto writes 0.2 and 0.4 there
        /// instead of keeping the custom 0.5.
        /// </summary>
        [Fact]
        public void FinishResolvesByStyleAndPassesThroughAnotherSubtypeAfterACustomFinish()
        {
            Open("editor", true);
            Run("click Default Rocket");
            Assert.Equal("Default", Switch(0, "rfsFinish"));
            Assert.Equal(0.88f, Mat(1, "_Metallic"));
            Run("click Default Plane");
            Assert.Equal("DefaultPlane", Switch(0, "rfsFinish"));
            // "Default" has no FinishVals entry: the wings keep their look and are not counted
            Assert.Equal(0.88f, Mat(1, "_Metallic"));
            Assert.Contains("Vessel: 'DefaultPlane' -> 2 parts", Out);

            Run("click Auto / reset finish to default");
            Custom(0).SetFinish(0.5f, 0.5f, 1f);
            Run("click Auto / reset finish to default");
            Assert.Equal(new[] { 0.2f, 0.4f }, new[] { Mat(0, "_Metal"), Mat(0, "_Smoothness") });
        }

        /// <summary>
        /// Neither case paints: first no finish is armed, then Matte is armed in a fresh editor
        /// without a hover, so the wing keeps its craft value 0.1.
        /// </summary>
        [Fact]
        public void SpotBrushNeedsABrushAndAPart()
        {
            Open("editor", false);
            Run("hover 1", "key P");
            Run("scene editor", "craft Ships/Sample.craft", "button", "click Matte", "key P");
            Assert.DoesNotContain("Spot", Out);
            Assert.Equal(0.1f, Mat(1, "_Metallic"));
        }

        /// <summary>
        /// With attached parts included the hovered wing's reset counts 3 parts, and the second
        /// wing is back at stock glossiness 0.3. With part 3 selected in the editor, P paints it
        /// and not the wing.
        /// </summary>
        [Fact]
        public void SpotBrushTakesSymmetryChildrenOnceAndTheEditorsSelectedPart()
        {
            Open("editor", false);
            Run("click Metals", "click Reset to stock (no shine)", "click <b>Include attached parts</b>", "hover 1", "key P");
            Assert.Contains("Reset 3 parts to stock", Out);
            Assert.Equal(0.3f, Mat(2, "_Glossiness"));

            Run("click Silver");
            EditorLogic.SelectedPart = Game.PartAt(3);
            Run("key P");
            Assert.Equal(1f, Mat(3, "_Metal"));
            Assert.Equal(0f, Mat(1, "_Metallic"));
        }

        /// <summary>
        /// The wing's material has no _Metal, and SetBoth does not add one. ClearFinish keeps
        /// rfsActive on while the colour half is still set and leaves _Metallic at 0.9; ClearColour
        /// turns it off and restores white.
        /// </summary>
        [Fact]
        public void CustomModuleLeavesMissingPropertiesAloneAndClearsEachHalf()
        {
            Run("scene editor", "craft Ships/Sample.craft");
            ModuleRfsCustom wing = Custom(1);
            wing.SetBoth(0.9f, 0.8f, 1.2f, Color.black);
            Assert.False(Game.Materials(Game.PartAt(1))[0].HasProperty(Shader.PropertyToID("_Metal")));
            wing.ClearFinish();
            Assert.True(wing.rfsActive);
            Assert.Equal(0.9f, Mat(1, "_Metallic"));
            wing.ClearColour();
            Assert.False(wing.rfsActive);
            Assert.Equal(Color.white, Col(1));
        }

        /// <summary>
        /// With the module destroyed, neither a rebuild, a modify nor four frames bring the black
        /// colour back.
        /// </summary>
        [Fact]
        public void FairingStopsReapplyingOnceItsModuleIsDestroyed()
        {
            Run("scene editor", "craft Ships/Sample.craft");
            Custom(3).SetColour(Color.black);
            Object.Destroy(Custom(3));
            Run("rebuild 3", "modify", "frames 4");
            Assert.Equal(Color.white, Col(3));
        }

        /// <summary>
        /// The extra file repeats rfs_dark_red as 1,2,3 and adds an unparsable rfs_mud: Dark Red
        /// stays listed once at #781414, and Mud falls back to gray, 0.5×255 ≈ 128, or #808080.
        /// </summary>
        [Fact]
        public void ColourTableEntriesParseOnceOrFallBackToGray()
        {
            File.WriteAllText(Path.Combine(folder, "GameData/Sample/More.cfg"),
                "SIMPLE_REPAINT_COLORS\n{\n\tCOLOR\n\t{\n\t\tname = rfs_dark_red\n\t\tcolor = 1,2,3\n\t}\n\tCOLOR\n\t{\n\t\tname = rfs_mud\n\t\tcolor = mud\n\t}\n}\n");
            NewGameSession();
            Open("editor", true);
            Run("click Colour", "click Create colour preset +");
            Assert.Single(Game.Window, c => c.text == "Dark Red");
            Run("click Dark Red");
            Assert.Equal("#781414", Text(At("#") + 1));
            Run("click Sky Blue");
            Assert.Equal("#5DADE2", Text(At("#") + 1));
            Run("click Mud");
            Assert.Equal("#808080", Text(At("#") + 1));
        }

        /// <summary>
        /// Without Colours.cfg the same four names still come from the craft's colour switch; in an
        /// editor with no craft loaded the tab offers Refresh.
        /// </summary>
        [Fact]
        public void WithoutAColourTableTheCraftsColourSwitchIsListed()
        {
            File.Delete(Path.Combine(folder, "GameData/Sample/Colours.cfg"));
            NewGameSession();
            Open("editor", true);
            Run("click Colour");
            Assert.Equal(new[] { "Original (reset)", "Dark Red", "Sky Blue", "Olive" },
                Game.Window.Where(c => c.kind == "button").Take(4).Select(c => c.text));
            Run("scene editor", "button", "click Colour");
            Assert.Contains(Game.Window, c => c.text == "Refresh");
        }

        /// <summary>
        /// Five hex digits stay in the field and leave the colour white; 5 is clamped to 1, and a
        /// lone minus stays as text while the metallic keeps 1.
        /// </summary>
        [Fact]
        public void TypedTextIsKeptUntilItParsesAndNumbersAreClamped()
        {
            Open("editor", true);
            Run("click Colour", "click Create colour preset +");
            int hex = At("#") + 1;
            Run("type " + hex + " #12345", "frames 1");
            Assert.Equal("#12345", Text(hex));
            Assert.Equal(Color.white, Col(1));

            Run("click Finish", "click Create finish preset +");
            int metal = At("Metal") + 2;
            Run("type " + metal + " 5");
            Assert.Equal(1f, Mat(1, "_Metallic"));
            Run("type " + metal + " -", "frames 1");
            Assert.Equal("-", Text(metal));
            Assert.Equal(1f, Mat(1, "_Metallic"));
        }

        /// <summary>
        /// Without a presets file the window lists My preset; with a file whose entry has an
        /// unparsable metal, Odd still loads, its metal read as 0 and smoothness 0.5, and My preset
        /// is gone.
        /// </summary>
        [Fact]
        public void PresetsFileMissingOrMalformed()
        {
            Open("editor", true);
            Run("click Create finish preset +", "click Save");
            File.Delete(PresetsFile);
            NewGameSession();
            Open("editor", true);
            Assert.Contains(Game.Window, c => c.text == "My preset");

            File.WriteAllText(PresetsFile, "RFS_PRESET\n{\n\tname = Odd\n\ttype = finish\n\tmetal = shiny\n\tsmooth = 0.5\n}\n");
            NewGameSession();
            Open("editor", true);
            Assert.DoesNotContain(Game.Window, c => c.text == "My preset");
            Run("click Odd");
            Assert.Equal(new[] { 0f, 0.5f }, new[] { Mat(1, "_Metallic"), Mat(1, "_Glossiness") });
        }
    }
}
