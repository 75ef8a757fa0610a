// Stand-in for the game's HUD (HealthUI, EnergyUI, CurrencyUI, LoadingUI, ShopIncreaseUI): the numbers a player sees, drawn as plain text.
using TMPro;
using UnityEngine;

public class HealthUI : MonoBehaviour
{
    public static HealthUI instance;
    public TextMeshProUGUI Text;

    void Awake()
    {
        instance = this;
        Text = GetComponent<TextMeshProUGUI>();
    }

    void Update()
    {
        var me = PlayerAvatar.instance;
        if (Text != null && me != null && me.playerHealth != null) Text.text = me.playerHealth.health + "/" + me.playerHealth.maxHealth;
    }

    // The HUD line at the top left of the screen.
    void OnGUI()
    {
        var me = PlayerAvatar.instance;
        if (me == null || me.playerHealth == null || (LoadingUI.instance != null && LoadingUI.instance.gameObject.activeSelf)) return;
        GUI.depth = 50;
        string line = me.deadSet ? "DEAD" : "Health " + me.playerHealth.health + "/" + me.playerHealth.maxHealth;
        var pc = PlayerController.instance;
        if (pc != null) line += "   Energy " + Mathf.RoundToInt(pc.EnergyCurrent) + "/" + Mathf.RoundToInt(pc.EnergyStart);
        if (CurrencyUI.instance != null) line += "   $" + SemiFunc.DollarGetString(CurrencyUI.instance.currency) + "K";
        GameGui.Label(new Rect(20f, 10f, 600f, 24f), line);
    }
}

public class EnergyUI : MonoBehaviour
{
    public static EnergyUI instance;
    public TextMeshProUGUI Text;

    void Awake() { instance = this; Text = GetComponent<TextMeshProUGUI>(); }

    void Update()
    {
        var pc = PlayerController.instance;
        if (Text != null && pc != null) Text.text = Mathf.RoundToInt(pc.EnergyCurrent) + "/" + Mathf.RoundToInt(pc.EnergyStart);
        // Its rect lies where the HUD line shows the energy number (screen space, origin bottom left).
        if (Text != null) { Text.fontSize = 16f; Text.rectTransform.sizeDelta = new Vector2(40f, 16f); Text.rectTransform.position = new Vector3(210f, Screen.height - 18f, 0f); }
    }
}

public class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;
    public int currency;
    public TextMeshProUGUI Text;

    void Awake() { instance = this; Text = GetComponent<TextMeshProUGUI>(); }

    // Reads the team's money again from the run stats.
    public void FetchCurrency()
    {
        currency = SemiFunc.StatGetRunCurrency();
        if (Text != null) Text.text = "$" + SemiFunc.DollarGetString(currency) + "K";
    }

    void Update() { if (currency != SemiFunc.StatGetRunCurrency()) FetchCurrency(); }
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    void Awake() { instance = this; }

    void OnGUI()
    {
        GUI.depth = 0;
        var run = RunManager.instance;
        GameGui.Label(new Rect(Screen.width / 2f - 100f, Screen.height / 2f, 300f, 24f),
            "Loading " + (run != null && run.levelCurrent != null ? run.levelCurrent.NarrativeName : "") + "...");
    }
}

public class ShopIncreaseUI : MonoBehaviour
{
    public static ShopIncreaseUI instance;
    public int lastIncrease;
    public float showTimer;
    void Awake() { instance = this; }

    public void ShowIncrease(int _amount, float _time)
    {
        lastIncrease = _amount;
        showTimer = _time;
    }

    void Update() { if (showTimer > 0f) showTimer -= Time.deltaTime; }

    void OnGUI()
    {
        if (showTimer <= 0f) return;
        GameGui.Label(new Rect(20f, Screen.height - 60f, 300f, 24f), "+$" + SemiFunc.DollarGetString(lastIncrease) + "K");
    }
}
