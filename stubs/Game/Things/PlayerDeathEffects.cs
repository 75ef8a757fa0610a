// Stand-in for the game's PlayerDeathEffects: the colours a player's death burst takes from his body.
using UnityEngine;

public class PlayerDeathEffects : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Color[] colors = new Color[0];
    void Awake() { playerAvatar = GetComponentInParent<PlayerAvatar>(); }
    public Color[] GetColors()
    {
        var renderers = playerAvatar.GetComponentsInChildren<Renderer>();
        colors = new Color[renderers.Length];
        for (int i = 0; i < renderers.Length; i++) colors[i] = renderers[i].material != null ? renderers[i].material.color : Color.white;
        return colors;
    }
}
