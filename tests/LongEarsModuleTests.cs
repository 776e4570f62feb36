/*
 * Tests the long-ears module against SkinModHelperPlus and the game's hair and image drawing: each
 * test renders hair or images and reads back the atlas paths recorded in MTexture.Draws. The
 * constructor enables the toggle skin and registers the module, and Dispose unregisters it, so
 * tests that unregister partway through register again before ending. Skin choices change through
 * SetSkins, which waits out the module's polling. Textures added to the static atlas stay there
 * for later tests.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.MiyabiLongEars;
using Celeste.Mod.SkinModHelperPlus;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace MiyabiLongEars.Tests
{
    // The module keeps its look-ups in static fields, so SkinModHelperPlus is registered once,
    // before the module first asks, and every test loads the module as Everest does.
    public class LongEarsModuleTests : IDisposable
    {
        private const string Miyabi = "characters/velvomex/Miyabi";
        /// <summary>
        /// The module matches this name against the enabled skins case-sensitively; the toggle test
        /// shows a lowercased copy does not count.
        /// </summary>
        private const string Toggle = "velvomex_Miyabi_LongEars";
        private readonly LongEarsModule module = new LongEarsModule();

        static LongEarsModuleTests()
        {
            GFX.Game = new Atlas(Path.Combine(AppContext.BaseDirectory, "Graphics", "Atlases", "Gameplay"));
            // Miyabi's bangs origin (4, 6) is what the accessory test expects the accessory to be
            // drawn around; a skin without an entry gets (5, 5).
            HairConfig.Skins[Miyabi] = new HairConfig { BangsOrigin = new Vector2(4f, 6f) };
            Everest.Register(new SkinModHelperPlusModule());
        }

        public LongEarsModuleTests()
        {
            // When the toggle is already the only enabled skin, SetSkins returns at once, so most
            // tests pay no polling delay.
            SetSkins(Toggle);
            Everest.Register(module);
            MTexture.Draws.Clear();
        }

        public void Dispose()
        {
            Everest.Unregister(module);
        }

        // The module asks SkinModHelperPlus at most every 250 ms, so a change waits that long.
        private static void SetSkins(params string[] skins)
        {
            // An equal set needs no wait, so the sleep is skipped; order and duplicates don't
            // matter to SetEquals.
            if (SkinModHelperPlusModule.EnabledGeneralSkins.SetEquals(skins))
                return;
            SkinModHelperPlusModule.EnabledGeneralSkins.Clear();
            SkinModHelperPlusModule.EnabledGeneralSkins.UnionWith(skins);
            Thread.Sleep(300);
        }

        private static PlayerHair Hair(string skin, float alpha = 1f)
        {
            PlayerHair hair = new PlayerHair { Sprite = new PlayerSprite { Skin = skin }, Alpha = alpha };
            // Node 0 at (10, 20) is where the accessory test expects the accessory to be drawn.
            hair.Nodes.AddRange(new[] { new Vector2(10f, 20f), new Vector2(11f, 23f) });
            return hair;
        }

        // Adds a skin's bangs and hair to the atlas, and the given versions of its bangs.
        private static void AddSkin(string skin, params string[] bangsVersions)
        {
            // For example, AddSkin(s, "LongEars/") registers s/LongEars/bangs00, s/bangs00 and
            // s/hair00; with no versions, only the last two.
            foreach (string name in bangsVersions.Append("").Select(version => version + "bangs00").Append("hair00"))
                GFX.Game.Textures[skin + "/" + name] = new MTexture(skin + "/" + name);
        }

        private static string[] DrawnPaths()
        {
            // Reading clears the log, so each assertion sees only the draws since the previous
            // call.
            string[] paths = MTexture.Draws.Select(draw => draw.Path).ToArray();
            MTexture.Draws.Clear();
            return paths;
        }

        [Fact]
        public void LoadSwapsTheBangsAndUnloadGivesBackTheOriginal()
        {
            PlayerHair hair = Hair(Miyabi);
            hair.Render();
            Assert.Contains(Miyabi + "/LongEars/bangs00", DrawnPaths());

            // Dispose unregisters as well, so the module is registered again at the end.
            Everest.Unregister(module);
            hair.Render();
            string[] paths = DrawnPaths();
            Assert.Contains(Miyabi + "/bangs00", paths);
            Assert.DoesNotContain(paths, path => path.Contains("LongEars") || path.Contains("Accessory"));
            Everest.Register(module);
        }

        [Fact]
        public void TheToggleFollowsThePlayersChoiceExactly()
        {
            PlayerHair hair = Hair(Miyabi);
            SetSkins("SomeOtherSkin");
            Assert.Equal(Miyabi + "/bangs00", hair.GetHairTexture(0).AtlasPath);
            SetSkins("SomeOtherSkin", Toggle);
            Assert.Equal(Miyabi + "/LongEars/bangs00", hair.GetHairTexture(0).AtlasPath);
            // A lowercased toggle on its own counts as no toggle.
            SetSkins(Toggle.ToLowerInvariant());
            Assert.Equal(Miyabi + "/bangs00", hair.GetHairTexture(0).AtlasPath);
        }

        [Fact]
        public void OnlyTheBangsOfTheVelvomexPackWithALongEarsVersionAreSwapped()
        {
            // A long-ears hair texture exists, yet hair index 1 keeps the original below: only the
            // bangs are swapped.
            GFX.Game.Textures[Miyabi + "/LongEars/hair00"] = new MTexture(Miyabi + "/LongEars/hair00");
            // characters/player has long-ears bangs but lies outside characters/velvomex, and
            // Short has none, so neither is swapped.
            AddSkin("characters/player", "LongEars/");
            AddSkin("characters/velvomex/Short");

            Assert.Equal(Miyabi + "/LongEars/bangs00", Hair(Miyabi).GetHairTexture(0).AtlasPath);
            Assert.Equal(Miyabi + "/hair00", Hair(Miyabi).GetHairTexture(1).AtlasPath);
            Assert.Equal("characters/player/bangs00", Hair("characters/player").GetHairTexture(0).AtlasPath);
            Assert.Equal("characters/velvomex/Short/bangs00", Hair("characters/velvomex/Short").GetHairTexture(0).AtlasPath);
        }

        [Fact]
        public void AnImageIsDrawnWithItsLongEarsTextureForThatRenderOnly()
        {
            MTexture bangs = GFX.Game[Miyabi + "/bangs00"];
            Image image = new Image { Texture = bangs };
            image.Render();
            Assert.Equal(new[] { Miyabi + "/LongEars/bangs00" }, DrawnPaths());
            // The swap lasts only for the draw; the image's Texture is restored afterwards.
            Assert.Same(bangs, image.Texture);

            // A hook added before the module's runs inside it, where the drawing happens.
            On.Monocle.Image.hook_Render failing = (orig, self) => throw new InvalidOperationException();
            // Registering again after adding the failing hook puts the module's hook outside it.
            Everest.Unregister(module);
            On.Monocle.Image.Render += failing;
            Everest.Register(module);
            try
            {
                Assert.Throws<InvalidOperationException>(() => image.Render());
                // The original texture comes back even though the inner render threw.
                Assert.Same(bangs, image.Texture);
            }
            finally
            {
                // Removing the hook keeps it from throwing in later tests.
                On.Monocle.Image.Render -= failing;
            }
        }

        [Fact]
        public void TheAccessoryIsDrawnOnTheBangsWhenTheSkinHasOne()
        {
            PlayerHair hair = Hair(Miyabi, 0.5f);
            hair.Render();
            var accessory = MTexture.Draws.Last();
            // The accessory is the last draw: at node 0, around the bangs origin from HairConfig,
            // tinted by the hair alpha of 0.5 and scaled like the bangs.
            Assert.Equal((Miyabi + "/LongEars/Accessory/bangs00", hair.Nodes[0], new Vector2(4f, 6f), Color.White * 0.5f, hair.GetHairScale(0)), accessory);

            // With the toggle off, the accessory comes from the skin's own Accessory folder.
            SetSkins();
            hair.Render();
            Assert.Equal(Miyabi + "/Accessory/bangs00", DrawnPaths().Last());

            AddSkin("characters/velvomex/cloneplayable", "Accessory/");
            Hair("characters/velvomex/cloneplayable").Render();
            // cloneplayable has no HairConfig entry, so its accessory uses origin (5, 5).
            Assert.Equal(new Vector2(5f, 5f), MTexture.Draws.Last().Origin);
            MTexture.Draws.Clear();

            AddSkin("characters/velvomex/Short");
            // No nodes, zero alpha, or no accessory texture each mean that no accessory is drawn.
            PlayerHair noNodes = Hair(Miyabi);
            noNodes.Nodes.Clear();
            noNodes.Render();
            Hair(Miyabi, 0f).Render();
            Hair("characters/velvomex/Short").Render();
            Assert.DoesNotContain(DrawnPaths(), path => path.Contains("Accessory"));
        }

        [Fact]
        public void UnloadForgetsTexturesThatWereMissing()
        {
            const string Late = "characters/velvomex/MiyabiLate";
            AddSkin(Late, "LongEars/");
            PlayerHair hair = Hair(Late);
            Image image = new Image { Texture = GFX.Game[Late + "/hair00"] };
            // At this point Late has no accessory and no long-ears hair, so these renders find
            // both missing.
            hair.Render();
            image.Render();
            AddSkin(Late, "LongEars/Accessory/");
            GFX.Game.Textures[Late + "/LongEars/hair00"] = new MTexture(Late + "/LongEars/hair00");
            // Called only to clear the log.
            DrawnPaths();

            // Reloading drops the remembered misses, so the textures added since are now found.
            Everest.Unregister(module);
            Everest.Register(module);
            hair.Render();
            image.Render();
            string[] paths = DrawnPaths();
            Assert.Contains(Late + "/LongEars/Accessory/bangs00", paths);
            // The image swap covers any texture with a long-ears version, hair included, unlike
            // the hair's own index 1.
            Assert.Contains(Late + "/LongEars/hair00", paths);
        }
    }
}
