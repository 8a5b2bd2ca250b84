/*
 * Stops the camera zoom from reacting to the scroll wheel while the quest board is open. The
 * transpiler runs on UpdateCamera and UpdateFreeFly and redirects their scroll-wheel reads to
 * ReadScroll, which returns zero while QuestUi.Open is set.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace GearAndStorage;

// While the Quest Board is open, hide only the camera zoom wheel so first/third-person
// zoom cannot trigger and scrolling stays local to the panel.
[HarmonyPatch]
internal static class QuestCameraInput
{
  static IEnumerable<System.Reflection.MethodBase> TargetMethods()
  {
    yield return typeof(GameCamera).GetMethod("UpdateCamera", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    yield return typeof(GameCamera).GetMethod("UpdateFreeFly", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
  }

  /// <summary>
  /// Passes the real wheel value through whenever the board is closed.
  /// </summary>
  internal static float ReadScroll() => QuestUi.Open ? 0f : ZInput.GetMouseScrollWheel();

  internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    var original = typeof(ZInput).GetMethod("GetMouseScrollWheel", BindingFlags.Static | BindingFlags.Public);
    var replacement = typeof(QuestCameraInput).GetMethod("ReadScroll", BindingFlags.Static | BindingFlags.NonPublic);
    var found = false;
    foreach(var instruction in instructions)
    {
      // Every matching call is replaced, not just the first. Both methods are static and take no
      // arguments, so the stack is unchanged.
      if(instruction.opcode == OpCodes.Call && Equals(instruction.operand, original))
      {
        instruction.operand = replacement;
        found = true;
      }
      yield return instruction;
    }
    // Runs only once all instructions have been yielded, and it runs for each target, so both
    // camera methods must contain the call.
    if(!found) throw new System.InvalidOperationException("GearAndStorage: camera scroll call not found in this game version.");
  }
}
