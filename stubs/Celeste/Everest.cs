// Stand-in for Everest's Celeste.Mod API: the modules it loads and its logger.
using System;
using System.Collections.Generic;

namespace Celeste.Mod
{
    public class EverestModuleMetadata
    {
        public string Name { get; set; }
    }

    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata { get; set; }

        public abstract void Load();

        public abstract void Unload();
    }

    public static class Everest
    {
        private static readonly List<EverestModule> modules = new List<EverestModule>();

        public static IReadOnlyList<EverestModule> Modules => modules;

        // Registering a module loads it, as Everest does when it loads a mod.
        public static void Register(EverestModule module)
        {
            modules.Add(module);
            module.Load();
        }

        public static void Unregister(EverestModule module)
        {
            module.Unload();
            modules.Remove(module);
        }
    }

    public enum LogLevel
    {
        Warn
    }

    public static class Logger
    {
        public static void Log(LogLevel level, string tag, string message)
        {
            Console.WriteLine($"({level}) [{tag}] {message}");
        }
    }
}
