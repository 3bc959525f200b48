// Stand-in for HarmonyX's [HarmonyWrapSafe], which Lib.Harmony (the HarmonyLib served here) lacks.
namespace HarmonyLib;

/// <summary>In HarmonyX: the patch runs inside a try/catch. Here only the marker.</summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
public sealed class HarmonyWrapSafe : Attribute { }
