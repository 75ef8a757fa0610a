// Stand-in for the game's PlayerNameChecker: keeps a player's shown name in step with his Steam name.
using UnityEngine;

public class PlayerNameChecker : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public string shownName = "";
    void Awake() { playerAvatar = GetComponentInParent<PlayerAvatar>(); }
    void Update()
    {
        if (playerAvatar.steamID.Length == 0) return;
        shownName = SemiFunc.PlayerGetName(playerAvatar);
    }
}
