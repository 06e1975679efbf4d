using System;
using System.IO;
using System.Linq;
using BepInEx;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZortRichPresence;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the plug-in as the example does: the Discord stand-in on a temporary XDG_RUNTIME_DIR, config
/// in a temporary folder (optionally holding the given lines), a manager object with Plugin added.
/// </summary>
public sealed class PluginHost : IDisposable
{
    public const string ContentPath = "settingsPanel/Panel/Scroll View/Viewport/Content";
    public readonly DiscordApp Discord;
    public readonly StringWriter Log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly string _folder = Directory.CreateTempSubdirectory("zrp-").FullName;
    private readonly GameObject _manager;

    public PluginHost(string scene = "Init", params string[] configLines)
    {
        Console.SetOut(Log);
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", _folder);
        Paths.ConfigPath = _folder;

        if (configLines.Length > 0)
        {
            File.WriteAllLines(ConfigFile, new[] { "[Discord Rich Presence]" }.Concat(configLines));
        }

        SteamUser.LocalUser = default;
        SteamManager.CurrentLobby = null;
        WorldServer.ChaosValueNormalized = 0f;
        PlayerController.AllPlayers.ForEach(player => Object.Destroy(player?.gameObject));
        PlayerController.AllPlayers.Clear();
        Discord = new DiscordApp(_folder);
        GameScenes.Load(scene);
        _manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(_manager);
        _manager.AddComponent<Plugin>();
    }

    public string ConfigFile => Path.Combine(_folder, "ZortRichPresence.cfg");

    public Transform Content => GameObject.Find("InGameUICanvas")?.transform.Find(ContentPath);

    public PlayerController[] AddPlayers(int count)
    {
        PlayerController[] players = new PlayerController[count];

        for (int i = 0; i < count; i++)
        {
            GameObject playerObject = new GameObject("Player" + i);
            Object.DontDestroyOnLoad(playerObject);
            players[i] = playerObject.AddComponent<PlayerController>();
        }

        return players;
    }

    public void SetLobby(ulong lobby, ulong owner, int members)
    {
        SteamMatchmaking.SetLobby(new CSteamID(lobby), new CSteamID(owner), members);
        SteamManager.CurrentLobby = new CSteamID(lobby);
    }

    public void Click(string row)
    {
        Toggle toggle = Content.Find(row).GetComponentInChildren<Toggle>(true);
        toggle.isOn = !toggle.isOn;
    }

    public void Apply()
    {
        GameObject.Find("InGameUICanvas").GetComponent<InitUI>().ApplyChanges_Btn();
    }

    /// <summary>
    /// Waits for the last activity Discord received, past the first <paramref name="after"/>, to have these
    /// details and state, and returns it.
    /// </summary>
    public DiscordActivity Presence(string details, string state, int after = 0)
    {
        Assert.True(Discord.WaitUntil(app => app.Received.Count > after && app.Last?.Details == details && app.Last.State == state),
            $"Discord never showed {details} / {state}; it has {Discord.Last?.Details} / {Discord.Last?.State}");
        return Discord.Last;
    }

    /// <summary>
    /// True when Discord receives nothing more within two seconds (the client sends about once a second).
    /// </summary>
    public bool SendsNothing(Action action)
    {
        int before = Discord.Received.Count;
        action();
        MonoBehaviour.RunFrames(1);
        return !Discord.WaitUntil(app => app.Received.Count > before, 2000);
    }

    public void Unload()
    {
        Object.Destroy(_manager);
    }

    public void Dispose()
    {
        Unload();
        Discord.Dispose();
        Console.SetOut(_console);
    }
}
