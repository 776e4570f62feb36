// Stand-in for the game's classes that the mod uses: the gameplay atlas and the player's hair.
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;

namespace Celeste
{
    public static class GFX
    {
        public static Atlas Game;
    }

    public class PlayerSprite
    {
        public bool HasHair = true;
        // The folder of the skin's textures in GFX.Game, for example "characters/velvomex/Miyabi".
        public string Skin;
    }

    public class PlayerHair
    {
        public PlayerSprite Sprite;
        public List<Vector2> Nodes = new List<Vector2>();
        public float Alpha = 1f;

        public MTexture GetHairTexture(int index)
        {
            return On.Celeste.PlayerHair.GetHairTextureHooks.Build<On.Celeste.PlayerHair.orig_GetHairTexture>(
                (self, i) => GFX.Game[self.Sprite.Skin + (i == 0 ? "/bangs00" : "/hair00")],
                (hook, orig) => (self, i) => hook(orig, self, i))(this, index);
        }

        // The hair gets smaller toward its end.
        public Vector2 GetHairScale(int index)
        {
            return Vector2.One * (1f - 0.1f * index);
        }

        // The nodes are drawn from the end of the hair to the bangs, so the bangs lie on top.
        public void Render()
        {
            On.Celeste.PlayerHair.RenderHooks.Build<On.Celeste.PlayerHair.orig_Render>(self =>
            {
                for (int i = self.Nodes.Count - 1; i >= 0; i--)
                    self.GetHairTexture(i).Draw(self.Nodes[i], Vector2.Zero, Color.White * self.Alpha, self.GetHairScale(i));
            }, (hook, orig) => self => hook(orig, self))(this);
        }
    }
}
