/*
 * Injects four toggle rows into the game's in-game settings panel by cloning its subtitles toggle,
 * and holds their values as pending until Apply is pressed. Initialize copies the current config
 * values into the pending fields and starts an install coroutine. That coroutine is repeated on
 * every scene load and polls each frame until the panel's content container exists. Toggling a row
 * only updates its pending flag and enables Apply; ApplyPending, called from a Harmony postfix,
 * writes changed values to config and runs the plugin's callbacks. Shutdown removes the scene hook
 * and destroys the tracked clones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZortRichPresence
{
    internal static class SettingsLib
    {
        private const string ContentPath = "settingsPanel/Panel/Scroll View/Viewport/Content";
        private const string PresenceObjectName = "ZortRichPresenceSetting";
        private const string SteamObjectName = "ZortSteamProfileSetting";
        private const string DifficultyObjectName = "ZortDifficultySetting";
        private const string JoinLobbyObjectName = "ZortJoinLobbySetting";

        private static BaseUnityPlugin _host;
        private static ConfigEntry<bool> _presenceValue;
        private static ConfigEntry<bool> _steamValue;
        private static ConfigEntry<bool> _difficultyValue;
        private static ConfigEntry<bool> _joinLobbyValue;
        private static Action<bool> _onPresenceChanged;
        private static Action<bool> _onSteamChanged;
        private static Action<bool> _onDifficultyChanged;
        private static Action<bool> _onJoinLobbyChanged;
        /// <summary>
        /// Values shown by the toggles but not yet committed. They start equal to the config and
        /// diverge until ApplyPending, and rows rebuilt after a scene load show these rather than
        /// the saved values.
        /// </summary>
        private static bool _pendingPresence;
        private static bool _pendingSteam;
        private static bool _pendingDifficulty;
        private static bool _pendingJoinLobby;
        /// <summary>
        /// Eight fixed slots for cloned rows and lines. Once all are filled, TrackObject ignores
        /// further objects, and Shutdown destroys only the tracked ones.
        /// </summary>
        private static readonly GameObject[] _createdObjects = new GameObject[8];

        public static void Initialize(
            BaseUnityPlugin host,
            ConfigEntry<bool> presenceValue,
            Action<bool> onPresenceChanged,
            ConfigEntry<bool> steamValue,
            Action<bool> onSteamChanged,
            ConfigEntry<bool> difficultyValue,
            Action<bool> onDifficultyChanged,
            ConfigEntry<bool> joinLobbyValue,
            Action<bool> onJoinLobbyChanged)
        {
            _host = host;
            _presenceValue = presenceValue;
            _steamValue = steamValue;
            _difficultyValue = difficultyValue;
            _joinLobbyValue = joinLobbyValue;
            _onPresenceChanged = onPresenceChanged;
            _onSteamChanged = onSteamChanged;
            _onDifficultyChanged = onDifficultyChanged;
            _onJoinLobbyChanged = onJoinLobbyChanged;
            // Reading Value here requires every config entry passed in to be non-null.
            _pendingPresence = presenceValue.Value;
            _pendingSteam = steamValue.Value;
            _pendingDifficulty = difficultyValue.Value;
            _pendingJoinLobby = joinLobbyValue.Value;

            // Install is tried now for the current scene and again after each scene load, since
            // the canvas is looked up among loaded scene objects.
            SceneManager.sceneLoaded += OnSceneLoaded;
            _host.StartCoroutine(InstallWhenReady());
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            _host.StartCoroutine(InstallWhenReady());
        }

        private static IEnumerator InstallWhenReady()
        {
            // Polls once per frame for up to 120 frames, then gives up with a warning; a
            // successful install stops the coroutine at once.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                if (TryInstall())
                {
                    yield break;
                }

                yield return null;
            }

            Plugin.ModLogger.LogWarning("Settings panel could not be found: " + ContentPath);
        }

        private static bool TryInstall()
        {
            GameObject canvas = FindCanvas();

            if (canvas == null)
            {
                return false;
            }

            Transform content = canvas.transform.Find(ContentPath);

            if (content == null)
            {
                return false;
            }

            // Each row is created only if no child with its name exists, so repeated installs on
            // the same panel add nothing. The separator line is added only together with the first
            // toggle.
            if (content.Find(PresenceObjectName) == null)
            {
                CreateLine(content, "ZortRichPresenceLine");
                // The callbacks only record the choice and unlock Apply; nothing reaches config or
                // Discord until ApplyPending.
                CreateToggle(content, PresenceObjectName, "Enable Discord Rich Presence", _pendingPresence, enabled =>
                {
                    _pendingPresence = enabled;
                    SetApplyButtonInteractable(true);
                });
            }

            if (content.Find(SteamObjectName) == null)
            {
                CreateToggle(content, SteamObjectName, "Show Steam Profile", _pendingSteam, enabled =>
                {
                    _pendingSteam = enabled;
                    SetApplyButtonInteractable(true);
                });
            }

            if (content.Find(DifficultyObjectName) == null)
            {
                CreateToggle(content, DifficultyObjectName, "Show Difficulty", _pendingDifficulty, enabled =>
                {
                    _pendingDifficulty = enabled;
                    SetApplyButtonInteractable(true);
                });
            }

            if (content.Find(JoinLobbyObjectName) == null)
            {
                CreateToggle(content, JoinLobbyObjectName, "Allow Lobby Joining (Experimental)", _pendingJoinLobby, enabled =>
                {
                    _pendingJoinLobby = enabled;
                    SetApplyButtonInteractable(true);
                });
            }

            return true;
        }

        private static void CreateLine(Transform content, string objectName)
        {
            if (content.Find(objectName) != null)
            {
                return;
            }

            // Clones the panel's existing Line object; if none exists, the separator is skipped.
            Transform existingLine = content.Find("Line");

            if (existingLine == null)
            {
                return;
            }

            GameObject line = UnityEngine.Object.Instantiate(existingLine.gameObject, content, false);
            line.name = objectName;
            TrackObject(line);
        }

        private static void CreateToggle(Transform content, string objectName, string labelText, bool initialValue, Action<bool> onChanged)
        {
            Transform template = content.Find("subtitlesToggle");

            if (template == null)
            {
                Plugin.ModLogger.LogWarning("The subtitlesToggle template could not be found.");
                return;
            }

            // Passing false keeps the template's local position, rotation and scale under the
            // content parent.
            GameObject row = UnityEngine.Object.Instantiate(template.gameObject, content, false);
            row.name = objectName;
            TrackObject(row);

            Toggle toggle = row.GetComponentInChildren<Toggle>(true);

            // A clone without a Toggle component is discarded and gets no label or callback.
            if (toggle == null)
            {
                UnityEngine.Object.Destroy(row);
                return;
            }

            // Runtime listeners are removed before the new callback is attached. The initial value
            // is set without notification, so building the row does not unlock Apply.
            toggle.onValueChanged.RemoveAllListeners();
            toggle.SetIsOnWithoutNotify(initialValue);
            toggle.onValueChanged.AddListener(value => onChanged(value));

            SetLabel(row, labelText);
            // The label is written now and again on each of the next 30 frames.
            _host.StartCoroutine(ReapplyLabelForFrames(row, labelText));
        }

        private static void SetLabel(GameObject row, string labelText)
        {
            // Labels beginning with either prefix are replaced by fixed English text. The label is
            // a TMP_Text at Text/OptionText inside the row, and a missing child leaves the text
            // unchanged.
            if (labelText != null && labelText.StartsWith("Steam Profilini ", StringComparison.Ordinal))
            {
                labelText = "Show Steam Profile";
            }

            if (labelText != null && labelText.StartsWith("ZortDifficulty", StringComparison.OrdinalIgnoreCase))
            {
                labelText = "Show Difficulty";
            }

            Transform labelTransform = row.transform.Find("Text/OptionText");
            TMP_Text label = labelTransform == null ? null : labelTransform.GetComponent<TMP_Text>();

            if (label != null)
            {
                label.text = labelText;
            }
        }

        private static IEnumerator ReapplyLabelForFrames(GameObject row, string labelText)
        {
            // Stops early once the row is destroyed, since a destroyed Unity object compares equal
            // to null.
            for (int i = 0; i < 30 && row != null; i++)
            {
                yield return null;
                SetLabel(row, labelText);
            }
        }

        private static void TrackObject(GameObject obj)
        {
            // Stores the object in the first empty slot; a slot whose object was destroyed counts
            // as empty.
            for (int i = 0; i < _createdObjects.Length; i++)
            {
                if (_createdObjects[i] == null)
                {
                    _createdObjects[i] = obj;
                    return;
                }
            }
        }

        private static void SetApplyButtonInteractable(bool interactable)
        {
            GameObject canvas = FindCanvas();

            if (canvas == null)
            {
                return;
            }

            // Searches inactive buttons too and changes only the first one named ApplyButton.
            // Nothing happens when the canvas or button is missing.
            foreach (Button button in canvas.GetComponentsInChildren<Button>(true))
            {
                if (button.gameObject.name == "ApplyButton")
                {
                    button.interactable = interactable;
                    return;
                }
            }
        }

        public static void ApplyPending()
        {
            // Each setting is written, and its callback invoked, only when the pending value
            // differs from the stored one. The order is presence, Steam profile, difficulty, then
            // join lobby. Before Initialize or after Shutdown, the null entries make this a no-op.
            if (_presenceValue != null && _pendingPresence != _presenceValue.Value)
            {
                _presenceValue.Value = _pendingPresence;
                _onPresenceChanged?.Invoke(_pendingPresence);
            }

            if (_steamValue != null && _pendingSteam != _steamValue.Value)
            {
                _steamValue.Value = _pendingSteam;
                _onSteamChanged?.Invoke(_pendingSteam);
            }

            if (_difficultyValue != null && _pendingDifficulty != _difficultyValue.Value)
            {
                _difficultyValue.Value = _pendingDifficulty;
                _onDifficultyChanged?.Invoke(_pendingDifficulty);
            }

            if (_joinLobbyValue != null && _pendingJoinLobby != _joinLobbyValue.Value)
            {
                _joinLobbyValue.Value = _pendingJoinLobby;
                _onJoinLobbyChanged?.Invoke(_pendingJoinLobby);
            }
        }

        /// <summary>
        /// Same lookup as the settings-open patch: the active canvas first, then any scene object
        /// of that name, active or not.
        /// </summary>
        private static GameObject FindCanvas()
        {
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

        public static void Shutdown()
        {
            // Unhooked first so no later scene load starts a new install with a null host.
            SceneManager.sceneLoaded -= OnSceneLoaded;

            // Every slot is emptied; objects already destroyed are skipped, but their slot is
            // still cleared.
            for (int i = 0; i < _createdObjects.Length; i++)
            {
                if (_createdObjects[i] != null)
                {
                    UnityEngine.Object.Destroy(_createdObjects[i]);
                }

                _createdObjects[i] = null;
            }

            // Pending flags are left as they are. Only the references are dropped, which turns
            // ApplyPending into a no-op.
            _host = null;
            _presenceValue = null;
            _steamValue = null;
            _difficultyValue = null;
            _joinLobbyValue = null;
            _onPresenceChanged = null;
            _onSteamChanged = null;
            _onDifficultyChanged = null;
            _onJoinLobbyChanged = null;
        }
    }
}
