// The start: does Everest's part for the mod and no more. Its arguments are the SkinModHelperPlus
// general skins to turn on. It renders one frame with the mod loaded and one after it is unloaded.
using Celeste;
using Celeste.Mod;
using Celeste.Mod.MiyabiLongEars;
using Celeste.Mod.SkinModHelperPlus;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.IO;

const string Miyabi = "characters/velvomex/Miyabi";
GFX.Game = new Atlas(Path.Combine(AppContext.BaseDirectory, "Graphics", "Atlases", "Gameplay"));
SkinModHelperPlusModule.EnabledGeneralSkins.UnionWith(args);
HairConfig.Skins[Miyabi] = new HairConfig { BangsOrigin = new Vector2(4f, 6f) };
Everest.Register(new SkinModHelperPlusModule());
LongEarsModule module = new LongEarsModule();
Everest.Register(module);
RenderFrame("With the mod loaded:");
Everest.Unregister(module);
RenderFrame("After the mod is unloaded:");

static void RenderFrame(string title)
{
    Console.WriteLine(title);
    PlayerHair hair = new PlayerHair { Sprite = new PlayerSprite { Skin = Miyabi } };
    hair.Nodes.AddRange(new[] { new Vector2(160f, 90f), new Vector2(159f, 93f), new Vector2(158f, 96f) });
    hair.Render();
    new Image { Texture = GFX.Game[Miyabi + "/bangs00"] }.Render();
    foreach (var draw in MTexture.Draws)
        Console.WriteLine($"  {draw.Path} at {draw.Position}, origin {draw.Origin}, colour {draw.Color}, scale {draw.Scale}");
    MTexture.Draws.Clear();
}
