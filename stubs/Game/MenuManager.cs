// Stand-in for the game's menus (MenuManager, its pages, buttons, sliders): pages of buttons, drawn as plain IMGUI so they can be clicked.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Pages are stacked as child GameObjects of the manager, and only the newest page, held in
/// currentPage, is drawn. PageOpen closes every page unless addedPageOnTop is true, then adds the
/// component that matches the index. OnGUI draws that page as IMGUI: a title box sized to its
/// button count, a text field for pop-ups, then one button per MenuButton from top to bottom. A
/// clicked button invokes the listeners of its UnityEngine.UI.Button. Escape opens the pause page
/// on top when no page is shown outside a menu level, and closes it again, but not while chat is
/// active. MenuPagePopUpTextInput.Confirm closes its page before the callback runs, so the callback
/// can open another page without that page being removed.
/// </summary>
public enum MenuPageIndex { Main, Lobby, Esc, Saves, ServerList, Settings, PopUpTextInput }

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public List<MenuPage> openPages = new List<MenuPage>();
    public MenuPage currentPage;

    void Awake() { instance = this; }

    public MenuPage PageOpen(MenuPageIndex menuPageIndex, bool addedPageOnTop = false)
    {
        if (!addedPageOnTop) PageCloseAll();
        var go = new GameObject("Menu Page " + menuPageIndex);
        go.transform.SetParent(transform, false);
        MenuPage page = menuPageIndex switch
        {
            MenuPageIndex.Esc => go.AddComponent<MenuPageEsc>(),
            MenuPageIndex.Lobby => go.AddComponent<MenuPageLobby>(),
            MenuPageIndex.Saves => go.AddComponent<MenuPageSaves>(),
            MenuPageIndex.ServerList => go.AddComponent<MenuPageServerList>(),
            MenuPageIndex.PopUpTextInput => go.AddComponent<MenuPagePopUpTextInput>(),
            MenuPageIndex.Main => go.AddComponent<MenuPageMain>(),
            MenuPageIndex.Settings => go.AddComponent<MenuPageSettings>(),
            _ => go.AddComponent<MenuPage>(),
        };
        page.menuPageIndex = menuPageIndex;
        openPages.Add(page);
        currentPage = page;
        return page;
    }

    public void PageClose(MenuPage page)
    {
        if (page == null) return;
        openPages.Remove(page);
        Destroy(page.gameObject);
        currentPage = openPages.Count > 0 ? openPages[openPages.Count - 1] : null;
    }

    public void PageCloseAll()
    {
        foreach (var p in openPages.ToArray()) if (p != null) Destroy(p.gameObject);
        openPages.Clear();
        currentPage = null;
    }

    public void PagePopUpTextInput(string popUpHeader, object headerIcon, Color headerColor, string bodyText, object bodyIcon, string defaultText,
        string buttonText, object buttonIcon, bool richText, int maxLength, bool hideInput, UnityAction<string> confirmEvent, UnityAction cancelEvent)
    {
        var page = (MenuPagePopUpTextInput)PageOpen(MenuPageIndex.PopUpTextInput, true);
        page.header = popUpHeader;
        page.body = bodyText;
        page.text = defaultText ?? "";
        page.maxLength = maxLength;
        page.confirmEvent = confirmEvent;
        page.AddButton(string.IsNullOrEmpty(buttonText) ? "Confirm" : buttonText, page.Confirm);
        page.AddButton("Cancel", () => { if (cancelEvent != null) cancelEvent(); PageClose(page); });
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && (ChatManager.instance == null || !ChatManager.instance.chatActive))
        {
            if (currentPage is MenuPageEsc) PageClose(currentPage);
            else if (currentPage == null && !SemiFunc.MenuLevel()) PageOpen(MenuPageIndex.Esc, true);
        }
    }

    void OnGUI()
    {
        var page = currentPage;
        if (page == null) return;
        GUI.depth = 5;
        float x = Screen.width / 2f - 160f, y = 120f;
        GameGui.Label(new Rect(x - 10f, y - 40f, 340f, 60f + 34f * (page.Buttons().Count + 2)), page.Title());
        if (page is MenuPagePopUpTextInput pop)
        {
            if (!string.IsNullOrEmpty(pop.body)) { GameGui.Label(new Rect(x, y, 320f, 24f), pop.body); y += 28f; }
            // The box takes the typing as soon as it opens.
            GUI.SetNextControlName("PopUpText");
            pop.text = GameGui.TextField(new Rect(x, y, 320f, 24f), pop.text ?? "");
            if (!pop.focused) { GUI.FocusControl("PopUpText"); pop.focused = true; }
            if (pop.maxLength > 0 && pop.text.Length > pop.maxLength) pop.text = pop.text.Substring(0, pop.maxLength);
            y += 34f;
        }
        foreach (var button in page.Buttons())
        {
            if (GameGui.Button(new Rect(x, y, 320f, 28f), button.buttonTextString))
            {
                var ui = button.GetComponent<UnityEngine.UI.Button>();
                if (ui != null) ui.Click();
            }
            y += 34f;
        }
    }
}

public class MenuPage : MonoBehaviour
{
    public MenuPageIndex menuPageIndex;
    public Transform buttonList;
    float nextY;

    protected virtual void Awake()
    {
        var list = new GameObject("Buttons");
        list.transform.SetParent(transform, false);
        buttonList = list.transform;
    }

    public virtual string Title() => menuPageIndex.ToString();

    public MenuButton AddButton(string caption, UnityAction action)
    {
        var go = new GameObject("Button - " + caption);
        go.transform.SetParent(buttonList, false);
        go.transform.localPosition = new Vector3(0f, nextY, 0f);
        nextY -= 32f;
        var ui = go.AddComponent<UnityEngine.UI.Button>();
        ui.onClick.AddListener(action);
        var button = go.AddComponent<MenuButton>();
        button.buttonTextString = caption;
        button.originalText = caption;
        button.originalButtonPosition = new Vector2(0f, go.transform.localPosition.y);
        return button;
    }

    // The active buttons, top to bottom.
    public List<MenuButton> Buttons()
    {
        var list = new List<MenuButton>(GetComponentsInChildren<MenuButton>(false));
        list.Sort((a, b) => b.transform.localPosition.y.CompareTo(a.transform.localPosition.y));
        return list;
    }
}

public class MenuButton : MonoBehaviour
{
    public string buttonTextString = "";
    public string originalText = "";
    public Vector2 originalButtonPosition;
    public MenuButtonPopUp menuButtonPopUp;
}

public class MenuButtonPopUp : MonoBehaviour
{
    public string headerText = "", bodyText = "";
}

public class MenuElementHover : MonoBehaviour
{
    public bool isHovering;
}

public class MenuPagePopUpTextInput : MenuPage
{
    public string header = "", body = "", text = "";
    public int maxLength;
    public bool focused;
    public UnityAction<string> confirmEvent;
    public override string Title() => header;

    public void Confirm()
    {
        var typed = text;
        var then = confirmEvent;
        MenuManager.instance.PageClose(this);
        if (then != null) then(typed);
    }
}

// The pause page of a level.
public class MenuPageEsc : MenuPage
{
    public MenuButton quitButton;
    public override string Title() => "Paused";

    void Start()
    {
        AddButton("Resume", () => MenuManager.instance.PageClose(this));
        AddButton("Settings", () => MenuManager.instance.PageOpen(MenuPageIndex.Settings, true));
        AddButton("Main Menu", () =>
        {
            MenuManager.instance.PageCloseAll();
            if (SemiFunc.IsMasterClientOrSingleplayer() && RunManager.instance != null) RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
        });
        quitButton = AddButton("Quit Game", () => { MenuManager.instance.PageCloseAll(); Application.Quit(); });
    }
}

// The lobby page before a run: the host starts the game.
public class MenuPageLobby : MenuPage
{
    public override string Title() => "Lobby";

    void Start()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) AddButton("Start Game", ButtonStart);
        AddButton("Invite", () => { if (SteamLobbyManager.instance != null) SteamLobbyManager.instance.OpenSteamOverlayToInvite(); });
        // Each player in the list, with a slider for their microphone volume.
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null) continue;
            var row = new GameObject("Player Listed - " + p.playerName);
            row.transform.SetParent(transform, false);
            row.AddComponent<MenuPlayerListed>().playerAvatar = p;
            var steam = new GameObject("Steam");
            steam.transform.SetParent(row.transform, false);
            steam.AddComponent<MenuElementHover>();
            steam.AddComponent<MenuPlayerListedSteam>();
            var slider = new GameObject("Mic Gain");
            slider.transform.SetParent(row.transform, false);
            slider.AddComponent<MenuElementHover>();
            var gain = slider.AddComponent<MenuSliderPlayerMicGain>();
            gain.playerAvatar = p;
            slider.AddComponent<MenuSlider>();
            var steamGain = new GameObject("Steam Gain");
            steamGain.transform.SetParent(slider.transform, false);
            steamGain.AddComponent<MenuElementHover>();
            steamGain.AddComponent<MenuElementSliderPlayerMicGainSteam>();
        }
    }

    public void ButtonStart()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || RunManager.instance == null) return;
        if (SteamLobbyManager.instance != null) SteamLobbyManager.instance.LockLobby();
        MenuManager.instance.PageCloseAll();
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
    }
}

public class MenuPageSaves : MenuPage
{
    public List<StatsManager.SaveFolder> saveFiles = new List<StatsManager.SaveFolder>();
    public string currentSaveFileName = "";
    public List<string> currentSaveFileBackups = new List<string>();
    public int maxSaveFiles = 10;
    public override string Title() => "Saves" + (string.IsNullOrEmpty(currentSaveFileName) ? "" : " - " + currentSaveFileName);

    void Start()
    {
        if (StatsManager.instance != null) saveFiles = StatsManager.instance.SaveFileGetAll();
        foreach (var f in saveFiles)
        {
            string name = f.name;
            AddButton(name, () => { currentSaveFileName = name; currentSaveFileBackups = f.backups; });
        }
        AddButton("Load Game", OnLoadGame);
        AddButton("New Game", OnNewGame);
        AddButton("Back", OnGoBack);
    }

    public void OnNewGame()
    {
        if (saveFiles.Count >= maxSaveFiles) return;
        SemiFunc.SaveFileCreate();
        MenuManager.instance.PageCloseAll();
        if (RunManager.instance != null) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
    }

    public void OnLoadGame()
    {
        if (string.IsNullOrEmpty(currentSaveFileName)) return;
        SemiFunc.SaveFileLoad(currentSaveFileName, currentSaveFileBackups);
        MenuManager.instance.PageCloseAll();
        if (RunManager.instance != null) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
    }

    public void OnGoBack()
    {
        MenuManager.instance.PageCloseAll();
        MenuManager.instance.PageOpen(MenuPageIndex.ServerList, false);
    }
}

public class MenuPageServerList : MenuPage
{
    public bool searchInProgress;
    public override string Title() => "Servers";

    void Start()
    {
        AddButton("Create Server", ButtonCreateNew);
        AddButton("Back", () => MenuManager.instance.PageCloseAll());
    }

    // The game's own Create Server: asks for a name, then a public server on a new save.
    public void ButtonCreateNew()
    {
        if (searchInProgress) return;
        MenuManager.instance.PagePopUpTextInput("Create Server", null, Color.white, "Enter a server name", null, "", "Confirm", null, false, 60, false,
            typed =>
            {
                if (DataDirector.instance != null) DataDirector.instance.networkServerName = typed;
                if (GameManager.instance != null) GameManager.instance.SetLobbyType(GameManager.LobbyTypes.Public);
                SemiFunc.SaveFileCreate();
                if (RunManager.instance != null) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LobbyMenu);
            }, null);
    }
}

// Put in the main menu scene: opens the main page.
public class MainMenuOpen : MonoBehaviour
{
    public bool opened;
    void Start()
    {
        opened = true;
        if (MenuManager.instance != null) MenuManager.instance.PageOpen(MenuPageIndex.Main);
    }
}

public class MenuPageMain : MenuPage
{
    public override string Title() => "Main Menu";

    void Start()
    {
        AddButton("Host Game", () => MenuManager.instance.PageOpen(MenuPageIndex.ServerList));
        AddButton("Settings", () => MenuManager.instance.PageOpen(MenuPageIndex.Settings, true));
        AddButton("Quit Game", () => Application.Quit());
    }
}

// Settings: the microphone test, and the choice of microphone.
public class MenuPageSettings : MenuPage
{
    public MenuSliderMicrophone microphone;
    MenuButton micButton;
    public override string Title() => "Settings - microphone level " + (microphone != null ? Mathf.RoundToInt(microphone.micLevel * 100f) + "%" : "-");

    void Start()
    {
        var mic = new GameObject("Microphone Slider");
        mic.transform.SetParent(transform, false);
        microphone = mic.AddComponent<MenuSliderMicrophone>();
        microphone.MicrophonePreviewStart();
        micButton = AddButton("Microphone: " + Shown(), NextMicrophone);
        AddButton("Back", () => MenuManager.instance.PageClose(this));
    }

    string Shown() => string.IsNullOrEmpty(microphone.currentDeviceName) ? "none" : microphone.currentDeviceName;

    // The next microphone: the player's voice starts over on it.
    void NextMicrophone()
    {
        var devices = Microphone.devices;
        if (devices.Length == 0) return;
        int i = (System.Array.IndexOf(devices, microphone.currentDeviceName) + 1) % devices.Length;
        microphone.MicrophonePreviewStop();
        microphone.currentDeviceName = devices[i];
        microphone.microphoneClip = Microphone.Start(devices[i], true, 1, 48000);
        microphone.previewing = microphone.microphoneClip != null;
        micButton.buttonTextString = "Microphone: " + Shown();
        if (PlayerVoiceChat.instance != null) PlayerVoiceChat.instance.LocalVoiceReset();
    }
}

public class MenuSlider : MonoBehaviour
{
    public Transform barPointer;
    public float value = 0.5f;
    public MenuSliderPlayerMicGain micGain;

    void Awake()
    {
        var p = new GameObject("Bar Pointer");
        p.transform.SetParent(transform, false);
        barPointer = p.transform;
        micGain = GetComponent<MenuSliderPlayerMicGain>();
        if (micGain != null && micGain.playerAvatar != null && GameManager.instance != null)
            value = GameManager.instance.PlayerMicrophoneSettingGet(micGain.playerAvatar.steamID);
    }

    void Update() { PointerLogic(); }

    // A new value (as when dragged): a player's microphone slider sets that player's volume.
    public void SetValue(float _value)
    {
        value = Mathf.Clamp01(_value);
        if (micGain != null && micGain.playerAvatar != null)
        {
            if (GameManager.instance != null) GameManager.instance.PlayerMicrophoneSettingSet(micGain.playerAvatar.steamID, value);
            if (micGain.playerAvatar.voiceChat != null) micGain.playerAvatar.voiceChat.voiceGain = value;
        }
    }

    // The pointer sits where the value is along the bar.
    void PointerLogic()
    {
        if (barPointer != null) barPointer.localPosition = new Vector3(value * 100f, 0f, 0f);
    }
}

// The microphone test of the settings page: reads the microphone and shows its level.
public class MenuSliderMicrophone : MonoBehaviour
{
    public string currentDeviceName = "";
    public float micGain = 1f, micLevel;
    public AudioClip microphoneClip;
    public bool previewing;
    readonly float[] buffer = new float[256];

    void Update()
    {
        if (previewing) MicrophonePreviewRead();
    }

    public void MicrophonePreviewStart()
    {
        var devices = Microphone.devices;
        currentDeviceName = devices.Length > 0 ? devices[0] : "";
        microphoneClip = Microphone.Start(currentDeviceName, true, 1, 48000);
        previewing = microphoneClip != null;
    }

    public void MicrophonePreviewRead()
    {
        if (microphoneClip == null) { micLevel = 0f; return; }
        int at = Microphone.GetPosition(currentDeviceName) - buffer.Length;
        if (at < 0) at += microphoneClip.samples;
        microphoneClip.GetData(buffer, Mathf.Max(0, at));
        float peak = 0f;
        foreach (float f in buffer) peak = Mathf.Max(peak, Mathf.Abs(f));
        micLevel = Mathf.Clamp01(peak * micGain);
    }

    public void MicrophonePreviewStop()
    {
        if (previewing) Microphone.End(currentDeviceName);
        previewing = false;
        micLevel = 0f;
    }

    void OnDestroy() { MicrophonePreviewStop(); }
}

public class MenuSliderPlayerMicGain : MonoBehaviour { public PlayerAvatar playerAvatar; }
public class MenuElementSliderPlayerMicGainSteam : MonoBehaviour { }
public class MenuPlayerListed : MonoBehaviour { public PlayerAvatar playerAvatar; }
public class MenuPlayerListedSteam : MonoBehaviour { }

// Plain IMGUI drawing for the game's own screens (text is recorded on repaint; a click inside a button rect presses it).
internal static class GameGui
{
    static readonly GUIStyle Style = new GUIStyle();

    public static void Label(Rect rect, string text)
    {
        var e = Event.current;
        if (e != null && e.type == EventType.Repaint) Style.Draw(rect, new GUIContent(text), false, false, false, false);
    }

    public static bool Button(Rect rect, string text)
    {
        Label(rect, text);
        var e = Event.current;
        if (e == null || e.type != EventType.MouseDown || e.button != 0 || !rect.Contains(e.mousePosition)) return false;
        e.Use();
        return true;
    }

    public static string TextField(Rect rect, string text) => GUI.TextField(rect, text, Style);
}
