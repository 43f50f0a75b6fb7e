/*
 * Stand-in for the one call of the loader's Harmony fork that Lib.Harmony lacks.
 */
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Removes every patch made under this Harmony instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
