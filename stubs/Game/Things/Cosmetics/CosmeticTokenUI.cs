// Stand-in for the game's CosmeticTokenUI: the row of token coins the local player holds, one element a token.
using System.Collections.Generic;
using UnityEngine;

public class CosmeticTokenUI : MonoBehaviour
{
    public static CosmeticTokenUI instance;
    public GameObject tokenPrefab;
    public List<CosmeticTokenUIElement> tokenObjects = new List<CosmeticTokenUIElement>();

    void Awake()
    {
        instance = this;
        if (tokenPrefab == null)
        {
            tokenPrefab = new GameObject("Token Template");
            tokenPrefab.transform.SetParent(transform, false);
            tokenPrefab.AddComponent<CosmeticTokenUIElement>();
            tokenPrefab.SetActive(false);
        }
    }

    void Start() { Setup(); }

    // One element for each token in the meta stack, in its order.
    public void Setup()
    {
        foreach (var e in tokenObjects) if (e != null) Destroy(e.gameObject);
        tokenObjects.Clear();
        var meta = MetaManager.instance;
        if (meta == null) return;
        CosmeticTokenUIElement previous = null;
        foreach (int kind in meta.cosmeticTokens)
        {
            var go = new GameObject("Token");
            go.transform.SetParent(transform, false);
            var element = go.AddComponent<CosmeticTokenUIElement>();
            element.rarity = (SemiFunc.Rarity)kind;
            element.Setup(previous);
            tokenObjects.Add(element);
            previous = element;
        }
    }
}

public class CosmeticTokenUIElement : MonoBehaviour
{
    public SemiFunc.Rarity rarity;
    public Color[] rarityColors = { new Color(0.40f, 0.90f, 0.45f), new Color(0.40f, 0.68f, 1f), new Color(1f, 0.50f, 0.80f), new Color(1f, 0.80f, 0.20f) };
    public Color color;
    public int place;
    public void Setup(CosmeticTokenUIElement _previous)
    {
        place = _previous != null ? _previous.place + 1 : 0;
        int k = (int)rarity;
        color = k >= 0 && k < rarityColors.Length ? rarityColors[k] : Color.white;
    }
}
