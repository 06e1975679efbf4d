// The host's part, and no more: starts the Discord stand-in, does BepInEx's part (a manager object kept
// across scenes with the plug-in added to it, config under BepInEx/config in the current folder), then
// plays the game's part from commands read one a line on standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Steamworks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZortLibrary;
using ZortRichPresence;
using Object = UnityEngine.Object;

const string Usage = "Commands: scene NAME | menu | lobby | game | players N | die I | respawn I [revived] | leave I"
    + " | chaos X | steam ID | steamlobby ID OWNER MEMBERS | steamlobby none | settings | toggle ROW | apply | show"
    + " | frames N | quit   (players are numbered from 1)";

string runtimeFolder = Directory.CreateTempSubdirectory("discord-").FullName;
Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtimeFolder);
using DiscordApp discord = new DiscordApp(runtimeFolder);

// The manager is made after Init is loaded and is then marked DontDestroyOnLoad, so the destroy
// pass of later scene loads never reaches it or its plug-in.
GameScenes.Load("Init");
GameObject manager = new GameObject("BepInEx_Manager");
Object.DontDestroyOnLoad(manager);
// Adding the component runs the plug-in's Awake at once, and Settle then steps any coroutine it
// started.
manager.AddComponent<Plugin>();
Settle();

string line;

while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces give no empty words, so "die  2" works, and a blank line is skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    if (words.Length == 0)
    {
        continue;
    }

    if (words[0] == "quit")
    {
        break;
    }

    try
    {
        if (!Run(words))
        {
            Console.WriteLine(Usage);
        }
    }
    catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException)
    {
        // Bad numbers and out-of-range player numbers land here. For example, "die 0" asks
        // AllPlayers for index -1, and either kind of index exception prints the usage while the
        // loop goes on.
        Console.WriteLine(Usage);
    }

    // Settle follows every line, even one that only printed the usage.
    Settle();
}

Object.Destroy(manager);
discord.WaitUntil(app => !app.Connected, 2000);
return;

// Runs a few frames, then gives the Discord client (which sends about once a second) time to deliver
// what the command sent.
void Settle()
{
    // For example, with 3 activities received it waits until a fourth arrives or 1200 ms pass, so
    // a command that sends nothing costs the full wait.
    int before = discord.Received.Count;
    MonoBehaviour.RunFrames(5);
    discord.WaitUntil(app => app.Received.Count > before, 1200);
}

bool Run(string[] words)
{
    switch (words[0])
    {
        case "scene" when words.Length == 2:
            GameScenes.Load(words[1]);
            return true;
        case "menu":
            ZortLib.RaiseMenu();
            return true;
        case "lobby":
            ZortLib.RaiseLobby();
            return true;
        case "game":
            ZortLib.RaiseGame();
            return true;
        case "players" when words.Length == 2:
            int count = int.Parse(words[1]);
            // Old player objects are destroyed and the list is emptied before N new ones are made
            // and kept across scene loads. N of 0 or a negative N leaves none.
            PlayerController.AllPlayers.ForEach(player => Object.Destroy(player?.gameObject));
            PlayerController.AllPlayers.Clear();

            for (int i = 1; i <= count; i++)
            {
                GameObject playerObject = new GameObject("Player" + i);
                Object.DontDestroyOnLoad(playerObject);
                playerObject.AddComponent<PlayerController>();
            }

            return true;
        case "die" when words.Length == 2:
            Player(words[1]).Die();
            return true;
        // A third word is accepted only when it is "revived", and its presence is what passes
        // true.
        case "respawn" when words.Length == 2 || (words.Length == 3 && words[2] == "revived"):
            Player(words[1]).Respawn(words.Length == 3);
            return true;
        case "leave" when words.Length == 2:
            Object.Destroy(Player(words[1]).gameObject);
            return true;
        case "chaos" when words.Length == 2:
            // The invariant culture makes "0.5" parse the same under any system locale.
            WorldServer.ChaosValueNormalized = float.Parse(words[1], CultureInfo.InvariantCulture);
            return true;
        case "steam" when words.Length == 2:
            SteamUser.LocalUser = new CSteamID(ulong.Parse(words[1]));
            return true;
        // This two-word case is tested before the four-word one, and any other word count falls
        // through to the usage.
        case "steamlobby" when words.Length == 2 && words[1] == "none":
            SteamManager.CurrentLobby = null;
            return true;
        case "steamlobby" when words.Length == 4:
            CSteamID lobby = new CSteamID(ulong.Parse(words[1]));
            SteamMatchmaking.SetLobby(lobby, new CSteamID(ulong.Parse(words[2])), int.Parse(words[3]));
            SteamManager.CurrentLobby = lobby;
            return true;
        case "settings":
            GameObject.Find("ButtonFunctions").GetComponent<ButtonFunctions>().OpenSettings_Btn();
            return true;
        case "toggle" when words.Length == 2:
            // Content() is null when no active canvas exists. Inactive toggles are searched too,
            // so a hidden row can still be flipped.
            Toggle toggle = Content()?.Find(words[1])?.GetComponentInChildren<Toggle>(true);

            if (toggle == null)
            {
                Console.WriteLine("No settings row named " + words[1] + " here.");
            }
            else
            {
                toggle.isOn = !toggle.isOn;
            }

            return true;
        case "apply":
            GameObject canvas = GameObject.Find("InGameUICanvas");

            if (canvas == null)
            {
                Console.WriteLine("No settings panel in this scene.");
            }
            else
            {
                canvas.GetComponent<InitUI>().ApplyChanges_Btn();
            }

            return true;
        case "show":
            Show();
            return true;
        case "frames" when words.Length == 2:
            MonoBehaviour.RunFrames(int.Parse(words[1]));
            return true;
        default:
            return false;
    }
}

PlayerController Player(string number)
{
    return PlayerController.AllPlayers[int.Parse(number) - 1];
}

Transform Content()
{
    return GameObject.Find("InGameUICanvas")?.transform.Find("settingsPanel/Panel/Scroll View/Viewport/Content");
}

// Prints the settings panel as a player would see it.
void Show()
{
    Transform content = Content();

    if (content == null)
    {
        Console.WriteLine("No settings panel in this scene.");
        return;
    }

    GameObject canvas = GameObject.Find("InGameUICanvas");
    Console.WriteLine("Settings panel: " + (canvas.transform.Find("settingsPanel").gameObject.activeSelf ? "open" : "closed")
        + ", \"loading...\" " + (canvas.transform.Find("loading...").gameObject.activeSelf ? "shown" : "hidden"));

    for (int i = 0; i < content.childCount; i++)
    {
        Transform row = content.GetChild(i);
        Toggle toggle = row.GetComponentInChildren<Toggle>(true);
        string label = row.Find("Text/OptionText")?.GetComponent<TMPro.TMP_Text>()?.text;
        Console.WriteLine(toggle == null
            ? $"  {row.gameObject.name} (separator)"
            : $"  {row.gameObject.name}: \"{label}\" [{(toggle.isOn ? "x" : " ")}]");
    }

    Button apply = canvas.GetComponentsInChildren<Button>(true).First(button => button.gameObject.name == "ApplyButton");
    GameObject selected = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
    Console.WriteLine("  Apply: " + (apply.interactable ? "clickable" : "greyed out") + "; selected: " + (selected == null ? "nothing" : selected.name));
}
