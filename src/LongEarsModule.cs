/*
 * Swaps player textures for "long ears" versions while a SkinModHelperPlus skin toggle is on, and
 * draws an accessory over the bangs. The hair texture hook and the Image.Render hook both ask
 * IsLongEarsOn, which reads the toggle through reflection at most every 250 ms. They then ask
 * LongTextureFor to map an atlas path to a texture of the same name in a sibling LongEars folder.
 * The PlayerHair.Render hook draws an Accessory-folder texture found next to the current bangs
 * texture after the normal hair, using a bangs origin read by reflection, and it does not check
 * the toggle. Load subscribes the three hooks; Unload removes them and clears both path caches.
 */
using Celeste;
using Celeste.Mod;
using MonoMod.RuntimeDetour;
using Monocle;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Celeste.Mod.MiyabiLongEars
{
    public class LongEarsModule : EverestModule
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed module.
        /// </summary>
        public static LongEarsModule Instance { get; private set; }

        // cache of "long ears" texture per original texture (null = no mapping)
        private static readonly Dictionary<string, MTexture> cache = new Dictionary<string, MTexture>();
        // cache of accessory texture per bangs texture (null = no accessory)
        private static readonly Dictionary<string, MTexture> accessoryCache = new Dictionary<string, MTexture>();

        private const string SkinToggleName = "velvomex_Miyabi_LongEars";
        private const string PathMustContain = "/velvomex/";   // texture must come from this skin pack
        private const string LongEarsFolder = "LongEars/";    // long-ears texture folder
        private const string AccessoryFolder = "Accessory/";  // accessory texture folder
        private const string LogTag = "MiyabiLongEars";
        /// <summary>
        /// Each flag makes its warning appear once per session; Unload does not reset them.
        /// </summary>
        private static bool smhMissingLogged, toggleFailedLogged, renderFailedLogged;

        public LongEarsModule()
        {
            Instance = this;
        }

        public override void Load()
        {
            On.Celeste.PlayerHair.GetHairTexture += HairTextureHook;
            On.Monocle.Image.Render += ImageRenderHook;
            On.Celeste.PlayerHair.Render += HairRenderHook;
        }

        public override void Unload()
        {
            On.Celeste.PlayerHair.GetHairTexture -= HairTextureHook;
            On.Monocle.Image.Render -= ImageRenderHook;
            On.Celeste.PlayerHair.Render -= HairRenderHook;
            cache.Clear();
            accessoryCache.Clear();
        }

        // --- Lookup the SkinModHelperPlus toggle state (reflection, no hard reference) ---
        private static Type[] smhTypes;

        /// <summary>
        /// The type array is cached only after the SkinModHelperPlus assembly is found. When the
        /// module is absent, an empty array is returned uncached, so later calls search again but
        /// warn only once. If some types fail to load, only the loadable ones are kept.
        /// </summary>
        private static Type[] GetSmhTypes()
        {
            if (smhTypes != null)
                return smhTypes;

            EverestModule smhModule = Everest.Modules.FirstOrDefault(
                m => m.Metadata?.Name == "SkinModHelperPlus");
            if (smhModule == null)
            {
                if (!smhMissingLogged)
                {
                    smhMissingLogged = true;
                    Logger.Log(LogLevel.Warn, LogTag, "SkinModHelperPlus module not found");
                }
                return Type.EmptyTypes;
            }

            Assembly smhAssembly = smhModule.GetType().Assembly;
            try { smhTypes = smhAssembly.GetTypes(); }
            catch (ReflectionTypeLoadException rtle) { smhTypes = rtle.Types.Where(t => t != null).ToArray(); }
            return smhTypes;
        }

        private static MethodInfo getEnabledMethod;
        private static bool lookupTried;

        /// <summary>
        /// Takes the first type that has a static, parameterless GetEnabledGeneralSkins of any
        /// visibility. Types whose inspection throws are skipped.
        /// </summary>
        private static void FindSmhMethod()
        {
            foreach (Type type in GetSmhTypes())
            {
                try
                {
                    MethodInfo method = type.GetMethod("GetEnabledGeneralSkins",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                        null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        getEnabledMethod = method;
                        return;
                    }
                }
                catch (Exception)
                {
                    // type could not be inspected, skip
                }
            }
            // A non-null smhTypes means the assembly was found but no type had the method; the
            // missing-module case has already logged its own warning.
            if (smhTypes != null)
                Logger.Log(LogLevel.Warn, LogTag, "Could not find GetEnabledGeneralSkins in SkinModHelperPlus; the Long Ears toggle will not work");
        }

        /// <summary>
        /// Reads a SkinName field first and falls back to a property of that name. A missing member
        /// or a non-string value gives null, which never equals the toggle name.
        /// </summary>
        private static string SkinNameOf(object cfg)
        {
            if (cfg == null) return null;
            Type t = cfg.GetType();
            object value = t.GetField("SkinName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(cfg);
            if (value == null)
                value = t.GetProperty("SkinName", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(cfg);
            return value as string;
        }

        private static bool lastState;
        private static long nextCheck;

        private static bool IsLongEarsOn()
        {
            // the answer only changes when the player toggles, so there is no need to
            // reflect on every call, at most 4 times a second
            long now = Environment.TickCount64;
            // For example, a check at tick 1000 sets nextCheck to 1250, and every call before 1250
            // returns the cached lastState without reflecting.
            if (now < nextCheck)
                return lastState;
            nextCheck = now + 250;

            bool result = false;
            try
            {
                // The method search runs only once per session, so if it finds nothing, the toggle
                // reads as off until restart.
                if (!lookupTried)
                {
                    lookupTried = true;
                    FindSmhMethod();
                }
                if (getEnabledMethod != null)
                {
                    object res = getEnabledMethod.Invoke(null, null);
                    // The result only needs to be enumerable; the toggle counts as on when any
                    // entry's skin name matches exactly.
                    if (res is System.Collections.IEnumerable list)
                    {
                        foreach (object cfg in list)
                        {
                            if (SkinNameOf(cfg) == SkinToggleName)
                            {
                                result = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception leaves result false, so a failing check turns long ears off rather
                // than keeping the old state.
                if (!toggleFailedLogged)
                {
                    toggleFailedLogged = true;
                    Logger.Log(LogLevel.Warn, LogTag, "Toggle check failed: " + e.Message);
                }
            }
            lastState = result;
            return result;
        }

        // the long ears texture sits in a LongEars folder next to the original, with the same file name
        private static MTexture LongTextureFor(MTexture tex)
        {
            // Results are keyed by atlas path, and misses are stored as null, so GFX.Game.Has runs
            // once per path. A null or empty path returns null without being cached.
            string path = tex?.AtlasPath;
            if (string.IsNullOrEmpty(path)) return null;

            if (cache.TryGetValue(path, out MTexture cached)) return cached;

            MTexture result = null;
            // Paths already inside a LongEars folder are not mapped again, so a swapped texture is
            // never nested into LongEars/LongEars.
            if (path.Contains(PathMustContain) && !path.Contains("/" + LongEarsFolder))
            {
                // A path containing "/velvomex/" always has a slash, so the insert point is always
                // right after a folder name.
                int slash = path.LastIndexOf('/');
                // For example, "characters/velvomex/Miyabi/bangs00" becomes
                // "characters/velvomex/Miyabi/LongEars/bangs00".
                string candidate = path.Insert(slash + 1, LongEarsFolder);
                if (GFX.Game.Has(candidate))
                    result = GFX.Game[candidate];
            }
            cache[path] = result;
            return result;
        }

        private static bool IsMiyabiPath(string path)
        {
            // Unlike LongTextureFor, which accepts any velvomex path, accessories are looked up
            // only under these two folders.
            return path.Contains("/velvomex/Miyabi") || path.Contains("/velvomex/cloneplayable");
        }

        // the accessory texture sits in an Accessory folder next to the bangs texture, with the same file name
        private static MTexture AccessoryFor(MTexture bangs)
        {
            string path = bangs?.AtlasPath;
            if (string.IsNullOrEmpty(path)) return null;

            if (accessoryCache.TryGetValue(path, out MTexture cached)) return cached;

            MTexture result = null;
            if (IsMiyabiPath(path) && !path.Contains("/" + AccessoryFolder))
            {
                int slash = path.LastIndexOf('/');
                string candidate = path.Insert(slash + 1, AccessoryFolder);
                if (GFX.Game.Has(candidate))
                    result = GFX.Game[candidate];
            }
            accessoryCache[path] = result;
            return result;
        }

        private static MethodInfo hairConfigFor;
        private static MemberInfo bangsOriginMember;
        private static bool originLookupTried;

        /// <summary>
        /// The first call looks up a HairConfig type with a static For(PlayerHair) method and a
        /// BangsOrigin field or property. Later calls reuse that result, even if the lookup failed.
        /// </summary>
        private static Vector2 GetBangsOrigin(PlayerHair hair)
        {
            if (!originLookupTried)
            {
                originLookupTried = true;
                try
                {
                    Type configType = GetSmhTypes().FirstOrDefault(x => x.Name == "HairConfig");
                    if (configType != null)
                    {
                        const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                        hairConfigFor = configType.GetMethod("For",
                            BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                            null, new Type[] { typeof(PlayerHair) }, null);
                        MemberInfo member = configType.GetField("BangsOrigin", flags);
                        if (member == null)
                            member = configType.GetProperty("BangsOrigin", flags);
                        bangsOriginMember = member;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(LogLevel.Warn, LogTag, "BangsOrigin lookup failed: " + e.Message);
                }
                if (hairConfigFor == null || bangsOriginMember == null)
                    Logger.Log(LogLevel.Warn, LogTag, "Could not read the SMH bangs origin, the flower may be slightly misaligned");
            }

            // The fallback of (5, 5) is used when the lookup failed, For returns null, or the
            // value is not a Vector2.
            Vector2 origin = new Vector2(5f, 5f);
            if (hairConfigFor != null && bangsOriginMember != null)
            {
                // An exception thrown here is not caught locally; it reaches the catch in
                // HairRenderHook.
                object config = hairConfigFor.Invoke(null, new object[] { hair });
                if (config != null)
                {
                    object value = bangsOriginMember is FieldInfo field
                        ? field.GetValue(config)
                        : ((PropertyInfo)bangsOriginMember).GetValue(config);
                    if (value is Vector2 v)
                        origin = v;
                }
            }
            return origin;
        }

        // Accessory overlay, drawn on top of the bangs after the hair itself
        private static void HairRenderHook(On.Celeste.PlayerHair.orig_Render orig, PlayerHair self)
        {
            // The original hair is drawn first so the accessory lands on top of it.
            orig(self);
            try
            {
                PlayerSprite sprite = self.Sprite;
                // Nothing is drawn for a sprite without hair, with no nodes, or when fully
                // transparent.
                if (sprite == null || !sprite.HasHair || self.Nodes.Count == 0 || self.Alpha <= 0f)
                    return;
                // This call passes through HairTextureHook, so with the toggle on the bangs may
                // already be the long-ears texture. For example,
                // "characters/velvomex/Miyabi/LongEars/bangs00" then looks for
                // "characters/velvomex/Miyabi/LongEars/Accessory/bangs00".
                MTexture bangs = self.GetHairTexture(0);
                MTexture accessory = AccessoryFor(bangs);
                if (accessory == null)
                    return;
                // The accessory follows the first hair node, matches the bangs' hair scale and is
                // faded by the hair alpha.
                accessory.Draw(self.Nodes[0], GetBangsOrigin(self), Color.White * self.Alpha, self.GetHairScale(0));
            }
            catch (Exception e)
            {
                if (!renderFailedLogged)
                {
                    renderFailedLogged = true;
                    // Logs the whole exception once; later failures are silent, and the hair drawn
                    // by orig stays on screen.
                    Logger.Log(LogLevel.Warn, LogTag, "Accessory overlay failed: " + e);
                }
            }
        }

        // Game hair rendering. GetHairTexture is the game's own method, its return is the hair sheet texture.
        private static MTexture HairTextureHook(On.Celeste.PlayerHair.orig_GetHairTexture orig, PlayerHair self, int index)
        {
            MTexture result = orig(self, index);
            // Only index 0, the bangs, is swapped. Other hair nodes and null results pass through
            // unchanged, and a missing long version falls back to the original.
            if (index != 0 || result == null || !IsLongEarsOn())
                return result;
            return LongTextureFor(result) ?? result;
        }

        // Textures drawn through Image.Render are swapped for their long ears version while rendering.
        private static void ImageRenderHook(On.Monocle.Image.orig_Render orig, Image self)
        {
            // Every Image render passes through this hook, so the path cache and the throttled
            // toggle keep its cost low.
            MTexture origTex = self.Texture;
            if (origTex != null && IsLongEarsOn())
            {
                MTexture longTex = LongTextureFor(origTex);
                if (longTex != null)
                {
                    // The Image's own texture is restored in finally, even if rendering throws, so
                    // later cache lookups keep using the original path.
                    self.Texture = longTex;
                    try { orig(self); }
                    finally { self.Texture = origTex; }
                    return;
                }
            }
            orig(self);
        }
    }
}
