/*
 * Hooks two game UI methods with Harmony. After the game's Apply button handler runs, SettingsLib
 * commits its pending toggle values. The settings-open button is replaced by code that shows the
 * in-game settings panel directly and selects its first control. Both patches are installed by
 * PatchAll in Plugin.Awake.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZortRichPresence
{
    [HarmonyPatch(typeof(InitUI), nameof(InitUI.ApplyChanges_Btn))]
    internal static class ApplyPresenceSettingPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            SettingsLib.ApplyPending();
        }
    }

    [HarmonyPatch(typeof(ButtonFunctions), nameof(ButtonFunctions.OpenSettings_Btn))]
    internal static class OpenSettingsSelectionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ButtonFunctions __instance)
        {
            // Returning true lets the game's own handler run. That happens whenever the instance,
            // canvas or panel is missing, so the original behaviour remains the fallback.
            if (__instance == null)
            {
                return true;
            }

            GameObject inGameCanvas = FindInGameCanvas();
            Transform settingsPanel = inGameCanvas == null ? null : inGameCanvas.transform.Find("settingsPanel");

            if (settingsPanel == null)
            {
                return true;
            }

            GameObject loadingObject = inGameCanvas.transform.Find("loading...")?.gameObject;

            if (loadingObject != null)
            {
                loadingObject.SetActive(false);
            }

            settingsPanel.gameObject.SetActive(true);
            // Passing true includes inactive children. The chosen control is also set on the event
            // system so navigation starts from it, and returning false afterwards skips the game's
            // handler.
            Selectable defaultSelection = settingsPanel.GetComponentInChildren<Selectable>(true);

            if (defaultSelection != null)
            {
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(defaultSelection.gameObject);
                }

                defaultSelection.Select();
            }

            return false;
        }
        private static GameObject FindInGameCanvas()
        {
            // GameObject.Find only sees active objects, so the fallback scans all loaded objects,
            // inactive ones included. It keeps only one that belongs to a valid scene, which
            // excludes prefab assets.
            GameObject visibleCanvas = GameObject.Find("InGameUICanvas");

            if (visibleCanvas != null)
            {
                return visibleCanvas;
            }

            foreach (GameObject obj in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (obj.name == "InGameUICanvas" && obj.scene.IsValid())
                {
                    return obj;
                }
            }

            return null;
        }
    }
}
