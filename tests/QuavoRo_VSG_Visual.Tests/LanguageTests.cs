/*
 * Checks the language popup that the plug-in shows to the local player: when it appears, what it
 * does to the game while open, how the choice is saved per character and how an English choice
 * rewrites catalogue quests. The popup must wait for the main scene and for a player who can move.
 * While open it pauses the game, blocks input through GUIManager and frees the cursor, and it must
 * undo all of this when it goes. The choice is stored in PlayerPrefs under QuavoRo.QuestLanguage.
 * followed by the player id, so a character keeps it across respawns.
 */
using Jotunn.Managers;
using UnityEngine;
using ValheimServerGuide.Config;
using Xunit;

namespace QuavoRo_VSG_Visual.Tests
{
    public class LanguageTests
    {
        [Fact]
        public void PopupAsksPlayerInWorldAndPausesGame()
        {
            using (HostSession host = new HostSession())
            {
                host.Spawn();
                host.Run(2f);

                Assert.NotNull(host.Popup);
                Assert.NotNull(GameObject.Find("QuavoRo_Language_Artwork"));
                Assert.NotNull(GameObject.Find("QuavoRo_Language_FR"));
                Assert.NotNull(GameObject.Find("QuavoRo_Language_EN"));
                Assert.True(Game.IsPaused());
                // This cursor state is what BlockInput(true) sets together with the flag.
                Assert.True(GUIManager.IsInputBlocked);
                Assert.Equal(CursorLockMode.None, Cursor.lockState);
                Assert.True(Cursor.visible);
            }
        }

        [Fact]
        public void PopupWaitsForMainSceneAndPlayerControlAndGoesWithPlayer()
        {
            // The first session loads the start scene, where no popup may appear even with a
            // player and 3 s of frames. It is disposed before the second session opens, so their
            // plug-ins never overlap.
            using (HostSession host = new HostSession("start"))
            {
                host.Spawn();
                host.Run(3f);
                Assert.Null(host.Popup);
            }

            using (HostSession host = new HostSession())
            {
                // A player who cannot move holds the popup back, and it must appear within 2 s of
                // m_canMove turning true.
                Player player = host.Spawn(canMove: false);
                host.Run(3f);
                Assert.Null(host.Popup);

                player.m_canMove = true;
                host.Run(2f);
                Assert.NotNull(host.Popup);

                // Losing the player must close the popup and give back the pause, the input block
                // and the cursor lock set at session start.
                Object.Destroy(player.gameObject);
                host.Run(0.6f);
                Assert.Null(host.Popup);
                Assert.False(Game.IsPaused());
                Assert.False(GUIManager.IsInputBlocked);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            }
        }

        [Fact]
        public void ClickSavesChoicePerCharacterAndRestoresGame()
        {
            using (HostSession host = new HostSession())
            {
                // Choose gives the player a fresh auto id, so no choice saved by an earlier test
                // in the run can suppress this popup.
                host.Choose("fr");
                long playerId = Player.m_localPlayer.GetPlayerID();

                // With GetString's empty default, a missing key fails this check.
                Assert.Equal("fr", PlayerPrefs.GetString("QuavoRo.QuestLanguage." + playerId, string.Empty));
                Assert.Null(host.Popup);
                Assert.False(Game.IsPaused());
                Assert.False(GUIManager.IsInputBlocked);
                Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
                Assert.False(Cursor.visible);

                Object.Destroy(Player.m_localPlayer.gameObject);
                host.Run(0.6f);
                // Respawning with the same id must read the saved choice instead of asking again.
                host.Spawn(playerId);
                host.Run(2f);

                Assert.Null(host.Popup);
                Assert.Contains("choix sauvegarde charge = fr", host.Log);
            }
        }

        [Fact]
        public void ForeignSavedValueOfAnotherCharacterIsAskedAgain()
        {
            using (HostSession host = new HostSession())
            {
                // A saved value other than the two offered buttons counts as no choice, so the
                // popup comes back.
                PlayerPrefs.SetString("QuavoRo.QuestLanguage.77", "de");
                host.Spawn(77);
                host.Run(2f);

                Assert.NotNull(host.Popup);
            }
        }

        [Fact]
        public void EnglishChoiceTranslatesCatalogueQuests()
        {
            using (HostSession host = new HostSession())
            {
                host.Choose("en");
                // The checks run on CurrentConfig itself, so the English text is written into the
                // loaded entries in place, and the Description keeps its line break.
                GuidanceConfig config = ValheimServerGuide.Plugin.CurrentConfig;

                Assert.Equal("First Steps", config.Guidances[0].Title);
                Assert.Equal("Main quest", config.Guidances[0].Category);
                Assert.Equal("Gather your first resources.", config.Guidances[0].Summary);
                Assert.Equal("Gather stone.", config.Guidances[0].Steps[1].Message);
                Assert.Equal("STEP 2/2\nOBJECTIVE : Gather 5 Stones.", config.Guidances[0].Steps[1].Description);
                Assert.Equal("Stone gathered", config.Guidances[0].Steps[1].ProgressLabel);
                Assert.Equal("The Troll Hunt", config.Guidances[1].Title);
            }
        }

        [Fact]
        public void TranslationLeavesUnknownIdAndRunsOncePerConfigObject()
        {
            using (HostSession host = new HostSession())
            {
                host.Choose("en");
                GuidanceConfig config = ValheimServerGuide.Plugin.CurrentConfig;
                // The third entry stays in French, as the test's name has it for an unknown id.
                Assert.Equal("Bienvenue sur le serveur", config.Guidances[2].Title);

                // The field is edited after translation and a second of frames runs, so the same
                // config object must not be translated again.
                config.Guidances[0].Title = "Titre de VSG";
                host.Run(1f);
                Assert.Equal("Titre de VSG", config.Guidances[0].Title);

                GuidanceConfig reloaded = HostSession.LoadGuidance();
                // A newly assigned config object must be picked up within a second and translated.
                ValheimServerGuide.Plugin.CurrentConfig = reloaded;
                host.Run(1f);
                Assert.Equal("First Steps", reloaded.Guidances[0].Title);
            }
        }
    }
}
