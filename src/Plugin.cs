/*
 * Runs a BepInEx plugin that mirrors the Zort match state into Discord Rich Presence. Scene
 * changes and ZortLib menu, lobby and game events pick the details and state text. SetPresence
 * caches that text before sending it, so UpdatePresence can resend it after a setting changes.
 * Player death and respawn events rebuild the in-game text while a map is active. Four config
 * entries drive the behaviour; SettingsLib shows them as in-game toggles and calls back here when
 * they are applied. The Discord client is created at startup or on re-enable, and disposed on
 * disable or when the plugin is destroyed.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using DiscordRPC;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZortRichPresence
{
    /// <summary>
    /// Zort maç durumunu Discord Rich Presence üzerinden gösteren mod.
    /// Discord kapalıysa veya SDK yüklü değilse mod Zort ile açılmaya devam eder.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency("erne.zort.zortlib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private const string DiscordApplicationId = "YOUR_DISCORD_APPLICATION_ID";
        private const uint SteamAppId = 3121110;
        /// <summary>
        /// Static so SettingsLib and other static code can log through this plugin's logger; it is
        /// assigned first thing in Awake.
        /// </summary>
        public static ManualLogSource ModLogger;

        private ConfigEntry<bool> _presenceEnabled;
        private ConfigEntry<bool> _showSteamProfile;
        private ConfigEntry<bool> _showDifficulty;
        private ConfigEntry<bool> _showJoinLobby;
        /// <summary>
        /// Typed as object and checked with a DiscordRpcClient pattern at every use. Null means no
        /// live client, either because presence is off or because start-up failed.
        /// </summary>
        private object _discordClientInstance;
        private Harmony _harmony;
        /// <summary>
        /// Last details and state text handed to SetPresence. They are kept even while presence is
        /// off or no client exists, so they can be resent later; OnMenu nulls both.
        /// </summary>
        private string _presenceDetails;
        private string _presenceState;
        /// <summary>
        /// True between OnGame and the next menu or lobby event. It gates death and respawn updates
        /// and chooses map rather than lobby artwork.
        /// </summary>
        private bool _inGame;
        /// <summary>
        /// Name of the most recent active scene, read by GetMapDisplayName and GetPresenceImageKey.
        /// </summary>
        private string _activeSceneName;

        private void Awake()
        {
            ModLogger = Logger;
            ModLogger.LogInfo("Starting mod ZortRichPresence...");
            // Order matters: the config entries must exist before SettingsLib copies their values,
            // and events are hooked before the client starts. An exception here skips every
            // remaining step, including the Harmony patches, but InitializeDiscordPresence handles
            // its own errors.
            try
            {
                _presenceEnabled = Config.Bind(
                    "Discord Rich Presence",
                    "Enabled",
                    true,
                    "Enables or disables Discord Rich Presence.");
                _showSteamProfile = Config.Bind(
                    "Discord Rich Presence",
                    "ShowSteamProfile",
                    false,
                    "Shows a Steam profile button in Discord Rich Presence.");
                _showDifficulty = Config.Bind(
                    "Discord Rich Presence",
                    "ShowDifficulty",
                    false,
                    "Shows the detected difficulty in Discord Rich Presence.");
                _showJoinLobby = Config.Bind(
                    "Discord Rich Presence",
                    "ShowJoinLobby",
                    false,
                    "Allows others to join the current Steam lobby through Discord.");

                SettingsLib.Initialize(
                    this,
                    _presenceEnabled,
                    OnPresenceSettingChanged,
                    _showSteamProfile,
                    OnSteamProfileSettingChanged,
                    _showDifficulty,
                    OnDifficultySettingChanged,
                    _showJoinLobby,
                    OnJoinLobbySettingChanged
                );

                RegisterZortEvents();

                if (_presenceEnabled.Value)
                {
                    InitializeDiscordPresence();
                }

                _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
                // Applies the patch classes in this assembly. They commit pending settings on the
                // game's Apply button and replace its settings-open handler.
                _harmony.PatchAll();
                ModLogger.LogInfo("Harmony patches loaded.");
            }
            catch (Exception ex)
            {
                ModLogger.LogError($"Error while starting the mod: {ex}");
            }
        }

        private void InitializeDiscordPresence()
        {
            try
            {
                // The client is stored only after Initialize returns, so a failure leaves the
                // field null and a later enable tries again.
                DiscordRpcClient discordClient = new DiscordRpcClient(DiscordApplicationId);
                discordClient.Initialize();
                _discordClientInstance = discordClient;
                // Resends any cached text, or clears presence when nothing has been cached yet, as
                // on a fresh start.
                UpdatePresence();
                ModLogger.LogInfo("Discord Rich Presence started.");
            }
            catch (TypeLoadException ex)
            {
                ModLogger.LogError($"DiscordRPC.dll could not be loaded. Check the plugins folder. Details: {ex.Message}");
            }
            catch (Exception ex)
            {
                ModLogger.LogError($"General error while starting Discord RPC: {ex}");
            }
        }

        private void OnPresenceSettingChanged(bool enabled)
        {
            // When enabling while a client already exists, only the current presence is cleared;
            // new text arrives with the next scene or player event.
            if (enabled)
            {
                if (_discordClientInstance == null)
                {
                    InitializeDiscordPresence();
                }
                else
                {
                    ClearPresence();
                }

                return;
            }

            // Disabling clears what Discord shows, disposes the client and drops the reference, so
            // re-enabling later builds a new client.
            if (_discordClientInstance is DiscordRpcClient discordClient)
            {
                discordClient.ClearPresence();
                discordClient.Dispose();
                _discordClientInstance = null;
                ModLogger.LogInfo("Discord Rich Presence disabled from settings.");
            }
        }

        /// <summary>
        /// The three display settings only re-send the cached text: buttons are read at send time,
        /// while difficulty shows once the state text is next built.
        /// </summary>
        private void OnSteamProfileSettingChanged(bool enabled)
        {
            UpdatePresence();
        }

        private void OnDifficultySettingChanged(bool enabled)
        {
            UpdatePresence();
        }

        private void OnJoinLobbySettingChanged(bool enabled)
        {
            UpdatePresence();
        }

        /// <summary>
        /// Each handler added here is removed in UnregisterZortEvents, so the two lists have to
        /// stay in step.
        /// </summary>
        private void RegisterZortEvents()
        {
            SceneManager.activeSceneChanged += OnActiveSceneChanged;
            ZortLibrary.ZortLib.OnceMenu += OnMenu;
            ZortLibrary.ZortLib.OnceLobby += OnLobby;
            ZortLibrary.ZortLib.OnceGame += OnGame;
            PlayerController.OnPlayerDied += OnPlayerDied;
            PlayerController.OnPlayerRespawned += OnPlayerRespawned;
        }

        private void UnregisterZortEvents()
        {
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            ZortLibrary.ZortLib.OnceMenu -= OnMenu;
            ZortLibrary.ZortLib.OnceLobby -= OnLobby;
            ZortLibrary.ZortLib.OnceGame -= OnGame;
            PlayerController.OnPlayerDied -= OnPlayerDied;
            PlayerController.OnPlayerRespawned -= OnPlayerRespawned;
        }

        private void OnMenu()
        {
            // Resets all cached state so a later UpdatePresence clears presence rather than
            // resending old match text.
            _inGame = false;
            _activeSceneName = null;
            _presenceDetails = null;
            _presenceState = null;
            ClearPresence();
        }

        private void OnLobby()
        {
            _inGame = false;
            // Example: with three members in the current Steam lobby, the state reads "3 Players
            // in Lobby".
            SetPresence("In the Lobby", $"{GetLobbyPlayerCount()} Players in Lobby");
        }

        private void OnGame()
        {
            // Set before the text is built so GetPresenceImageKey, called inside SetPresence,
            // picks map artwork.
            _inGame = true;
            SetPresence(GetMapDisplayName(), GetGameStateText());
        }

        private void OnActiveSceneChanged(Scene previousScene, Scene currentScene)
        {
            // Stored before dispatch so OnGame's map name and image key see the new scene; OnMenu
            // then resets it to null.
            _activeSceneName = currentScene.name;

            // Checks run in this order: exact MainMenu or Init, then any name containing a map
            // keyword, then exact InGame for the lobby. Any other scene leaves presence unchanged.
            if (IsMainMenuScene(currentScene.name))
            {
                OnMenu();
                return;
            }

            // Example: a scene named Seagate_Night takes this branch and shows "Seagate" as the
            // details.
            if (IsMapScene(currentScene.name))
            {
                OnGame();
                return;
            }

            if (currentScene.name == "InGame")
            {
                OnLobby();
            }
        }

        private void OnPlayerDied(PlayerController player)
        {
            // Only acts during a match; a death or respawn outside one leaves the lobby text
            // alone.
            if (_inGame)
            {
                SetPresence(GetMapDisplayName(), GetGameStateText());
            }
        }

        private void OnPlayerRespawned(PlayerController player, bool wasRevived)
        {
            if (_inGame)
            {
                SetPresence(GetMapDisplayName(), GetGameStateText());
            }
        }

        private string GetGameStateText()
        {
            // Example: with ShowDifficulty on, a chaos value of 0.3 and three living players, this
            // returns "Hard • 3 Players Alive". With it off, only the player part is returned.
            string playerText = $"{GetAlivePlayerCount()} Players Alive";

            if (_showDifficulty == null || !_showDifficulty.Value)
            {
                return playerText;
            }

            string difficultyText = DifficultyScanner.TryGetDifficulty();

            if (!string.IsNullOrEmpty(difficultyText))
            {
                return $"{difficultyText} • {playerText}";
            }

            return playerText;
        }

        private string GetMapDisplayName()
        {
            // Substring checks are case-insensitive and tried in order, so a name holding two
            // keywords resolves to the first match. An unmatched name is shown as-is, and a null
            // scene name gives an empty string.
            string sceneName = _activeSceneName ?? string.Empty;

            if (sceneName.IndexOf("yozgat", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Yozgat";
            }

            if (sceneName.IndexOf("seagate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Seagate";
            }

            if (sceneName.IndexOf("zortagane", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Zortagane";
            }

            return sceneName;
        }

        private static int GetLobbyPlayerCount()
        {
            // Prefers the Steam lobby's member count, falls back to the local player list, and
            // returns 0 when neither is available.
            if (SteamManager.CurrentLobby.HasValue)
            {
                return SteamMatchmaking.GetNumLobbyMembers(SteamManager.CurrentLobby.Value);
            }

            if (PlayerController.AllPlayers != null)
            {
                return PlayerController.AllPlayers.Count;
            }

            return 0;
        }

        private static int GetAlivePlayerCount()
        {
            if (PlayerController.AllPlayers == null)
            {
                return 0;
            }

            int count = 0;

            // Null entries and players flagged dead are skipped, so the count can be lower than
            // the list size.
            foreach (PlayerController player in PlayerController.AllPlayers)
            {
                if (player != null && !player.IsDead)
                {
                    count++;
                }
            }

            return count;
        }

        private void SetPresence(string details, string state)
        {
            // Cached before the enabled and client checks, so text computed while presence is off
            // or Discord is absent can still be shown once UpdatePresence runs later.
            _presenceDetails = details;
            _presenceState = state;

            if (_presenceEnabled != null && !_presenceEnabled.Value)
            {
                return;
            }

            if (!(_discordClientInstance is DiscordRpcClient discordClient))
            {
                return;
            }

            // Timestamps.Now is taken on every call, so each scene, death or respawn update
            // restarts the elapsed time Discord displays.
            discordClient.SetPresence(new RichPresence
            {
                Details = details,
                State = state,
                Timestamps = Timestamps.Now,
                Assets = new Assets
                {
                    LargeImageKey = GetPresenceImageKey(),
                    LargeImageText = "Zort"
                },
                Buttons = GetPresenceButtons()
            });
        }

        /// <summary>
        /// Outside a match the lobby image is used. In a match, the first keyword found in the
        /// scene name picks the image, in the same order as GetMapDisplayName, and any other name
        /// falls back to the zortagane image.
        /// </summary>
        private string GetPresenceImageKey()
        {
            if (!_inGame)
            {
                return "lobbyfoto";
            }

            string sceneName = _activeSceneName ?? string.Empty;

            if (sceneName.IndexOf("yozgat", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "yozgatfoto";
            }

            if (sceneName.IndexOf("seagate", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "seagatefoto";
            }

            if (sceneName.IndexOf("zortagane", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "zortaganefoto";
            }

            return "zortaganefoto";
        }

        /// <summary>
        /// Exact, case-sensitive comparisons, unlike the case-insensitive substring test in
        /// IsMapScene.
        /// </summary>
        private static bool IsMainMenuScene(string sceneName)
        {
            return sceneName == "MainMenu" || sceneName == "Init";
        }

        private static bool IsMapScene(string sceneName)
        {
            return sceneName.IndexOf("zortagane", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   sceneName.IndexOf("seagate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   sceneName.IndexOf("yozgat", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ClearPresence()
        {
            if (_discordClientInstance is DiscordRpcClient discordClient)
            {
                discordClient.ClearPresence();
            }
        }

        private void UpdatePresence()
        {
            // Both parts must be non-empty; otherwise whatever Discord shows is cleared.
            // SetPresence still applies its own enabled and client checks.
            if (string.IsNullOrEmpty(_presenceDetails) || string.IsNullOrEmpty(_presenceState))
            {
                ClearPresence();
                return;
            }

            SetPresence(_presenceDetails, _presenceState);
        }

        /// <summary>
        /// Returns null rather than an empty array when no button qualifies, and also when any
        /// Steam call throws, so presence is still sent without buttons.
        /// </summary>
        private Button[] GetPresenceButtons()
        {
            List<Button> buttons = new List<Button>();

            try
            {
                if (_showSteamProfile != null && _showSteamProfile.Value)
                {
                    // A zero id is skipped so no profile link is built without a known account.
                    ulong steamId = SteamUser.GetSteamID().m_SteamID;

                    if (steamId != 0)
                    {
                        buttons.Add(new Button
                        {
                            Label = "Show Steam Profile",
                            Url = $"https://steamcommunity.com/profiles/{steamId}"
                        });
                    }
                }

                if (_showJoinLobby != null && _showJoinLobby.Value && SteamManager.CurrentLobby.HasValue)
                {
                    CSteamID lobby = SteamManager.CurrentLobby.Value;
                    ulong lobbyOwner = SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
                    ulong localSteamId = SteamUser.GetSteamID().m_SteamID;

                    // Only show Join Lobby when the local player owns the lobby
                    if (lobbyOwner != 0 && localSteamId == lobbyOwner)
                    {
                        buttons.Add(new Button
                        {
                            Label = "Join Lobby",
                            Url = $"steam://joinlobby/{SteamAppId}/{lobby.m_SteamID}/{lobbyOwner}"
                        });
                    }
                }

                return buttons.Count == 0 ? null : buttons.ToArray();
            }
            catch (Exception ex)
            {
                ModLogger.LogWarning("Could not create the Steam profile button: " + ex.Message);

                return null;
            }
        }

        private void OnDestroy()
        {
            // The settings UI and event subscriptions are torn down before the client, so no
            // toggle or game event reaches a disposed client. The field is nulled even if Dispose
            // threw.
            SettingsLib.Shutdown();
            UnregisterZortEvents();

            if (_discordClientInstance is DiscordRpcClient discordClient)
            {
                try
                {
                    discordClient.ClearPresence();
                    discordClient.Dispose();
                    ModLogger.LogInfo("Discord Rich Presence stopped.");
                }
                catch (Exception ex)
                {
                    ModLogger.LogError("Error while stopping Discord: " + ex.Message);
                }
            }

            _discordClientInstance = null;
            // Removes only the patches registered under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
            _harmony = null;
        }
    }
}
