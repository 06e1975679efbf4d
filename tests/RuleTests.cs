/*
 * Checks the single rules the end-to-end jobs rely on. These are difficulty bands with clamping,
 * case-insensitive map matching in a fixed order, the fallback for unknown scenes and when each
 * button is offered. They also cover how the alive count treats lobby deaths and destroyed
 * players, that an unchanged Apply sends nothing, that rows are not stacked across scene loads,
 * and the warnings logged when the panel or its template is missing.
 */
using System.IO;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using ZortLibrary;
using ZortRichPresence;
using Object = UnityEngine.Object;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// The value is clamped before banding, so 1.5 reads Chaos and -1 reads Normal; 0.19 and 0.2
    /// pin the Normal/Hard edge and 0.8 the start of Chaos.
    /// </summary>
    [Theory]
    [InlineData(0.19f, "Normal")]
    [InlineData(0.2f, "Hard")]
    [InlineData(0.8f, "Chaos")]
    [InlineData(1.5f, "Chaos")]
    [InlineData(-1f, "Normal")]
    public void Difficulty_LabelsAtTheirEdgesAndClamped(float chaos, string label)
    {
        // ChaosValueNormalized is static, so each case sets it before reading the label.
        WorldServer.ChaosValueNormalized = chaos;
        Assert.Equal(label, DifficultyScanner.TryGetDifficulty());
    }

    /// <summary>
    /// Matching ignores case and tries names in order: a scene holding both yozgat and seagate
    /// shows Yozgat, and zortagane with SeaGate shows Seagate.
    /// </summary>
    [Theory]
    [InlineData("YOZGAT_seagate", "Yozgat", "yozgatfoto")]
    [InlineData("zortagane_SeaGate", "Seagate", "seagatefoto")]
    [InlineData("ZortaganeNight", "Zortagane", "zortaganefoto")]
    public void MapNames_MatchCaseInsensitivelyInOrder(string scene, string details, string image)
    {
        using PluginHost host = new PluginHost();
        GameScenes.Load(scene);
        Assert.Equal(image, host.Presence(details, "0 Players Alive").LargeImage);
    }

    [Fact]
    public void UnknownSceneEnteredThroughOnceGame_IsShownAsIsWithTheZortaganeImage()
    {
        using PluginHost host = new PluginHost();
        // A scene matching no map name still gets a presence once the game event is raised, using
        // the raw scene name and the Zortagane image.
        GameScenes.Load("Arena");
        ZortLib.RaiseGame();
        Assert.Equal("zortaganefoto", host.Presence("Arena", "0 Players Alive").LargeImage);
    }

    [Fact]
    public void Buttons_JoinLobbyOnlyForTheOwnerAndNoProfileForAZeroId()
    {
        using PluginHost host = new PluginHost("Init", "ShowSteamProfile = true", "ShowJoinLobby = true");
        // Local id 7 differs from owner 8, so only the profile button appears; with the local user
        // reset to default no profile button appears either.
        SteamUser.LocalUser = new CSteamID(7);
        host.SetLobby(9001, 8, 2);
        GameScenes.Load("InGame");
        Assert.Equal(new[] { ("Show Steam Profile", "https://steamcommunity.com/profiles/7") },
            host.Presence("In the Lobby", "2 Players in Lobby").Buttons);

        SteamUser.LocalUser = default;
        host.SetLobby(9002, 0, 3);
        GameScenes.Load("InGame");
        Assert.Empty(host.Presence("In the Lobby", "3 Players in Lobby").Buttons);
    }

    [Fact]
    public void AliveCount_IgnoresDeathsInTheLobbyAndSkipsDestroyedPlayers()
    {
        using PluginHost host = new PluginHost();
        PlayerController[] players = host.AddPlayers(3);
        GameScenes.Load("InGame");
        host.Presence("In the Lobby", "3 Players in Lobby");
        // A death in the lobby sends nothing; on the map the destroyed player is skipped and the
        // dead one is not counted, leaving 1 of 3 alive.
        Assert.True(host.SendsNothing(() => players[1].Die()));

        Object.Destroy(players[0].gameObject);
        GameScenes.Load("Yozgat");
        host.Presence("Yozgat", "1 Players Alive");
    }

    [Fact]
    public void Apply_WithNothingChangedCallsNothing()
    {
        using PluginHost host = new PluginHost();
        GameScenes.Load("InGame");
        host.Presence("In the Lobby", "0 Players in Lobby");
        // Two clicks restore the original value, so Apply finds no change: nothing is sent, the
        // client stays connected and the config keeps false.
        host.Click("ZortSteamProfileSetting");
        host.Click("ZortSteamProfileSetting");

        Assert.True(host.SendsNothing(host.Apply));
        Assert.True(host.Discord.Connected);
        Assert.Contains("ShowSteamProfile = false", File.ReadAllText(host.ConfigFile));
    }

    [Fact]
    public void Rows_InstalledOncePerSceneLoadAndAllRemovedOnUnload()
    {
        using PluginHost host = new PluginHost("InGame");

        // Two InGame loads must each leave 7 children, the game's 2 plus the 5 added, proving
        // earlier rows are not duplicated; unload brings it back to 2.
        for (int load = 0; load < 2; load++)
        {
            GameScenes.Load("InGame");
            MonoBehaviour.RunFrames(3);
            Assert.Equal(7, host.Content.childCount);
        }

        host.Unload();
        Assert.Equal(2, host.Content.childCount);
    }

    [Fact]
    public void Install_WarnsWithoutAPanelAfter120FramesAndWithoutTheTemplate()
    {
        using PluginHost host = new PluginHost();
        // The panel search gives up on the 120th frame: no warning after 119 frames, the warning
        // with the content path after one more.
        MonoBehaviour.RunFrames(119);
        Assert.DoesNotContain("Settings panel could not be found", host.Log.ToString());
        MonoBehaviour.RunFrames(1);
        Assert.Contains("Settings panel could not be found: " + PluginHost.ContentPath, host.Log.ToString());

        // This scene builds the content path from empty objects with no subtitlesToggle child, so
        // the template lookup fails, a warning is logged and no rows are added.
        SceneManager.LoadScene("Bare", () =>
        {
            Transform parent = new GameObject("InGameUICanvas").transform;

            foreach (string name in PluginHost.ContentPath.Split('/'))
            {
                GameObject child = new GameObject(name);
                child.transform.SetParent(parent);
                parent = child.transform;
            }
        });
        Assert.Contains("The subtitlesToggle template could not be found.", host.Log.ToString());
        Assert.Equal(0, host.Content.childCount);
    }
}
