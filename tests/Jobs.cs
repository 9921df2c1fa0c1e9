/*
 * Runs the plug-in through whole user jobs: each test feeds the host a script of commands (scene,
 * craft, button, click, hover, key, type, drag, screen, mouse, frames, save, rebuild, modify) in
 * order, then reads part switches, material values, colours, the recorded window and the log.
 * Parts are indexed on the sample craft: 0 is the tank with _Metal, _Smoothness and _Detail, 1 and
 * 2 the wings with _Metallic and _Glossiness, and 3 the fairing.
 */
using System.IO;
using System.Linq;
using GameHost;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>One test a job, through the plug-in as the host starts it.</summary>
    public class Jobs : Session
    {
        /// <summary>
        /// SetFinish's three values land in the tank's _Metal, _Smoothness and _Detail, with 1.1
        /// kept above 1, while the wing and fairing keep their craft values 0.1 and 0.2; the
        /// fairing's materials hold both namings, so its own SetFinish writes 0.9 and 0.8 to each
        /// pair.
        /// </summary>
        [Fact]
        public void CustomModuleWritesBothNamingsOnItsOwnPartOnly()
        {
            Run("scene editor", "craft Ships/Sample.craft");
            Custom(0).SetFinish(0.7f, 0.6f, 1.1f);
            Custom(0).SetColour(Color.black);
            Assert.Equal(new[] { 0.7f, 0.6f, 1.1f }, new[] { Mat(0, "_Metal"), Mat(0, "_Smoothness"), Mat(0, "_Detail") });
            Assert.Equal(Color.black, Col(0));
            // the wings and the fairing are attached below the tank
            Assert.Equal(new[] { 0.1f, 0.2f }, new[] { Mat(1, "_Metallic"), Mat(3, "_Metal") });
            Assert.Equal(Color.white, Col(1));
            Custom(3).SetFinish(0.9f, 0.8f, 1f);
            Assert.Equal(new[] { 0.9f, 0.8f, 0.9f, 0.8f }, new[] { Mat(3, "_Metal"), Mat(3, "_Smoothness"), Mat(3, "_Metallic"), Mat(3, "_Glossiness") });
        }

        /// <summary>
        /// The launcher button is added once, with the white texture, for both editors and flight;
        /// one press shows the five tabs, a second leaves no controls recorded, and a scene change
        /// brings a new button.
        /// </summary>
        [Fact]
        public void J1_ToolbarButtonOpensAndClosesTheWindow()
        {
            Run("scene editor");
            ApplicationLauncherButton button = Assert.Single(ApplicationLauncher.Instance.buttons);
            Assert.Same(Texture2D.whiteTexture, button.texture);
            Assert.Equal(ApplicationLauncher.AppScenes.VAB | ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.FLIGHT, button.scenes);
            Run("button");
            Assert.Equal(new[] { "Finish", "Colour", "Metals", "Whole vessel", "Spot brush" },
                Game.Window.Where(c => c.kind == "toolbar").Select(c => c.text));
            Run("button");
            Assert.Empty(Game.Window);
            Run("scene flight");
            Assert.NotSame(button, Assert.Single(ApplicationLauncher.Instance.buttons));
        }

        /// <summary>
        /// Opened with true, a premade finish click paints at once, each part under its own naming
        /// (tank _Metal 0.9, wing _Metallic 0.9 and _Glossiness 1); opened with false, Matte waits
        /// until P over wing 1, which paints two parts and leaves the tank at Default.
        /// </summary>
        [Fact]
        public void J2_PremadeFinishPaintsTheVesselOrTheBrushedParts()
        {
            Open("editor", true);
            Run("click Chrome (Mirror)");
            Assert.Equal("Chrome", Switch(0, "rfsFinish"));
            Assert.Equal(0.9f, Mat(0, "_Metal"));
            Assert.Equal(new[] { 0.9f, 1f }, new[] { Mat(1, "_Metallic"), Mat(1, "_Glossiness") });
            Assert.Contains("Vessel: 'Chrome' -> 4 parts", Out);

            Open("flight", false);
            Run("click Matte", "hover 1", "key P");
            Assert.Equal(new[] { 0.1f, 0f }, new[] { Mat(2, "_Metallic"), Mat(2, "_Glossiness") });
            Assert.Equal("Default", Switch(0, "rfsFinish"));
            Assert.Contains("Spot: 'Matte' -> 2 parts", Out);
        }

        /// <summary>
        /// Auto returns the switch to Default; with Spot brush on, clicking Reforged (Default)
        /// leaves Chrome in place until P is pressed over the tank.
        /// </summary>
        [Fact]
        public void J3_DefaultFinishResetsEverySwitchOrArmsTheBrush()
        {
            Open("editor", true);
            Run("click Chrome (Mirror)", "click Auto / reset finish to default");
            Assert.Equal("Default", Switch(0, "rfsFinish"));
            Assert.Contains("Auto: 1 parts", Out);

            Run("click Chrome (Mirror)", "click Spot brush", "click Reforged (Default)");
            Assert.Equal("Chrome", Switch(0, "rfsFinish"));
            Run("hover 0", "key P");
            Assert.Equal("Default", Switch(0, "rfsFinish"));
        }

        /// <summary>
        /// A swatch sets SimpleRepaint, clears the rfsColored flag that SetColour left, and loads
        /// the picker: #781414 is 120, 20, 20, which over 255 gives 0.47, 0.078, 0.078.
        /// </summary>
        [Fact]
        public void J4_RepaintColourSwitchesTheColourAndLoadsThePicker()
        {
            Open("editor", true);
            Custom(0).SetColour(Color.black);
            Run("click Colour", "click Create colour preset +");
            Assert.Equal(new[] { "Original (reset)", "Dark Red", "Sky Blue", "Olive" },
                Game.Window.Where(c => c.kind == "button").Take(4).Select(c => c.text));
            Run("click Dark Red");
            Assert.Equal("rfs_dark_red", Switch(0, "SimpleRepaint"));
            Assert.False(Custom(0).rfsColored);
            Near(new Color(0.47f, 0.078f, 0.078f), Col(0));
            Assert.Equal("#781414", Text(At("#") + 1));
        }

        /// <summary>
        /// Reset All puts both switches on their stock names and the wing back to white with
        /// glossiness 0.3; the armed spot reset then undoes Gold on the fairing only, the wing
        /// keeping metallic 1.
        /// </summary>
        [Fact]
        public void J5_ResetsGoBackToStockAndTheOriginalColour()
        {
            Open("editor", true);
            Run("click Colour", "click Dark Red");
            Custom(1).SetColour(Color.black);
            Run("click Reset All to Original");
            Assert.Equal(new[] { "Stock", "SR_Original" }, new[] { Switch(0, "rfsFinish"), Switch(0, "SimpleRepaint") });
            Assert.Equal(Color.white, Col(1));
            Assert.Equal(0.3f, Mat(1, "_Glossiness"));
            Assert.Contains("Reset 5 parts to stock", Out);

            Run("click Metals", "click Gold", "click Spot brush", "click Reset to stock (no shine)");
            Assert.Equal(1f, Mat(3, "_Metal"));
            Run("hover 3", "key P");
            Assert.Equal(new[] { 0f, 0.3f }, new[] { Mat(3, "_Metal"), Mat(3, "_Smoothness") });
            Assert.Equal(Color.white, Col(3));
            Assert.Equal(1f, Mat(1, "_Metallic"));
        }

        /// <summary>
        /// Typed values preview at once on the wing; Apply copies them to the tank with its switch
        /// left at Default, and Reset takes the wing to 0 and 0, not back to Chrome.
        /// </summary>
        [Fact]
        public void J6_CustomFinishBuilderPreviewsAppliesAndResets()
        {
            Open("editor", true);
            Run("click Chrome (Mirror)", "click Create finish preset +");
            Run("type " + (At("Metal") + 1) + " 0.6");
            Assert.Equal(0.6f, Mat(1, "_Metallic"));
            Run("type " + (At("Shine") + 2) + " 0.8", "click Apply");
            Assert.Equal("Default", Switch(0, "rfsFinish"));
            Assert.Equal(new[] { 0.6f, 0.8f }, new[] { Mat(0, "_Metal"), Mat(0, "_Smoothness") });
            Run("click Reset");
            Assert.Equal(new[] { 0f, 0f }, new[] { Mat(1, "_Metallic"), Mat(1, "_Glossiness") });
        }

        /// <summary>
        /// #336699 is 51, 102, 153, or 0.2, 0.4, 0.6. #804040 is what hue 0, saturation 0.5, value
        /// 0.5 yields: V×255 ≈ 128 (0x80), V(1−S)×255 ≈ 64 (0x40). Brightness 2 scales each channel
        /// past 1: 255/255 gives 2 and 64/255 gives 128/255.
        /// </summary>
        [Fact]
        public void J7_CustomColourBuilderKeepsItsControlsInStep()
        {
            Open("editor", true);
            Run("click Colour", "click Dark Red", "click Create colour preset +");
            int hex = At("#") + 1;
            Run("type " + hex + " #336699");
            Assert.Equal(new[] { "51", "102", "153" }, new[] { Text(At("R") + 2), Text(At("G") + 2), Text(At("B") + 2) });
            Near(new Color(0.2f, 0.4f, 0.6f), Col(1));
            Run("drag " + (hex + 1) + " 0.5 0.5", "drag " + (hex + 2) + " 0 0.5", "frames 1");
            Assert.Equal("#804040", Text(hex));
            Run("type " + (At("R") + 2) + " 255", "frames 1");
            Assert.Equal("#FF4040", Text(hex));
            Run("type " + (At("Brightness") + 1) + " 2", "click Apply");
            Assert.Equal("SR_Original", Switch(0, "SimpleRepaint"));
            Near(new Color(2f, 128 / 255f, 128 / 255f), Col(0));
            Assert.Equal(0.4f, Mat(0, "_Smoothness"));
            // a swatch loads the picker at brightness 1, and the next frame keeps it there
            Run("click Dark Red", "frames 1");
            Near(new Color(0.47f, 0.078f, 0.078f), Col(0));
            Run("click Reset");
            Assert.Equal(Color.white, Col(1));
        }

        /// <summary>
        /// The green frame is sampled at its centre and paints the vessel except wing 1, the
        /// hovered part; in spot mode a pick only loads the picker, putting brightness back to
        /// 1.00, and nothing is painted until P over part 2.
        /// </summary>
        [Fact]
        public void J8_EyedropperPaintsThePickedColourButNotOnTheClickedPart()
        {
            Open("editor", true);
            Run("click Colour", "click Create colour preset +", "click pick", "screen 00FF00", "hover 1", "mouse 320 240");
            Assert.Equal(new Color(0f, 1f, 0f), Col(2));
            Assert.Equal(Color.white, Col(1));
            Assert.Contains("Picked #00FF00 -> painted vessel (kept: Aero Wing)", Out);

            Run("click Spot brush", "type " + (At("Brightness") + 1) + " 2", "click pick", "screen 0000FF", "mouse 1 1", "frames 1");
            Assert.Equal(new Color(0f, 1f, 0f), Col(2));
            Assert.Equal("1.00", Text(At("Brightness") + 2));
            Run("hover 2", "key P");
            Assert.Equal(new Color(0f, 0f, 1f), Col(2));
            Assert.Equal(Color.white, Col(1));
        }

        /// <summary>
        /// A save with a blank name is stored as Finish. In a new session Shiny applies its 0.7 to
        /// the wing, and x removes it from both the file and the window.
        /// </summary>
        [Fact]
        public void J9_PresetsAreSavedLoadedAppliedAndDeleted()
        {
            Open("editor", true);
            Run("click Create finish preset +");
            Run("type " + (At("Metal") + 1) + " 0.7", "type " + (At("Shine") + 3) + " Shiny", "click Save", "frames 1");
            Run("type " + (At("Shine") + 3) + " ", "click Save");
            Assert.Contains("name = Shiny", File.ReadAllText(PresetsFile));
            Assert.Contains("name = Finish", File.ReadAllText(PresetsFile));

            NewGameSession();
            Open("flight", true);
            Run("click Shiny");
            Assert.Equal(0.7f, Mat(1, "_Metallic"));
            Run("click x", "frames 1");
            Assert.DoesNotContain("Shiny", File.ReadAllText(PresetsFile));
            Assert.DoesNotContain(Game.Window, c => c.text == "Shiny");
        }

        /// <summary>
        /// One Gold click writes both the finish and the gold colour, 212, 175, 55 over 255, while
        /// the switches read Default and SR_Original even after Dark Red.
        /// </summary>
        [Fact]
        public void J10_MetalPaintsItsFinishAndColourTogether()
        {
            Open("editor", true);
            Run("click Colour", "click Dark Red", "click Metals", "click Gold");
            Assert.Equal(new[] { "Default", "SR_Original" }, new[] { Switch(0, "rfsFinish"), Switch(0, "SimpleRepaint") });
            Assert.Equal(new[] { 1f, 0.6901961f, 1f }, new[] { Mat(0, "_Metal"), Mat(0, "_Smoothness"), Mat(1, "_Metallic") });
            Near(new Color(212 / 255f, 175 / 255f, 55 / 255f), Col(1));
        }

        /// <summary>
        /// The saved craft restores metal 0.6 and blue. In flight the rebuilt fairing stays white
        /// through five frames until a modify; in the editor it is blue again within four frames.
        /// </summary>
        [Fact]
        public void J11_SavedLookComesBackOnLoadAndAfterAFairingRebuild()
        {
            Open("editor", true);
            Run("click Chrome (Mirror)", "click Create finish preset +");
            Run("type " + (At("Metal") + 1) + " 0.6", "click Colour", "click Dark Red", "click Create colour preset +");
            Run("type " + (At("#") + 1) + " #0000FF");
            Run("save Ships/Saved.craft");

            Run("scene flight", "craft Ships/Saved.craft");
            Assert.Equal(new[] { "Default", "SR_Original" }, new[] { Switch(0, "rfsFinish"), Switch(0, "SimpleRepaint") });
            Assert.Equal(0.6f, Mat(0, "_Metal"));
            Assert.Equal(new Color(0f, 0f, 1f), Col(0));
            Run("rebuild 3", "frames 5");
            Assert.Equal(Color.white, Col(3));
            Run("modify");
            Assert.Equal(new Color(0f, 0f, 1f), Col(3));

            Run("scene editor", "craft Ships/Saved.craft", "rebuild 3", "frames 4");
            Assert.Equal(new Color(0f, 0f, 1f), Col(3));
        }
    }
}
