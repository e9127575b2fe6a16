// Stand-in for BepInEx's chainloader: the game calls Start() once at launch; it loads every plug-in
// assembly under BepInEx/plugins and adds each [BepInPlugin] class to one object kept across scenes.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static bool started;

        public static void Start()
        {
            if (started) return;
            started = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ManualLogSource.FilePath, "");   // a fresh log for each run, as BepInEx does
            var log = new ManualLogSource("BepInEx");
            log.LogInfo("Chainloader started");
            var manager = new UnityEngine.GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // AddComponent<T> is what the engine offers; the plug-in's type is only known here.
            MethodInfo add = typeof(UnityEngine.GameObject).GetMethod("AddComponent", Type.EmptyTypes);
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(dll).GetTypes(); }
                catch (Exception e) { log.LogError("Could not load " + dll + ": " + e.Message); continue; }
                foreach (Type t in types)
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    try { add.MakeGenericMethod(t).Invoke(manager, null); }
                    catch (Exception e) { log.LogError("Error loading [" + meta.Name + "]: " + (e.InnerException ?? e)); }
                }
            }
            log.LogInfo("Chainloader startup complete");
        }

        // Plug-ins refer to BepInEx, the game and 0Harmony: the loaded ones answer first, then BepInEx/core.
        static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == name) return a;
            string core = Path.Combine(Path.Combine(Paths.BepInExRootPath, "core"), name + ".dll");
            return File.Exists(core) ? Assembly.LoadFrom(core) : null;
        }
    }
}
