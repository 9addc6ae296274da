// Stand-in pour Valheim Server Guide (VSG), le mod dont le plug-in decore le
// Codex : sa configuration de quetes et son Codex, que l'hote ouvre avec les
// quetes revelees, ou il choisit une quete a une etape, puis qu'il ferme.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using ValheimServerGuide.Config;

namespace ValheimServerGuide
{
    public static class Plugin
    {
        public static GuidanceConfig CurrentConfig { get; set; }
    }
}

namespace ValheimServerGuide.Config
{
    public class GuidanceConfig
    {
        public List<GuidanceEntry> Guidances { get; set; } = new List<GuidanceEntry>();
    }

    public class GuidanceEntry
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Summary { get; set; }
        public List<GuidanceStep> Steps { get; set; } = new List<GuidanceStep>();
    }

    public class GuidanceStep
    {
        public string Message { get; set; }
        public string Description { get; set; }
        public string ProgressLabel { get; set; }
        public GuidanceTrigger Trigger { get; set; }
    }

    public class GuidanceTrigger
    {
        public string Type { get; set; }
        public string Item { get; set; }
        public string Creature { get; set; }
        public List<GuidanceGoal> Goals { get; set; } = new List<GuidanceGoal>();
    }

    public class GuidanceGoal
    {
        public string Item { get; set; }
    }
}

namespace ValheimServerGuide.Display
{
    public class GuidanceCodex : MonoBehaviour
    {
        public const float PanelWidth = 1000f;
        public const float PanelHeight = 640f;

        private GuidanceEntry _selected;
        private List<GameObject> _guideRows = new List<GameObject>();
        private TextMeshProUGUI _titleText;
        private TextMeshProUGUI _bodyText;
        private GameObject _root;
        private Transform _panel;

        public void Open(List<GuidanceEntry> revealed)
        {
            if (_root == null)
            {
                Build();
            }

            foreach (GameObject row in _guideRows)
            {
                Destroy(row);
            }

            _guideRows.Clear();

            foreach (GuidanceEntry entry in revealed)
            {
                GameObject row = new GameObject("VSG_GuideRow_" + entry.Id, typeof(RectTransform));
                row.transform.SetParent(_panel, false);
                _guideRows.Add(row);
            }

            _selected = null;
            _titleText.text = "Codex";
            _bodyText.text = string.Empty;
            _root.SetActive(true);
        }

        public void Select(GuidanceEntry entry, int stepIndex)
        {
            _selected = entry;
            _titleText.text = entry.Title;
            _bodyText.text = entry.Steps[stepIndex].Description;
        }

        public void Close()
        {
            _root.SetActive(false);
        }

        private void OnDestroy()
        {
            Destroy(_root);
        }

        private void Build()
        {
            _root = new GameObject("VSG_CodexRoot", typeof(RectTransform), typeof(Canvas));
            _root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

            RectTransform panel = AddChild(_root.transform, "VSG_CodexPanel", false);
            panel.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            _panel = panel;

            RectTransform title = AddChild(panel, "VSG_TitleText", true);
            title.anchorMin = new Vector2(0f, 1f);
            title.anchorMax = new Vector2(1f, 1f);
            title.pivot = new Vector2(0.5f, 1f);
            title.sizeDelta = new Vector2(-80f, 60f);
            title.anchoredPosition = new Vector2(0f, -30f);
            _titleText = title.GetComponent<TextMeshProUGUI>();

            RectTransform body = AddChild(panel, "VSG_BodyContent", true);
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            body.offsetMin = new Vector2(40f, 40f);
            body.offsetMax = new Vector2(-40f, -110f);
            _bodyText = body.GetComponent<TextMeshProUGUI>();
        }

        private static RectTransform AddChild(Transform parent, string name, bool withText)
        {
            GameObject child = withText
                ? new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI))
                : new GameObject(name, typeof(RectTransform));
            child.transform.SetParent(parent, false);
            return child.GetComponent<RectTransform>();
        }
    }
}
