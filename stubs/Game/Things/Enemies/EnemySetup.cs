// Stand-in for the game's EnemySetup: one spawnable monster entry (or a group) and the prefabs it spawns.
using System.Collections.Generic;
using UnityEngine;

public class EnemySetup : MonoBehaviour
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}
