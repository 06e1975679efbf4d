// Stand-in for the game's own classes that the plug-in uses, and GameScenes, which loads a scene and
// builds in code what the plug-in looks for in it (the game's scene files are not here).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class WorldServer
{
    public static float ChaosValueNormalized;
}

public static class SteamManager
{
    public static CSteamID? CurrentLobby;
}

public class PlayerController : MonoBehaviour
{
    public static List<PlayerController> AllPlayers = new List<PlayerController>();

    public static event Action<PlayerController> OnPlayerDied;
    public static event Action<PlayerController, bool> OnPlayerRespawned;

    public bool IsDead { get; private set; }

    private void Awake()
    {
        AllPlayers.Add(this);
    }

    public void Die()
    {
        IsDead = true;
        OnPlayerDied?.Invoke(this);
    }

    public void Respawn(bool wasRevived)
    {
        IsDead = false;
        OnPlayerRespawned?.Invoke(this, wasRevived);
    }
}

public class InitUI : MonoBehaviour
{
    /// <summary>
    /// The game's Apply: greys the Apply button out again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyChanges_Btn()
    {
        foreach (Button button in GetComponentsInChildren<Button>(true))
        {
            if (button.gameObject.name == "ApplyButton")
            {
                button.interactable = false;
            }
        }
    }
}

public class ButtonFunctions : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenSettings_Btn()
    {
        Console.WriteLine("[Game] The game's own settings opener ran.");
    }
}

public static class GameScenes
{
    /// <summary>
    /// Every scene has an EventSystem and a ButtonFunctions; all but "MainMenu" and "Init" have the
    /// in-game canvas with its inactive settings panel.
    /// </summary>
    public static void Load(string sceneName)
    {
        SceneManager.LoadScene(sceneName, () =>
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            new GameObject("ButtonFunctions").AddComponent<ButtonFunctions>();

            if (sceneName == "MainMenu" || sceneName == "Init")
            {
                return;
            }

            GameObject canvas = new GameObject("InGameUICanvas");
            canvas.AddComponent<InitUI>();
            AddChild(canvas, "loading...");
            GameObject panel = AddChild(canvas, "settingsPanel");
            panel.SetActive(false);
            GameObject content = AddChild(AddChild(AddChild(AddChild(panel, "Panel"), "Scroll View"), "Viewport"), "Content");
            AddChild(content, "Line");
            GameObject subtitles = AddChild(content, "subtitlesToggle");
            subtitles.AddComponent<Toggle>();
            AddChild(AddChild(subtitles, "Text"), "OptionText").AddComponent<TMP_Text>().text = "Subtitles";
            AddChild(panel, "ApplyButton").AddComponent<Button>().interactable = false;
        });
    }

    private static GameObject AddChild(GameObject parent, string name)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }
}
