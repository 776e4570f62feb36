// Stand-in for the Monocle engine: textures, the atlas that holds them and images. Draw stands in
// for the renderer and only records what is drawn.
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.IO;

namespace Monocle
{
    public class MTexture
    {
        public static readonly List<(string Path, Vector2 Position, Vector2 Origin, Color Color, Vector2 Scale)> Draws =
            new List<(string Path, Vector2 Position, Vector2 Origin, Color Color, Vector2 Scale)>();

        public MTexture(string atlasPath)
        {
            AtlasPath = atlasPath;
        }

        public string AtlasPath { get; }

        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale)
        {
            Draws.Add((AtlasPath, position, origin, color, scale));
        }
    }

    public class Atlas
    {
        public readonly Dictionary<string, MTexture> Textures = new Dictionary<string, MTexture>();

        // Each .png below the folder is one texture, named by its path there without the extension.
        public Atlas(string folder)
        {
            foreach (string file in Directory.EnumerateFiles(folder, "*.png", SearchOption.AllDirectories))
            {
                string path = Path.ChangeExtension(Path.GetRelativePath(folder, file), null).Replace('\\', '/');
                Textures[path] = new MTexture(path);
            }
        }

        public MTexture this[string path] => Textures[path];

        public bool Has(string path)
        {
            return Textures.ContainsKey(path);
        }
    }

    public class Image
    {
        public MTexture Texture { get; set; }

        public void Render()
        {
            On.Monocle.Image.RenderHooks.Build<On.Monocle.Image.orig_Render>(
                self => self.Texture.Draw(Vector2.Zero, Vector2.Zero, Color.White, Vector2.One),
                (hook, orig) => self => hook(orig, self))(this);
        }
    }
}
