/*
 * Drives the Codex through HostSession and checks what the plug-in adds to it: a header image
 * fitted over the panel's top edge, a welcome page for an empty Codex, English catalogue text, an
 * item icon beside the highlighted objective label, logged diagnostics and a full teardown. Each
 * test opens its own session, which reloads guidance.json into CurrentConfig, so tests that edit
 * entries in place leave nothing behind for the next. Open and Select only set what is shown, and
 * the plug-in reacts over later frames, so every check waits on host.Run first.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimServerGuide.Config;
using ValheimServerGuide.Display;
using Xunit;

namespace QuavoRo_VSG_Visual.Tests
{
    public class CodexTests
    {
        /// <summary>
        /// Returns the four world corners in Unity's order: bottom-left, top-left, top-right,
        /// bottom-right. So [2].x - [0].x is the width and [1].y - [0].y is the height, which the
        /// tests compare with screen pixels on the overlay canvas. GameObject.Find sees only active
        /// objects, so the Codex must be open.
        /// </summary>
        private static Vector3[] Corners(string objectName)
        {
            Vector3[] corners = new Vector3[4];
            GameObject.Find(objectName).GetComponent<RectTransform>().GetWorldCorners(corners);
            return corners;
        }

        [Fact]
        public void HeaderStandsOnPanelAtItsWidthWithPngRatio()
        {
            using (HostSession host = new HostSession())
            {
                // Set after the session's 1920x1080 so the full-size header fits. If the panel
                // keeps its built 1000x640, centred, its top is at 720 + 320 = 1040. An 820-wide
                // header, 273.3 high and overlapping the panel by 4%, then reaches about 1040 -
                // 10.9 + 273.3 = 1302, under 1440.
                Screen.SetResolution(1920, 1440, true);
                host.OpenCodex(new List<GuidanceEntry>());
                host.Run(0.6f);

                Vector3[] header = Corners("QuavoRo_GrandLivre_Header");
                Vector3[] panel = Corners("VSG_CodexPanel");
                float width = header[2].x - header[0].x;
                float height = header[1].y - header[0].y;

                // The header keeps a 3:1 ratio, the same as the 1200x400 PNG that the start log
                // reports, and its bottom edge sits 4% of its height below the panel top, so it
                // overlaps the panel by that much.
                Assert.Equal(820f, width, 2);
                Assert.Equal(width / 3f, height, 2);
                Assert.Equal(panel[1].y - height * 0.04f, header[0].y, 2);
            }
        }

        [Fact]
        public void HeaderShrinksBelowScreenTopAndComesBackWithRebuiltCodex()
        {
            using (HostSession host = new HostSession())
            {
                GuidanceCodex codex = host.OpenCodex(new List<GuidanceEntry>());
                host.Run(0.6f);

                Vector3[] header = Corners("QuavoRo_GrandLivre_Header");
                float width = header[2].x - header[0].x;
                float height = header[1].y - header[0].y;
                // At the session's 1080 height the full header cannot fit. With the panel top at
                // 540 + 320 = 860, the header's top edge is at 860 + 0.96h. Keeping that 8 px
                // under the screen top gives h = 212 / 0.96 ≈ 220.8 and a width of about 662.5,
                // less than 820.
                Assert.True(width < 820f);
                Assert.Equal(3f, width / height, 2);
                Assert.Equal(1080f - 8f, header[0].y + height * 0.04f + height * 0.96f, 2);

                // Destroying the Codex object runs its OnDestroy, which destroys the canvas root
                // with the panel and the header under it. The plug-in must then attach a fresh
                // header to the next Codex.
                Object.Destroy(codex.gameObject);
                host.OpenCodex(new List<GuidanceEntry>());
                host.Run(1.1f);

                // GameObject.Find returns an active object by name, so this reaches the new panel
                // only once the old root is gone.
                Transform panel = GameObject.Find("VSG_CodexPanel").transform;
                Assert.NotNull(panel.Find("QuavoRo_VSG_VisualRoot").Find("QuavoRo_GrandLivre_Header"));
                // FindObjectsOfTypeAll also counts inactive objects, so exactly one match means no
                // old header was left behind next to the new one.
                Assert.Single(
                    Resources.FindObjectsOfTypeAll<Image>(),
                    image => image.name == "QuavoRo_GrandLivre_Header");
            }
        }

        [Fact]
        public void EmptyCodexShowsWelcomePageOnce()
        {
            using (HostSession host = new HostSession())
            {
                host.OpenCodex(new List<GuidanceEntry>());
                host.Run(2f);

                // With no revealed entries, the plug-in replaces the "Codex" title and the empty
                // body that Open sets with the bilingual welcome page. Its log line, counted over
                // about 20 frames, must appear once, so the page is applied once per opening and
                // not on every frame.
                Assert.Equal("QUAVORO — GRAND LIVRE", host.Title.text);
                Assert.Contains("BIENVENUE DANS QUAVORO", host.Body.text);
                Assert.Contains("WELCOME TO QUAVORO", host.Body.text);
                Assert.Equal(1, host.Count("PAGE ACCUEIL QUAVORO : affichee"));
            }
        }

        [Fact]
        public void WelcomePageWithheldWhenRowsExist()
        {
            using (HostSession host = new HostSession())
            {
                // CurrentConfig holds the entries of guidance.json, so Open builds rows. The title
                // that Open sets must then stay, and the welcome marker must not reach the body.
                host.OpenCodex(ValheimServerGuide.Plugin.CurrentConfig.Guidances);
                host.Run(0.6f);

                Assert.Equal("Codex", host.Title.text);
                Assert.DoesNotContain("QUAVORO_WELCOME_PAGE", host.Body.text);
            }
        }

        [Fact]
        public void Quest0001ShowsCatalogueTextOfDisplayedStep()
        {
            using (HostSession host = new HostSession())
            {
                host.Choose("en");
                // This entry comes from a fresh load, not from CurrentConfig, so the English
                // asserts on shown itself require the plug-in to rewrite the displayed entry in
                // place.
                GuidanceEntry shown = HostSession.LoadGuidance().Guidances[0];
                GuidanceCodex codex = host.OpenCodex(new List<GuidanceEntry> { shown });
                // Step index 1 is the second step, shown as "STEP 2/2". Select writes its
                // Description straight into the body before any frame runs.
                codex.Select(shown, 1);

                // Le premier passage lit "ETAPE 2", les suivants "STEP 2".
                host.Run(2f);

                Assert.Equal("First Steps", host.Title.text);
                Assert.StartsWith("STEP 2/2", host.Body.text);
                Assert.Contains("Gather 5 Stones.", host.Body.text);
                Assert.Equal("First Steps", shown.Title);
                Assert.Equal("Gather stone.", shown.Steps[1].Message);
                Assert.Equal("STEP 2/2\nOBJECTIVE : Gather 5 Stones.", shown.Steps[1].Description);
                Assert.Equal("Stone gathered", shown.Steps[1].ProgressLabel);
            }
        }

        [Fact]
        public void ObjectiveLabelIsHighlightedWithItemIconBeforeItsText()
        {
            using (HostSession host = new HostSession())
            {
                // AddItem registers a Wood prefab, and the objective of guidances[0] step 0 must
                // resolve to its icon; Assert.Same below checks for that very sprite object.
                Sprite wood = host.AddItem("Wood", "Bois");
                List<GuidanceEntry> guidances = ValheimServerGuide.Plugin.CurrentConfig.Guidances;
                GuidanceCodex codex = host.OpenCodex(guidances);
                codex.Select(guidances[0], 0);
                host.Run(2f);

                TextMeshProUGUI body = host.Body;
                Assert.Contains("<color=#FFD34E><u><b>OBJECTIF :</b></u></color>", body.text);
                // The label must be coloured, underlined and bold, and the body font must be 18 ×
                // 1.75 = 31.5.
                Assert.Equal(18f * 1.75f, body.fontSize);

                Transform icon = body.transform.Find("QuavoRo_Auto_ObjectiveIcon");
                Assert.Same(wood, icon.GetComponent<Image>().sprite);

                // The icon is placed from the first rendered character of the objective text.
                // characterInfo.index gives each character's position in body.text, tags included,
                // so matching it to IndexOf("Ramasse") finds that character.
                int textStart = body.text.IndexOf("Ramasse");
                TMP_CharacterInfo first = System.Array.Find(
                    body.textInfo.characterInfo,
                    character => character.index == textStart);
                // The icon's local position must be 36 units left of that character's origin and
                // halfway between its ascender and descender, in the body's local space, where TMP
                // reports character positions.
                Assert.Equal(first.origin - 36f, icon.localPosition.x, 2);
                Assert.Equal((first.ascender + first.descender) / 2f, icon.localPosition.y, 2);
            }
        }

        [Fact]
        public void IconFallsBackFromGoalToCreatureTrophyToItemNamed()
        {
            using (HostSession host = new HostSession())
            {
                // Four items are registered so each lookup below lands on a distinct sprite, and
                // Assert.Same tells which one the plug-in picked.
                Sprite stone = host.AddItem("Stone", "Pierre");
                Sprite troll = host.AddItem("TrophyForestTroll", "Trophée de troll");
                Sprite neck = host.AddItem("TrophyNeck", "Trophée de neck");
                Sprite flint = host.AddItem("Flint", "Silex");
                List<GuidanceEntry> guidances = ValheimServerGuide.Plugin.CurrentConfig.Guidances;
                GuidanceCodex codex = host.OpenCodex(guidances);

                codex.Select(guidances[0], 1);
                host.Run(0.6f);
                Assert.Same(stone, GameObject.Find("QuavoRo_Auto_ObjectiveIcon").GetComponent<Image>().sprite);

                codex.Select(guidances[1], 0);
                host.Run(0.6f);
                Assert.Same(troll, GameObject.Find("QuavoRo_Auto_ObjectiveIcon").GetComponent<Image>().sprite);

                // Only the trigger's Creature changes and Select is not called again, so the
                // plug-in must re-read the shown step on later frames. "Neck" must lead to the
                // TrophyNeck sprite, which is "Trophy" plus the creature name.
                guidances[1].Steps[0].Trigger.Creature = "Neck";
                host.Run(0.6f);
                Assert.Same(neck, GameObject.Find("QuavoRo_Auto_ObjectiveIcon").GetComponent<Image>().sprite);

                // guidances[2] step 0 must reach Flint through the last fallback named in the
                // test.
                codex.Select(guidances[2], 0);
                host.Run(0.6f);
                Assert.Same(flint, GameObject.Find("QuavoRo_Auto_ObjectiveIcon").GetComponent<Image>().sprite);
            }
        }

        [Fact]
        public void IconGoesWithoutLabelOrSpriteAndWhenCodexCloses()
        {
            using (HostSession host = new HostSession())
            {
                host.AddItem("Wood", "Bois");
                List<GuidanceEntry> guidances = ValheimServerGuide.Plugin.CurrentConfig.Guidances;
                GuidanceCodex codex = host.OpenCodex(guidances);
                // The body transform is taken while the Codex is open, because host.Body uses
                // GameObject.Find, which no longer sees it after Close.
                Transform body = host.Body.transform;

                codex.Select(guidances[0], 0);
                host.Run(0.6f);
                Assert.NotNull(body.Find("QuavoRo_Auto_ObjectiveIcon"));

                // Without the "OBJECTIF :" label in the text, the icon must be removed.
                guidances[2].Steps[0].Description = "ÉTAPE 1/1\nParle au Jarl.";
                codex.Select(guidances[2], 0);
                host.Run(0.6f);
                Assert.Null(body.Find("QuavoRo_Auto_ObjectiveIcon"));

                // Reselecting guidances[0] first brings the icon back, so each later Null shows a
                // removal rather than an icon that never appeared.
                codex.Select(guidances[0], 0);
                host.Run(0.6f);
                // The label is present this time, so, as the test's name has it, the icon must go
                // for lack of a sprite; this test registers only Wood.
                guidances[2].Steps[0].Description = "ÉTAPE 1/1\nOBJECTIF : Parle au Jarl.";
                codex.Select(guidances[2], 0);
                host.Run(0.6f);
                Assert.Null(body.Find("QuavoRo_Auto_ObjectiveIcon"));

                codex.Select(guidances[0], 0);
                host.Run(0.6f);
                codex.Close();
                host.Run(0.6f);
                // Transform.Find also searches inactive children, so Null here means the icon was
                // destroyed or detached on Close, not merely hidden along with the root.
                Assert.Null(body.Find("QuavoRo_Auto_ObjectiveIcon"));
            }
        }

        [Fact]
        public void DiagnosticsDumpOncePerOpeningAndLogEachSelectionChange()
        {
            using (HostSession host = new HostSession())
            {
                List<GuidanceEntry> guidances = ValheimServerGuide.Plugin.CurrentConfig.Guidances;
                GuidanceCodex codex = host.OpenCodex(guidances);
                host.Run(1.1f);
                codex.Select(guidances[0], 0);
                host.Run(1.1f);
                codex.Select(guidances[0], 1);
                host.Run(1.1f);

                // The dump is counted across the whole log, so it must appear once per opening,
                // however many frames pass.
                Assert.Equal(1, host.Count("] VSG GUIDANCECODEX GLOBAL RUNTIME DIAGNOSTIC"));
                // Selecting step 0 and then step 1 of the same entry are two selection changes, so
                // the id line appears twice. The step is logged one-based, so index 1 shows as
                // Step=2.
                Assert.Equal(2, host.Count("VSG LIVE SELECTED : Id=quavoro_v8_main_0001"));
                Assert.Contains("Step=2 | Trigger=CollectAll | Item=Stone", host.Log);

                codex.Close();
                host.Run(0.6f);
                // Reopening the same Codex after Close counts as a new opening and must add
                // exactly one more dump.
                codex.Open(guidances);
                host.Run(0.6f);
                Assert.Equal(2, host.Count("] VSG GUIDANCECODEX GLOBAL RUNTIME DIAGNOSTIC"));
            }
        }

        [Fact]
        public void DestroyingPluginRestoresGameRemovesIconAndFreesSprites()
        {
            using (HostSession host = new HostSession())
            {
                // The troll trophy gives guidances[1] its icon. The spawned player, with a
                // 2-second run, brings up the language popup, which pauses the game and blocks
                // input.
                host.AddItem("TrophyForestTroll", "Trophée de troll");
                host.Spawn();
                host.Run(2f);
                List<GuidanceEntry> guidances = ValheimServerGuide.Plugin.CurrentConfig.Guidances;
                GuidanceCodex codex = host.OpenCodex(guidances);
                codex.Select(guidances[1], 0);
                host.Run(0.6f);
                Transform body = host.Body.transform;
                // The sprites are kept before the teardown so their destruction can be checked
                // afterwards.
                Sprite header = GameObject.Find("QuavoRo_GrandLivre_Header").GetComponent<Image>().sprite;
                Sprite language = GameObject.Find("QuavoRo_Language_Artwork").GetComponent<Image>().sprite;
                Assert.NotNull(body.Find("QuavoRo_Auto_ObjectiveIcon"));
                Assert.True(Game.IsPaused());

                // No Run follows, so all the cleanup below must already hold when Destroy returns.
                Object.Destroy(host.PluginObject);

                Assert.Null(host.Popup);
                Assert.False(Game.IsPaused());
                Assert.False(GUIManager.IsInputBlocked);
                // BlockInput(false) only clears the flag and leaves the cursor alone, so relocking
                // and hiding the cursor, back to the session's starting state, is left to the
                // plug-in.
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);
                Assert.Null(body.Find("QuavoRo_Auto_ObjectiveIcon"));
                // Unity's == reports a destroyed object as null, so both the sprite and its
                // texture must be destroyed, not just dropped.
                Assert.True(header == null && header.texture == null);
                Assert.True(language == null && language.texture == null);
            }
        }
    }
}
