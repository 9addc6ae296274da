// Stand-in pour TextMeshPro : un texte UI et une mise en page simple. Les
// balises riches ne prennent pas de place, chaque autre caractere avance
// d'une demi-taille de police, "\n" descend de 1,2 taille de police.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public int index;
        public float origin;
        public float ascender;
        public float descender;
    }

    public class TMP_TextInfo
    {
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public float fontSize { get; set; } = 18f;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        /// <summary>
        /// This stub uses no wrapping and no font metrics, whereas TextMeshPro measures glyphs from
        /// its font asset and can wrap to the rect. Characters start at the rect's left and top
        /// edges.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            Rect area = GetComponent<RectTransform>().rect;
            List<TMP_CharacterInfo> characters = new List<TMP_CharacterInfo>();
            float x = area.x;
            float ascender = area.y + area.height;

            for (int index = 0; index < text.Length; index++)
            {
                int tagEnd = text[index] == '<' ? text.IndexOf('>', index) : -1;

                if (tagEnd > 0)
                {
                    index = tagEnd;
                }
                else if (text[index] == '\n')
                {
                    x = area.x;
                    ascender -= fontSize * 1.2f;
                }
                else
                {
                    characters.Add(new TMP_CharacterInfo
                    {
                        index = index,
                        origin = x,
                        ascender = ascender,
                        descender = ascender - fontSize
                    });
                    x += fontSize * 0.5f;
                }
            }

            textInfo.characterInfo = characters.ToArray();
        }
    }
}
