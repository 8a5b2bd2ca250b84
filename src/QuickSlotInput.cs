/*
 * Reads quick-slot shortcuts so that letter keys follow the active keyboard layout through the
 * Input System, while all other keys fall back to ZInput. A Harmony prefix on ZInput.GetButtonDown
 * reports Sit and ToggleWalk as not pressed while a configured quick-slot shortcut is held on a
 * key bound to them, so one press does not fire both.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
namespace GearAndStorage
{
 internal static class QuickSlotInput
 {
  internal static bool IsDown(KeyboardShortcut shortcut)
  {
   // The main key must go down this frame, but modifiers only need to be held; a shortcut without
   // a main key never fires.
   return shortcut.MainKey!=KeyCode.None&&Read(shortcut.MainKey,true)&&ModifiersHeld(shortcut);
  }
  private static bool ModifiersHeld(KeyboardShortcut shortcut)
  {
   foreach(var modifier in shortcut.Modifiers)if(!Read(modifier,false))return false;
   return true;
  }
  private static KeyControl Letter(KeyCode key)
  {
   var keyboard=Keyboard.current;
   if(keyboard==null||key<KeyCode.A||key>KeyCode.Z)return null;
   // Looks the letter up by what it produces on the current layout, so KeyCode.A matches the key
   // labelled A on any layout; parsing into the Key enum is the fallback.
   var layoutKey=keyboard.FindKeyOnCurrentKeyboardLayout(key.ToString());
   if(layoutKey!=null)return layoutKey;
   return Enum.TryParse(key.ToString(),out Key inputKey)?keyboard[inputKey]:null;
  }
  private static bool Read(KeyCode key,bool down)
  {
   if(key==KeyCode.None)return false;
   var control=Letter(key);
   return control!=null?(down?control.wasPressedThisFrame:control.isPressed):(down?ZInput.GetKeyDown(key):ZInput.GetKey(key));
  }
  internal static bool SharesPressedKey(KeyboardShortcut shortcut,ZInput.ButtonDef button)
  {
   var control=Letter(shortcut.MainKey);
   if(control==null||!control.isPressed||!ModifiersHeld(shortcut))return false;
   foreach(var input in button.ButtonAction.controls)if(input==control)return true;
   return false;
  }
  [HarmonyPatch(typeof(ZInput),nameof(ZInput.GetButtonDown))]
  private static class NativeActions
  {
   private static bool Prefix(string name,ref bool __result)
   {
    if(name!="Sit"&&name!="ToggleWalk"||!Plugin.CanUseQuickSlots||ZInput.instance==null||!ZInput.instance.m_buttons.TryGetValue(name,out var native))return true;
    // Only the first QuickCount shortcuts are checked.
    for(var i=0;i<Plugin.QuickCount.Value;i++)if(SharesPressedKey(Plugin.Keys[i].Value,native)){__result=false;return false;}
    return true;
   }
  }
 }
}
