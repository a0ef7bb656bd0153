// Stand-in for Unity's UI, event system, text core and TextMeshPro types, with the members UITweaks uses.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public int constraintCount;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() => current = this;

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace UnityEngine.TextCore
{
    public struct GlyphRect(int x, int y, int width, int height)
    {
        public int x = x, y = y, width = width, height = height;
    }

    public class Glyph
    {
        public GlyphRect glyphRect;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";

        public void SetText(string sourceText, bool syncTextInputBox = true) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SpriteGlyph : Glyph
    {
        public Sprite sprite;
    }

    public class TMP_SpriteCharacter(string name, Glyph glyph)
    {
        /// <summary>
        /// In TextMeshPro, setting the name recomputes the hash, but here name is a plain field, so
        /// changing it leaves hashCode unchanged.
        /// </summary>
        public string name = name;
        public int hashCode = TMP_TextUtilities.GetSimpleHashCode(name);
        public Glyph glyph = glyph;
    }

    public class TMP_SpriteAsset : Object
    {
        public Texture spriteSheet;
        public List<TMP_SpriteCharacter> spriteCharacterTable = new();
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new();

        /// <summary>The asset holding the sprite whose name has this hash, searched in the fallbacks too when asked.</summary>
        public static TMP_SpriteAsset SearchForSpriteByHashCode(TMP_SpriteAsset spriteAsset, int hashCode,
            bool includeFallbacks, out int spriteIndex)
        {
            // TextMeshPro also falls back to TMP_Settings.defaultSpriteAsset and skips assets it
            // has already searched; this stub searches only the given asset and its fallbacks, and
            // keeps no record of assets already visited.
            spriteIndex = spriteAsset?.spriteCharacterTable.FindIndex(c => c.hashCode == hashCode) ?? -1;
            if (spriteIndex >= 0)
            {
                return spriteAsset;
            }
            foreach (TMP_SpriteAsset fallback in includeFallbacks && spriteAsset != null ? spriteAsset.fallbackSpriteAssets : [])
            {
                if (SearchForSpriteByHashCode(fallback, hashCode, true, out spriteIndex) is { } found)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public static class TMP_Settings
    {
        /// <summary>Carries a "Health" sprite whose art is a blank placeholder.</summary>
        public static TMP_SpriteAsset defaultSpriteAsset = new TMP_SpriteAsset
        {
            name = "Default Sprite Asset",
            spriteSheet = new Texture2D(64, 64),
            spriteCharacterTable = { new TMP_SpriteCharacter("Health", new Glyph { glyphRect = new GlyphRect(0, 0, 32, 32) }) },
        };
    }

    public static class TMP_TextUtilities
    {
        public static int GetSimpleHashCode(string s)
        {
            int hashCode = 0;
            foreach (char c in s)
            {
                hashCode = ((hashCode << 5) + hashCode) ^ c;
            }
            return hashCode;
        }
    }
}
