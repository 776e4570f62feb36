// Stand-in for the SkinModHelperPlus mod: its module, the general skins the player turned on in
// its menu, and the hair config of each skin.
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.SkinModHelperPlus
{
    public class SkinModHelperPlusModule : EverestModule
    {
        // The general skins the player turned on; the host sets them as the player would.
        public static readonly HashSet<string> EnabledGeneralSkins = new HashSet<string>();

        public SkinModHelperPlusModule()
        {
            Metadata = new EverestModuleMetadata { Name = "SkinModHelperPlus" };
        }

        public override void Load()
        {
        }

        public override void Unload()
        {
        }

        public static List<SkinModHelperConfig> GetEnabledGeneralSkins()
        {
            return EnabledGeneralSkins.Select(name => new SkinModHelperConfig { SkinName = name }).ToList();
        }
    }

    public class SkinModHelperConfig
    {
        public string SkinName;
    }

    public class HairConfig
    {
        // The hair config of each skin, by the folder of its textures.
        public static readonly Dictionary<string, HairConfig> Skins = new Dictionary<string, HairConfig>();

        public Vector2 BangsOrigin;

        public static HairConfig For(PlayerHair hair)
        {
            return Skins.GetValueOrDefault(hair.Sprite.Skin);
        }
    }
}
