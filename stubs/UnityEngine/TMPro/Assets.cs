// Stand-in for the Unity engine's TextMeshPro package: font and sprite assets, settings.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_TextElement
    {
        public Glyph glyph { get; set; }
    }

    public class TMP_SpriteCharacter : TMP_TextElement
    {
        public string name { get; set; }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteCharacter> spriteCharacterTable { get; set; } = new List<TMP_SpriteCharacter>();

        public int GetSpriteIndexFromName(string name)
        {
            for (int i = 0; i < spriteCharacterTable.Count; i++)
                if (spriteCharacterTable[i] != null && spriteCharacterTable[i].name == name) return i;
            return -1;
        }
    }

    public class TMP_Settings : ScriptableObject
    {
        /// <summary>
        /// Settable here, unlike TextMeshPro, where it only reads the project's TMP Settings asset.
        /// </summary>
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }
}
