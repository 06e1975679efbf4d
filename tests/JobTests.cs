/*
 * Exercises the plug-in end to end through a PluginHost. Each test drives the game by loading
 * scenes, adding players, setting lobby and Steam values or clicking settings rows. It then checks
 * the config file text, the fake Discord app's connection and the presences it received, the
 * settings panel hierarchy, and whether Apply carries the ZortRichPresence Harmony patch. A
 * default host yields the all-false config checked first, while hosts given lines such as
 * "ShowDifficulty = true" start with that option on.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using ZortLibrary;

/// <summary>
/// One test for each job in JOBS.md, run from the plug-in's start.
/// </summary>
public class JobTests
{
    /// <summary>
    /// True only while a Harmony patch owned by ZortRichPresence sits on InitUI.ApplyChanges_Btn;
    /// when the method has no patch info at all, the null-conditional chain gives null and the ==
    /// true comparison turns it into false.
    /// </summary>
    private static bool ApplyIsPatched =>
        Harmony.GetPatchInfo(typeof(InitUI).GetMethod(nameof(InitUI.ApplyChanges_Btn)))?.Owners.Contains("ZortRichPresence") == true;

    [Fact]
    public void Load_BindsTheConfigReachesDiscordAndPatchesApply()
    {
        using PluginHost host = new PluginHost();
        string config = File.ReadAllText(host.ConfigFile);

        Assert.Contains("[Discord Rich Presence]", config);
        Assert.Contains("Enabled = true", config);
        Assert.Contains("ShowSteamProfile = false", config);
        Assert.Contains("ShowDifficulty = false", config);
        Assert.Contains("ShowJoinLobby = false", config);
        // Connecting happens in the background, so the test waits on the fake Discord app instead
        // of checking once.
        Assert.True(host.Discord.WaitUntil(app => app.Connected));
        Assert.True(ApplyIsPatched);
    }

    [Fact]
    public void Presence_FollowsLobbyMapDeathAndMenu()
    {
        using PluginHost host = new PluginHost();
        // SetLobby takes a lobby id, an owner id and a member count; the count 4 is what the lobby
        // state text reports, independent of added players.
        host.SetLobby(9001, 5, 4);
        GameScenes.Load("InGame");
        Assert.Equal("lobbyfoto", host.Presence("In the Lobby", "4 Players in Lobby").LargeImage);

        // Three players added before the map loads give "3 Players Alive"; one death drops it to
        // 2, and that Presence call only waits for the update.
        PlayerController[] players = host.AddPlayers(3);
        GameScenes.Load("Yozgat");
        Assert.Equal("yozgatfoto", host.Presence("Yozgat", "3 Players Alive").LargeImage);
        players[0].Die();
        host.Presence("Yozgat", "2 Players Alive");

        // Back at the menu the presence is cleared, which the app records as a last received value
        // of null.
        ZortLib.RaiseMenu();
        Assert.True(host.Discord.WaitUntil(app => app.Received.Count > 0 && app.Last == null));
    }

    [Fact]
    public void Difficulty_IsShownBeforeThePlayerCount()
    {
        using PluginHost host = new PluginHost("Init", "ShowDifficulty = true");
        // 0.5 lies above the Hard edge at 0.2 and below Chaos at 0.8, so it reads Expert, and the
        // label goes before the count with a bullet separator.
        WorldServer.ChaosValueNormalized = 0.5f;
        host.AddPlayers(2);
        GameScenes.Load("Seagate");
        host.Presence("Seagate", "Expert • 2 Players Alive");
    }

    [Fact]
    public void Buttons_LinkTheSteamProfileAndTheOwnedLobby()
    {
        using PluginHost host = new PluginHost("Init", "ShowSteamProfile = true", "ShowJoinLobby = true");
        // The local user and the lobby owner are the same id, which is what lets the Join Lobby
        // button appear; both links embed that id and the join URL also carries lobby id 9001.
        Steamworks.SteamUser.LocalUser = new Steamworks.CSteamID(76561198000000001);
        host.SetLobby(9001, 76561198000000001, 2);
        GameScenes.Load("InGame");

        Assert.Equal(new[]
        {
            ("Show Steam Profile", "https://steamcommunity.com/profiles/76561198000000001"),
            ("Join Lobby", "steam://joinlobby/3121110/9001/76561198000000001")
        }, host.Presence("In the Lobby", "2 Players in Lobby").Buttons);
    }

    [Fact]
    public void SettingsPanel_RowsClickAndApply()
    {
        using PluginHost host = new PluginHost();
        GameScenes.Load("InGame");
        // Rows are installed over later frames rather than at scene load, so frames are run before
        // the panel is read.
        MonoBehaviour.RunFrames(30);
        Transform content = host.Content;

        // The plug-in's line and four setting rows must follow the game's own Line and
        // subtitlesToggle children, in this order.
        Assert.Equal(new[] { "Line", "subtitlesToggle", "ZortRichPresenceLine", "ZortRichPresenceSetting", "ZortSteamProfileSetting", "ZortDifficultySetting", "ZortJoinLobbySetting" },
            Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).gameObject.name));
        Assert.Equal(new[] { "Subtitles", "Enable Discord Rich Presence", "Show Steam Profile", "Show Difficulty", "Allow Lobby Joining (Experimental)" },
            content.GetComponentsInChildren<TMPro.TMP_Text>(true).Select(label => label.text));
        Button apply = GameObject.Find("InGameUICanvas").GetComponentInChildren<Button>(true);
        Assert.False(apply.interactable);

        // A click only stages the change: Apply becomes clickable but the config file still says
        // false until Apply is pressed.
        host.Click("ZortDifficultySetting");
        Assert.True(apply.interactable);
        Assert.Contains("ShowDifficulty = false", File.ReadAllText(host.ConfigFile));
        host.Presence("In the Lobby", "0 Players in Lobby");
        // The count before Apply lets the wait below require a presence sent after the setting
        // took effect.
        int sent = host.Discord.Received.Count;
        host.Apply();
        Assert.Contains("ShowDifficulty = true", File.ReadAllText(host.ConfigFile));
        Assert.False(apply.interactable);
        Assert.True(host.Discord.WaitUntil(app => app.Received.Count > sent));

        // Turning the plug-in off through Apply saves false and disconnects from Discord.
        host.Click("ZortRichPresenceSetting");
        host.Apply();
        Assert.Contains("Enabled = false", File.ReadAllText(host.ConfigFile));
        Assert.True(host.Discord.WaitUntil(app => !app.Connected));

        sent = host.Discord.Received.Count;
        // Turning it back on opens a second connection, and the presence sent after the saved
        // count must again be the lobby one.
        host.Click("ZortRichPresenceSetting");
        host.Apply();
        Assert.True(host.Discord.WaitUntil(app => app.Connections == 2));
        host.Presence("In the Lobby", "0 Players in Lobby", sent);
    }

    [Fact]
    public void SettingsOpener_OpensTheCanvasPanelInGameOnly()
    {
        using PluginHost host = new PluginHost();
        GameScenes.Load("InGame");
        Transform canvas = GameObject.Find("InGameUICanvas").transform;
        // In InGame the patched opener shows the canvas settings panel, hides the loading object
        // and selects the subtitles toggle, skipping the game's own opener; in MainMenu that own
        // opener runs and logs its message.
        GameObject.Find("ButtonFunctions").GetComponent<ButtonFunctions>().OpenSettings_Btn();

        Assert.True(canvas.Find("settingsPanel").gameObject.activeSelf);
        Assert.False(canvas.Find("loading...").gameObject.activeSelf);
        Assert.Same(host.Content.Find("subtitlesToggle").gameObject, EventSystem.current.currentSelectedGameObject);
        Assert.DoesNotContain("own settings opener ran", host.Log.ToString());

        GameScenes.Load("MainMenu");
        GameObject.Find("ButtonFunctions").GetComponent<ButtonFunctions>().OpenSettings_Btn();
        Assert.Contains("own settings opener ran", host.Log.ToString());
    }

    [Fact]
    public void Unload_RemovesRowsEventsClientAndPatches()
    {
        using PluginHost host = new PluginHost();
        GameScenes.Load("InGame");
        host.Presence("In the Lobby", "0 Players in Lobby");
        // After unload only the game's two children remain, Discord disconnects, a map load sends
        // nothing and the Apply patch is removed.
        host.Unload();

        Assert.Equal(2, host.Content.childCount);
        Assert.True(host.Discord.WaitUntil(app => !app.Connected));
        Assert.True(host.SendsNothing(() => GameScenes.Load("Yozgat")));
        Assert.False(ApplyIsPatched);
    }
}
