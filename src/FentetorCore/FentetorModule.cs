using System;
using BepInEx;
using HarmonyLib;

namespace FentetorCore
{
    // the base of a mod: a BepInEx plug-in with its own Harmony instance
    public abstract class FentetorModule : BaseUnityPlugin
    {
        private Harmony _harmony;

        protected Harmony ModuleHarmony => _harmony ?? (_harmony = new Harmony("fentetor." + GetType().FullName));

        // applies every Harmony patch method that the class declares
        protected void PatchModule(Type type)
        {
            ModuleHarmony.CreateClassProcessor(type).Patch();
        }
    }
}
