/*
 * Serves as the entry point that BepInEx calls once. Load stores the log source, binds settings,
 * registers networking and applies Harmony patches class by class. Only then does it add the
 * MusicRuntime component, whose Awake reads the bound settings.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using GTFOCustomMusic.Net;

namespace GTFOCustomMusic
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("dev.gtfomodding.gtfo-api")]
    public class Plugin : BasePlugin
    {
        public const string GUID = "dev.privifen.GTFOCustomMusic";
        public const string NAME = "GTFOCustomMusic";
        public const string VERSION = "1.0.0";

        internal static ManualLogSource L = null!;

        public override void Load()
        {
            L = Log;
            PluginConfig.Bind(Config);
            MusicNet.Register();

            var harmony = new Harmony(GUID);
            // Patches each class that carries [HarmonyPatch] on its own, so a class that fails to
            // patch is logged and the rest still apply.
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0)
                    continue;
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (System.Exception ex)
                {
                    L.LogError($"Patches in {type.Name} failed: {ex.GetBaseException().Message}");
                }
            }

            AddComponent<MusicRuntime>();
            L.LogMessage($"{NAME} {VERSION} loaded");
        }

        /// <summary>
        /// Checks VerboseSignals on each call, so changing it takes effect at once.
        /// </summary>
        internal static void Verbose(string msg)
        {
            if (PluginConfig.VerboseSignals.Value)
                L.LogInfo(msg);
        }
    }
}
