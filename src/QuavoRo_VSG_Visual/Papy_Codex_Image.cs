/*
 * Extends the ValheimServerGuide codex window from outside, with all work driven by a poll that
 * runs every half second from Update. For each local character it asks once for French or English
 * through a modal image popup, stores the answer in PlayerPrefs, and rewrites the guide's loaded
 * quest texts from an embedded JSON catalogue. While the codex root object is active, it injects a
 * header image above the codex panel, fills an empty book with a welcome page, restyles the
 * objective label, and places an item or trophy icon next to it. It also logs reflective
 * diagnostics of the guide's GuidanceCodex component. All access to the guide's internals goes
 * through reflection on member names such as _selected, Steps and Trigger, and the per-opening
 * state is cleared on every poll while the codex is closed.
 */
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ValheimServerGuide.Config;

namespace ObleTix
{
    /// <summary>
    /// BepInEx instantiates this MonoBehaviour when it loads plugins. BepInDependency makes BepInEx
    /// load the plugin with GUID com.valheimserverguide first, and this class also uses
    /// ValheimServerGuide.Plugin.CurrentConfig and GuidanceConfig directly, so that assembly must
    /// be present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.valheimserverguide")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Identity under which BepInEx knows this plugin, for example in dependency declarations;
        /// it is independent of the display name below.
        /// </summary>
        public const string PluginGuid = "renbenor.quavoro.vsgvisual";
        public const string PluginName = "QuavoRo VSG Visual";
        /// <summary>
        /// Version handed to BepInEx through the attribute; the startup banner in Awake prints its
        /// own text and does not read this constant.
        /// </summary>
        public const string PluginVersion = "0.3.7";

        /// <summary>
        /// Shared logger, assigned from the plugin's own Logger at the very start of Awake; every
        /// method here logs through it, so nothing that logs may run before Awake has set it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Name of the guide's codex root GameObject; Update looks it up with GameObject.Find,
        /// which returns only active objects, so a hidden or destroyed codex is treated as closed.
        /// </summary>
        private const string CodexRootName =
            "VSG_CodexRoot";

        /// <summary>
        /// Name of the panel inside the codex root whose rect sets the header size and which
        /// becomes the header container's parent; it is found by a depth-first search.
        /// </summary>
        private const string CodexPanelName =
            "VSG_CodexPanel";

        /// <summary>
        /// Name of the container created under the codex panel; CreateQuavoRoVisual checks the
        /// panel's direct children for it and adopts an existing one instead of building a second
        /// header.
        /// </summary>
        private const string VisualRootName =
            "QuavoRo_VSG_VisualRoot";

        /// <summary>
        /// Name given to the header Image object inside the container.
        /// </summary>
        private const string HeaderObjectName =
            "QuavoRo_GrandLivre_Header";

        /// <summary>
        /// Manifest resource name of the embedded header PNG; it must match the embedded name
        /// exactly, otherwise the loader logs every embedded resource name so the mismatch can be
        /// spotted.
        /// </summary>
        private const string HeaderResourceName =
            "ObleTix.Assets." +
            "QuavoRo_GrandLivre_Header.png";

        /// <summary>
        /// Name of the popup's root canvas; CreateLanguageChoicePopup first searches the scene for
        /// an object with this name and adopts it instead of creating another.
        /// </summary>
        private const string LanguagePopupRootName =
            "QuavoRo_QuestLanguage_Popup";

        /// <summary>
        /// Manifest resource name of the PNG drawn as the whole language-choice screen, including
        /// the drawn buttons that the invisible click zones sit on.
        /// </summary>
        private const string LanguageSelectionResourceName =
            "ObleTix.Assets." +
            "QuavoRo_Language_Selection.png";

        /// <summary>
        /// Manifest resource name of the JSON catalogue holding, per quest id, the French source
        /// texts and the English texts for the quest and each of its steps.
        /// </summary>
        private const string EnglishCatalogueResourceName =
            "ObleTix.Assets.Languages." +
            "QuavoRo_GrandLivre_V8_EN.json";

        // Le fronton est legerement
        // plus etroit que le Codex reel.
        private const float HeaderWidthFactor
            = 0.82f;

        // Chevauchement HAUT :
        // 4 % de la hauteur du fronton.
        private const float HeaderOverlapFactor
            = 0.04f;

        /// <summary>
        /// Unscaled time of the next allowed poll; Time.unscaledTime ignores Time.timeScale, so a
        /// pause or any other time-scale change neither slows nor stops polling.
        /// </summary>
        private float _nextCheckTime;
        /// <summary>
        /// Whether the previous poll saw the codex open; it turns opening and closing into single
        /// events for logging and for icon cleanup.
        /// </summary>
        private bool _codexWasOpen;
        /// <summary>
        /// Set after the first missing-header warning, so the warning is written once even though
        /// CreateQuavoRoVisual is retried on every open poll while no header exists.
        /// </summary>
        private bool _missingHeaderWarningShown;

        /// <summary>
        /// The single objective icon created under the codex body text, or null when none is shown;
        /// DestroyObjectiveIcon also removes same-named strays this field no longer points to.
        /// </summary>
        private GameObject
            _objectiveIconObject;

        private string _lastObjectiveText
            = string.Empty;

        /// <summary>
        /// Text component whose base font size was last captured; comparing against it keeps the
        /// enlargement from compounding, because the size is set from the saved original on every
        /// poll.
        /// </summary>
        private Component
            _scaledBodyTextComponent;

        /// <summary>
        /// Font size read from that component before it was first enlarged.
        /// </summary>
        private float _originalBodyFontSize;

        /// <summary>
        /// True once the GuidanceCodex diagnostic dump has been written for the current opening;
        /// cleared on each poll while the codex is closed.
        /// </summary>
        private bool _guidanceCodexDumped;
        /// <summary>
        /// Codex root seen on the last open poll; a different object there means the guide rebuilt
        /// its window and the header must be injected again.
        /// </summary>
        private GameObject _currentCodexRoot;
        /// <summary>
        /// Container holding the injected header; it stays null until injection succeeds, which
        /// makes Update retry the injection on every open poll.
        /// </summary>
        private GameObject _visualRoot;
        /// <summary>
        /// Root canvas of the language popup, or null when the popup is not shown.
        /// </summary>
        private GameObject _languagePopupRoot;
        /// <summary>
        /// True once a language is known for the current character, from a click or from
        /// PlayerPrefs; it stops all popup logic until the player object changes.
        /// </summary>
        private bool _languageChoiceMadeThisSession;
        /// <summary>
        /// Guard pairing EnterLanguageChoiceModalState with RestoreLanguageChoiceModalState: entry
        /// does nothing while it is set, and restore does nothing while it is clear.
        /// </summary>
        private bool _languagePopupPausedGame;
        /// <summary>
        /// Whether the game was already paused before the popup, so restoring does not unpause a
        /// pause the popup did not start.
        /// </summary>
        private bool _languagePopupGameWasAlreadyPaused;
        /// <summary>
        /// Whether GUIManager.BlockInput(true) was issued and still needs its matching false.
        /// </summary>
        private bool _languagePopupInputBlocked;
        /// <summary>
        /// Cursor visibility captured on entry into the modal state and put back on exit.
        /// </summary>
        private bool _languagePopupPreviousCursorVisible;
        /// <summary>
        /// Header texture and sprite, built once in Awake and destroyed in OnDestroy; both must be
        /// non-null for the header to be injected.
        /// </summary>
        private Texture2D _headerTexture;
        private Sprite _headerSprite;
        /// <summary>
        /// Language-choice texture and sprite, built once in Awake and destroyed in OnDestroy;
        /// without the sprite the popup is not created.
        /// </summary>
        private Texture2D _languageSelectionTexture;
        private Sprite _languageSelectionSprite;
        /// <summary>
        /// True only after the catalogue passed every check and parsed; both language updaters
        /// require it together with _englishCatalogueRoot.
        /// </summary>
        private bool _englishCatalogueLoaded;
        /// <summary>
        /// Last logged quest/step/trigger/item signature, so the live selection is logged only when
        /// it changes; it is reset on close, so the first selection of the next opening is logged
        /// again.
        /// </summary>
        private string _lastLiveSelectedSignature
            = string.Empty;
        /// <summary>
        /// Parsed catalogue. Code reads quests.&lt;id&gt;.en or quests.&lt;id&gt;.source_fr for
        /// title, category and summary, and quests.&lt;id&gt;.steps[i] with the same two language
        /// keys for message, description and progress_label.
        /// </summary>
        private JObject _englishCatalogueRoot;

        /// <summary>
        /// Unity instance id of the local Player object last seen; -1 stands for none, so the first
        /// player seen counts as a change.
        /// </summary>
        private int _currentPlayerInstanceId
            = -1;
        /// <summary>
        /// Chosen quest language: "fr", "en", or empty while unknown; every consumer ignores any
        /// other value.
        /// </summary>
        private string _selectedQuestLanguage
            = string.Empty;
        /// <summary>
        /// PlayerPrefs key for the current character's choice, built by BuildLanguageStorageKey;
        /// while empty, nothing is read or saved.
        /// </summary>
        private string _currentLanguageStorageKey
            = string.Empty;
        // Attente post-chargement avant
        // d'autoriser l'affichage du choix.
        private float _languagePopupReadySince
            = -1f;
        /// <summary>
        /// Cursor lock state captured on entry into the modal state and restored on exit.
        /// </summary>
        private CursorLockMode _languagePopupPreviousCursorLockState
            = CursorLockMode.Locked;

        /// <summary>
        /// Raw catalogue text; it is used only for the marker checks before parsing and for the
        /// character count in the load log.
        /// </summary>
        private string _englishCatalogueJson
            = string.Empty;
        /// <summary>
        /// Config object last rewritten; it is compared by reference, so a config replaced by a
        /// different object gets the texts applied again.
        /// </summary>
        private object _lastLanguageAppliedConfig;
        /// <summary>
        /// Language last applied to that config; a change of language alone also triggers a
        /// rewrite.
        /// </summary>
        private string _lastLanguageAppliedCode
            = string.Empty;

        /// <summary>
        /// Runs once when BepInEx loads the plugin: it sets the logger, writes a banner and loads
        /// the three embedded resources. Each loader catches its own errors and leaves its fields
        /// empty, so one absent resource disables only the feature that needs it.
        /// </summary>
        private void Awake()
        {
            // Must come first, because every loader below writes to Log.
            Log = Logger;

            Log.LogInfo(
                "======================================");
            Log.LogInfo(
                " QuavoRo VSG Visual 0.3.7 DEV");
            Log.LogInfo(
                " made by RenbeNor");
            Log.LogInfo(
                "======================================");
            Log.LogInfo(
                "Plugin charge.");

            // The order of the three loaders does not matter, since none of them reads what
            // another one produced.
            LoadHeaderSprite();
            LoadLanguageSelectionSprite();
            LoadEnglishQuestCatalogue();

            Log.LogInfo(
                "Surveillance du Grand Livre active.");
        }

        /// <summary>
        /// Drives everything at most twice a second: the language popup and the config language
        /// first, then, only while the codex root is found and active, the codex decorations and
        /// diagnostics.
        /// </summary>
        private void Update()
        {
            // Skip this frame until the half-second interval has passed.
            if (Time.unscaledTime < _nextCheckTime)
            {
                return;
            }

            // Scheduled from now rather than from the previous deadline, so a long frame never
            // triggers catch-up polls.
            _nextCheckTime = Time.unscaledTime + 0.5f;
            // Language handling runs whether or not the codex is open, so the choice is asked for
            // and applied as soon as the character is in the world.
            UpdateLanguageChoicePopup();
            UpdateCurrentVsgConfigLanguage();

            // Searches the active objects by name on every poll.
            GameObject codexRoot = 
                GameObject.Find(CodexRootName);

            // Open branch; every path through it returns before the reset at the end of Update.
            if (
                codexRoot != null
                && codexRoot.activeInHierarchy)
            {
                // First open poll after a closed one: the opening is logged once.
                if (!_codexWasOpen)
                {
                    _codexWasOpen = true;

                    Log.LogInfo(
                        "GRAND LIVRE DETECTE : OUVERT");
                }

                // Le Codex a pu etre recree :
                // on reinjecte proprement le fronton.
                if (
                    _currentCodexRoot != codexRoot
                    || _visualRoot == null)
                {
                    // The root is remembered before injecting, so the next poll compares against
                    // it; if injection fails, _visualRoot stays null and the second condition
                    // retries it.
                    _currentCodexRoot = codexRoot;

                    CreateQuavoRoVisual(codexRoot);
                }

                // Order matters: the welcome page and the quest-0001 override write the body text
                // first, and UpdateObjectiveIcon then reads that body text to style the label and
                // place the icon; the two logging passes only read state.
                UpdateEmptyBookWelcome(codexRoot);
                UpdateQuestLanguageTest0001(codexRoot);
                UpdateObjectiveIcon(codexRoot);
                DumpGuidanceCodexRuntime(codexRoot);
                TrackLiveSelectedGuidance(codexRoot);

                // Return so the per-opening reset below never runs while the codex is open.
                return;
            }

            // First closed poll after an open one.
            if (_codexWasOpen)
            {
                _codexWasOpen = false;

                Log.LogInfo(
                    "Grand Livre detecte : FERME");

                // The body is looked up under the remembered root, which may already be destroyed;
                // without a body only the tracked icon is removed.
                Transform bodyTransform = null;
                if (_currentCodexRoot != null)
                {
                    bodyTransform = FindChildRecursive(
                        _currentCodexRoot.transform,
                        "VSG_BodyContent");
                }

                DestroyObjectiveIcon(bodyTransform);
            }

            // Per-opening state is cleared on every closed poll, so the next opening re-injects
            // the header, dumps the diagnostics again and logs the first selection.
            _currentCodexRoot = null;
            _visualRoot = null;
            _lastObjectiveText = string.Empty;
            _guidanceCodexDumped = false;
            _lastLiveSelectedSignature =
                string.Empty;
        }

        /// <summary>
        /// Language state machine run on every poll. It resets when there is no player and reloads
        /// the saved choice when the player object changes. Otherwise, once the character has been
        /// really in the world for about a second and no choice exists, it shows the popup.
        /// </summary>
        private void UpdateLanguageChoicePopup()
        {
            Player localPlayer =
                Player.m_localPlayer;

            // No local player, for example in menus: the character is forgotten and any popup
            // removed, which also restores pause, input and cursor.
            if (localPlayer == null)
            {
                ResetLanguageSessionState();
                DestroyLanguageChoicePopup();
                return;
            }

            // The instance id identifies this particular Player object; a different Player object
            // restarts the language logic with a fresh key.
            int playerInstanceId =
                localPlayer.GetInstanceID();

            // On a new player object: the previous character's state is cleared, the new key
            // computed, any popup dropped, and the saved choice tried, which may end the popup
            // logic right away.
            if (_currentPlayerInstanceId
                != playerInstanceId)
            {
                _currentPlayerInstanceId =
                    playerInstanceId;
                _languageChoiceMadeThisSession = false;
                _selectedQuestLanguage =
                    string.Empty;
                _currentLanguageStorageKey =
                    BuildLanguageStorageKey(
                        localPlayer);
                _languagePopupReadySince = -1f;
                // Clearing the last-applied config forces the next UpdateCurrentVsgConfigLanguage
                // to rewrite the texts for this character's language.
                _lastLanguageAppliedConfig = null;
                _lastLanguageAppliedCode =
                    string.Empty;

                DestroyLanguageChoicePopup();
                LoadSavedQuestLanguage();
            }

            // Choice known: nothing more to do until the player object changes.
            if (_languageChoiceMadeThisSession)
            {
                return;
            }

            // Ne jamais imposer le choix :
            // - a l'ecran d'accueil ;
            // - quand l'avatar vient juste d'apparaitre ;
            // - pendant les cinematiques de lancement.
            if (!IsPlayerReallyInWorld(localPlayer))
            {
                // Not in the world yet: the one-second wait restarts and any popup is hidden, so
                // the wait counts from when the character becomes ready.
                _languagePopupReadySince = -1f;
                DestroyLanguageChoicePopup();
                return;
            }

            // Attente de stabilisation.
            if (_languagePopupReadySince < 0f)
            {
                // First ready poll: the wait starts without anything being shown.
                _languagePopupReadySince =
                    Time.unscaledTime;
                return;
            }

            // Worked timing with polls every 0.5 s. Readiness first seen at t records t. At t+0.5
            // the gap of 0.5 is below 1.0, so it returns. At t+1.0 the gap is not below 1.0, so
            // the popup is created about one second after readiness.
            if (
                Time.unscaledTime
                - _languagePopupReadySince
                < 1.0f)
            {
                return;
            }

            // Popup already up: it is kept, and only its buttons end it.
            if (
                _languagePopupRoot != null)
            {
                return;
            }

            // Creation can fail, for example without the embedded image; the root then stays null
            // and the next poll tries again.
            CreateLanguageChoicePopup();
        }

        /// <summary>
        /// Clears every per-character language field, including the last-applied config, so a later
        /// character triggers a rewrite. It does not touch the popup or the pause and input state;
        /// callers destroy the popup separately.
        /// </summary>
        private void ResetLanguageSessionState()
        {
            _currentPlayerInstanceId = -1;
            _languageChoiceMadeThisSession = false;
            _selectedQuestLanguage =
                string.Empty;
            _currentLanguageStorageKey =
                string.Empty;
            _languagePopupReadySince = -1f;
            _lastLanguageAppliedConfig = null;
            _lastLanguageAppliedCode =
                string.Empty;
        }

        /// <summary>
        /// True only when the player object is active, the active scene is named main, and
        /// Player.CanMove returns true if it can be found and yields a bool. An absent method, a
        /// non-bool result or an exception leaves the answer true.
        /// </summary>
        private bool IsPlayerReallyInWorld(
            Player localPlayer)
        {
            // A null or inactive player object cannot be in the world.
            if (localPlayer == null
                || localPlayer.gameObject == null
                || !localPlayer.gameObject
                    .activeInHierarchy)
            {
                return false;
            }

            // Any scene other than main, compared case-insensitively, counts as not in the world.
            var activeScene =
                UnityEngine.SceneManagement
                    .SceneManager
                    .GetActiveScene();

            // Ne declenche jamais depuis la scene "start".
            if (!activeScene.IsValid()
                || !string.Equals(
                    activeScene.name,
                    "main",
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Si Valheim connait l'etat de controle,
            // on exige que le joueur puisse deja bouger.
            // Cela bloque les cinematiques de lancement.
            try
            {
                // CanMove is looked up by reflection, public or not and without parameters; if no
                // such method exists, the result is null and this check is skipped.
                MethodInfo canMove =
                    localPlayer
                        .GetType()
                        .GetMethod(
                            "CanMove",
                            BindingFlags.Instance
                            | BindingFlags.Public
                            | BindingFlags.NonPublic,
                            null,
                            Type.EmptyTypes,
                            null);

                if (canMove != null)
                {
                    object result =
                        canMove.Invoke(
                            localPlayer,
                            null);

                    // Only an explicit false blocks; a null or non-bool result counts as ready.
                    if (result is bool && !((bool)result))
                    {
                        return false;
                    }
                }
            }
            catch
            {
            }

            // Reached when all checks pass or the CanMove probe could not be used.
            return true;
        }

        /// <summary>
        /// Builds the PlayerPrefs key "QuavoRo.QuestLanguage." followed by a player identifier,
        /// trying GetPlayerID, then GetPlayerName, then the object's instance id. For example, a
        /// GetPlayerID result of 42 gives "QuavoRo.QuestLanguage.42". Each reflective call swallows
        /// its own exceptions and falls through to the next source.
        /// </summary>
        private string BuildLanguageStorageKey(
            Player localPlayer)
        {
            string playerId = string.Empty;

            try
            {
                // Looked up by name with no parameters; a result of any type is turned into text
                // with ToString.
                MethodInfo getPlayerId =
                    localPlayer
                        .GetType()
                        .GetMethod(
                            "GetPlayerID",
                            BindingFlags.Instance
                            | BindingFlags.Public
                            | BindingFlags.NonPublic,
                            null,
                            Type.EmptyTypes,
                            null);

                if (getPlayerId != null)
                {
                    object result =
                        getPlayerId.Invoke(
                            localPlayer,
                            null);

                    if (result != null)
                    {
                        playerId =
                            result.ToString();
                    }
                }
            }
            catch
            {
            }

            // Only a null, empty or whitespace id moves on to the player name.
            if (string.IsNullOrWhiteSpace(playerId))
            {
                // Fallback : nom du joueur.
                try
                {
                    MethodInfo getName =
                        localPlayer
                            .GetType()
                            .GetMethod(
                                "GetPlayerName",
                                BindingFlags.Instance
                                | BindingFlags.Public
                                | BindingFlags.NonPublic,
                                null,
                                Type.EmptyTypes,
                                null);

                    if (getName != null)
                    {
                        object result =
                            getName.Invoke(
                                localPlayer,
                                null);

                        if (result != null)
                        {
                            playerId =
                                result.ToString();
                        }
                    }
                }
                catch
                {
                }
            }

            // Last resort: the instance id belongs to this Player object only, so a choice saved
            // under this key is found again only while the same object exists.
            if (string.IsNullOrWhiteSpace(playerId))
            {
                // Dernier fallback stable pour la session.
                playerId = "unknown_" +
                    localPlayer.GetInstanceID();
            }

            // The prefix keeps these keys apart from other PlayerPrefs entries.
            return "QuavoRo.QuestLanguage."
                + playerId;
        }

        /// <summary>
        /// Reads the saved choice for the current key. Anything other than exactly "fr" or "en",
        /// including the empty default for an absent key, leaves the choice unknown so the popup
        /// will be shown.
        /// </summary>
        private void LoadSavedQuestLanguage()
        {
            // Without a key there is nothing to look up.
            if (string.IsNullOrWhiteSpace(
                _currentLanguageStorageKey))
            {
                return;
            }

            string savedLanguage =
                PlayerPrefs.GetString(
                    _currentLanguageStorageKey,
                    string.Empty);

            if (savedLanguage != "fr"
                && savedLanguage != "en")
            {
                return;
            }

            // A valid saved choice counts as made, so the popup does not appear while this player
            // object is current.
            _selectedQuestLanguage =
                savedLanguage;
            _languageChoiceMadeThisSession = true;

            Log.LogInfo(
                "CHOIX LANGUE QUAVORO : "
                + "choix sauvegarde charge = "
                + savedLanguage);

            // Applied at once; if the catalogue or the guide's config is not ready yet, the
            // regular poll applies it later.
            UpdateCurrentVsgConfigLanguage();
        }

        /// <summary>
        /// Builds the modal popup: a full-screen overlay canvas, a dark click-absorbing layer, the
        /// centred artwork, and two invisible buttons over the drawn French and English buttons. It
        /// then pauses the game and blocks input until a button is clicked. Any exception is logged
        /// as a warning.
        /// </summary>
        private void CreateLanguageChoicePopup()
        {
            try
            {
                // A popup that already exists under this name is adopted instead of stacking a
                // second one; entering the modal state again does nothing if it is already active.
                GameObject existing =
                    GameObject.Find(
                        LanguagePopupRootName);

                if (existing != null)
                {
                    _languagePopupRoot = existing;
                    EnterLanguageChoiceModalState();
                    return;
                }

                // Without the embedded image there is nothing to click on, so no popup is built
                // and this poll ends with a warning.
                if (_languageSelectionSprite == null)
                {
                    Log.LogWarning(
                        "CHOIX LANGUE QUAVORO : "
                        + "image embarquee "
                        + "indisponible.");
                    return;
                }

                // A GameObject created with these component types has them at once, so the
                // GetComponent calls below find them.
                _languagePopupRoot =
                    new GameObject(
                        LanguagePopupRootName,
                        typeof(RectTransform),
                        typeof(Canvas),
                        typeof(CanvasScaler),
                        typeof(GraphicRaycaster));

                // Survives scene loads; it is removed only through DestroyLanguageChoicePopup.
                UnityEngine.Object.DontDestroyOnLoad(
                    _languagePopupRoot);

                Canvas canvas =
                    _languagePopupRoot
                        .GetComponent<Canvas>();

                canvas.renderMode =
                    RenderMode.ScreenSpaceOverlay;

                // The high sorting order draws this overlay canvas above overlay canvases with
                // lower orders.
                canvas.sortingOrder = 32000;

                CanvasScaler scaler =
                    _languagePopupRoot
                        .GetComponent<CanvasScaler>();

                // Scales with screen size against 1920x1080 with a 0.5 width/height match, so the
                // sizes and offsets below are in reference units. At 3840x2160 both axes scale by
                // 2, so the 1600x900 artwork covers 3200x1800 screen pixels.
                scaler.uiScaleMode =
                    CanvasScaler
                        .ScaleMode
                        .ScaleWithScreenSize;

                scaler.referenceResolution =
                    new Vector2(
                        1920f,
                        1080f);

                scaler.screenMatchMode =
                    CanvasScaler
                        .ScreenMatchMode
                        .MatchWidthOrHeight;

                scaler.matchWidthOrHeight =
                    0.5f;

                RectTransform rootRect =
                    _languagePopupRoot
                        .GetComponent<RectTransform>();

                // Full anchors with zero offsets make the root cover the whole screen.
                rootRect.anchorMin = Vector2.zero;
                rootRect.anchorMax = Vector2.one;
                rootRect.offsetMin = Vector2.zero;
                rootRect.offsetMax = Vector2.zero;

                // Full-screen dark layer; as a raycast target it takes every click that misses the
                // two buttons, so nothing underneath can be clicked while the popup is up.
                GameObject blocker =
                    new GameObject(
                        "QuavoRo_Language_Blocker",
                        typeof(RectTransform),
                        typeof(CanvasRenderer),
                        typeof(Image));

                blocker.transform.SetParent(
                    _languagePopupRoot.transform,
                false);

                RectTransform blockerRect =
                    blocker.GetComponent<RectTransform>();

                blockerRect.anchorMin = Vector2.zero;
                blockerRect.anchorMax = Vector2.one;
                blockerRect.offsetMin = Vector2.zero;
                blockerRect.offsetMax = Vector2.zero;

                Image blocker_image =
                    blocker.GetComponent<Image>();

                // Black at 78 % opacity dims the game behind the artwork.
                blocker_image.color =
                    new Color(
                        0f,
                        0f,
                        0f,
                        0.78f);

                blocker_image
                    .raycastTarget = true;

                // The artwork is centred in a 1600x900 reference box, and preserveAspect fits the
                // sprite inside that box without stretching it. It is not a raycast target, so
                // clicks outside the buttons fall through to the dark layer.
                GameObject artwork =
                    new GameObject(
                        "QuavoRo_Language_Artwork",
                        typeof(RectTransform),
                        typeof(CanvasRenderer),
                        typeof(Image));

                artwork.transform.SetParent(
                    blocker.transform,
                    false);

                RectTransform artworkRect =
                    artwork.GetComponent<RectTransform>();

                artworkRect.anchorMin =
                    new Vector2(0.5f, 0.5f);
                artworkRect.anchorMax =
                    new Vector2(0.5f, 0.5f);
                artworkRect.pivot =
                    new Vector2(0.5f, 0.5f);
                artworkRect.sizeDelta =
                    new Vector2(
                        1600f,
                        900f);
                artworkRect.anchoredPosition =
                    Vector2.zero;

                Image artworkImage =
                    artwork.GetComponent<Image>();

                artworkImage.sprite =
                    _languageSelectionSprite;

                artworkImage.preserveAspect =
                    true;

                artworkImage.raycastTarget =
                    false;

                // Les 2 zones invisibles visent
                // exactement le centre des boutons.
                CreateTransparentLanguageButton(
                    artwork.transform,
                    "QuavoRo_Language_FR",
                    new Vector2(
                        -210f,
                        -15f),
                    new Vector2(
                        350f,
                        165f),
                    "fr");

                // Both zones are placed from the artwork's centre in reference units. French at
                // (-210,-15) with size 350x165 spans x -385 to -35, and English at (181,-15) with
                // size 360x165 spans x 1 to 361; both span y -97.5 to 67.5. They are placed
                // against the box, not the fitted image, so an image with another ratio would
                // shift the drawn buttons away from them.
                CreateTransparentLanguageButton(
                    artwork.transform,
                    "QuavoRo_Language_EN",
                    new Vector2(
                        181f,
                        -15f),
                    new Vector2(
                        360f,
                        165f),
                    "en");

                // Pause and input blocking happen only after the popup exists, so a build that
                // throws above does not leave the game paused.
                EnterLanguageChoiceModalState();

                Log.LogInfo(
                    "CHOIX LANGUE QUAVORO : "
                    + "interface image affichee.");
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "CHOIX LANGUE QUAVORO ERREUR : "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Creates one invisible click zone, centred in parent with the given offset and size;
        /// clicking it selects the given language code.
        /// </summary>
        private void CreateTransparentLanguageButton(
            Transform parent,
            string objectName,
            Vector2 anchoredPosition,
            Vector2 size,
            string languageCode)
        {
            GameObject button =
                new GameObject(
                    objectName,
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image),
                    typeof(Button));

            button.transform.SetParent(
                parent,
                false);

            RectTransform rect =
                button.GetComponent<RectTransform>();
            
                // Centre anchors and pivot make anchoredPosition an offset from the parent's
                // centre and sizeDelta the absolute size.
                rect.anchorMin =
                    new Vector2(0.5f, 0.5f);
                rect.anchorMax =
                    new Vector2(0.5f, 0.5f);
                rect.pivot =
                    new Vector2(0.5f, 0.5f);
                rect.sizeDelta = size;
                rect.anchoredPosition =
                    anchoredPosition;

            Image image =
                button.GetComponent<Image>();

            // Zone invisible mais capturant le clic.
            // Le dessin est garanti par le PNG.
            image.color =
                new Color(
                    1f,
                    1f,
                    1f,
                    0.001f);

            // The Image is the graphic the raycaster hits, which is what lets the Button on the
            // same object receive the click.
            image.raycastTarget = true;

            Button unityButton =
                button.GetComponent<Button>();

            // With no colour transition, hover and press never tint the zone; the look comes
            // entirely from the artwork.
            unityButton.transition =
                Selectable.Transition.None;

            // Each listener captures its own languageCode argument, so each zone selects only its
            // own language.
            unityButton.onClick.AddListener(
                () =>
                {
                    SelectQuestLanguage(
                        languageCode);
                });
        }

        /// <summary>
        /// Handles a click. It accepts only "fr" or "en", records the choice and persists it under
        /// the character's key, and applies it to the guide's config. It then closes the popup,
        /// which also unpauses the game and unblocks input.
        /// </summary>
        private void SelectQuestLanguage(
            string languageCode)
        {
            if (languageCode != "fr"
                && languageCode != "en")
            {
                return;
            }

            _selectedQuestLanguage =
                languageCode;

            _languageChoiceMadeThisSession =
                true;

            if (!string.IsNullOrWhiteSpace(
                _currentLanguageStorageKey))
            {
                // PlayerPrefs.Save writes the value out immediately instead of waiting for the
                // game to quit.
                PlayerPrefs.SetString(
                    _currentLanguageStorageKey,
                    languageCode);

                PlayerPrefs.Save();
            }

            Log.LogInfo(
                "CHOIX LANGUE QUAVORO : "
                + (languageCode == "fr"
                    ? "FRANCAIS"
                    : "ENGLISH")
                + " | sauvegarde par personnage");

            // The texts are rewritten right away rather than on the next poll.
            UpdateCurrentVsgConfigLanguage();
            DestroyLanguageChoicePopup();
        }

        /// <summary>
        /// Puts the game into the popup's modal state once: it saves the pause and cursor state,
        /// blocks GUI input and pauses if needed. A repeat call, as when an existing popup is
        /// adopted, returns early, so the saved state is not overwritten with values taken while
        /// the popup was already up.
        /// </summary>
        private void
            EnterLanguageChoiceModalState()
        {
            if (_languagePopupPausedGame)
            {
                return;
            }

            // Recorded so that restoring unpauses only a pause this popup started.
            _languagePopupGameWasAlreadyPaused =
                Game.IsPaused();

            // Cursor state is saved before anything below can change it.
            _languagePopupPreviousCursorLockState =
                Cursor.lockState;

            _languagePopupPreviousCursorVisible =
                Cursor.visible;

            // Empeche ESC de fermer le Codex
            // pendant le choix obligatoire.
            GUIManager.BlockInput(true);
                            // The block is recorded right away so restore issues the matching
                            // unblock.
                            _languagePopupInputBlocked = true;

            // A game that is already paused is left as it is.
            if (!_languagePopupGameWasAlreadyPaused)
            {
                Game.Pause();
            }

            _languagePopupPausedGame = true;
        }

        /// <summary>
        /// Undoes EnterLanguageChoiceModalState. It unpauses only if the popup did the pausing and
        /// the game is still paused, unblocks input if it was blocked, restores the saved cursor,
        /// then clears the guard. It returns at once when the modal state was never entered.
        /// </summary>
        private void
            RestoreLanguageChoiceModalState()
        {
            if (!_languagePopupPausedGame)
            {
                return;
            }

            // If the game is no longer paused, there is nothing to undo here.
            if (
                !_languagePopupGameWasAlreadyPaused
                && Game.IsPaused())
            {
                Game.Unpause();
            }

            if (
                _languagePopupInputBlocked)
            {
                GUIManager.BlockInput(false);
                _languagePopupInputBlocked =
                    false;
            }

            // Cursor lock and visibility go back to their values from before the popup.
            Cursor.lockState =
                _languagePopupPreviousCursorLockState;

            Cursor.visible =
                _languagePopupPreviousCursorVisible;

            _languagePopupPausedGame = false;
            _languagePopupGameWasAlreadyPaused =
                false;
        }

        /// <summary>
        /// Removes the popup if present and then runs restore. It is called on many polls, for
        /// instance on every poll without a player; restore returns immediately when nothing was
        /// entered.
        /// </summary>
        private void DestroyLanguageChoicePopup()
        {
            if (_languagePopupRoot != null)
            {
                // Unity destroys the object at the end of the frame; the field is cleared now, so
                // later checks see no popup.
                UnityEngine.Object.Destroy(
                    _languagePopupRoot);

                _languagePopupRoot = null;
            }

            RestoreLanguageChoiceModalState();
        }

        /// <summary>
        /// Loads and validates the embedded catalogue once, from Awake. It reads the resource as
        /// UTF-8, checks for three marker strings, parses it and requires a quests object
        /// containing quavoro_v8_main_0001. Every failure path clears the text and the parsed root
        /// and leaves _englishCatalogueLoaded false, which disables both language updaters.
        /// </summary>
        private void LoadEnglishQuestCatalogue()
        {
            // Starts from the not-loaded state, so an early return leaves nothing half-set.
            _englishCatalogueLoaded = false;
            _englishCatalogueJson =
                string.Empty;
            _englishCatalogueRoot = null;

            try
            {
                Assembly assembly =
                    Assembly.GetExecutingAssembly();

                using (Stream stream =
                    assembly.GetManifestResourceStream(
                        EnglishCatalogueResourceName))
                {
                    if (stream == null)
                    {
                        // No resource under that name: the embedded names are listed and the
                        // catalogue stays unloaded.
                        Log.LogError(
                            "CATALOGUE EN QUAVORO : "
                            + "ressource introuvable : "
                            + EnglishCatalogueResourceName);

                        LogAvailableResources(
                            assembly);
                        return;
                    }

                    // UTF-8 with byte-order-mark detection, so a file saved with a BOM still reads
                    // correctly.
                    using (StreamReader reader =
                        new StreamReader(
                            stream,
                            Encoding.UTF8,
                            true))
                    {
                        _englishCatalogueJson =
                            reader.ReadToEnd();
                    }

                    // An empty or whitespace-only resource is treated like an absent one.
                    if (string.IsNullOrWhiteSpace(
                        _englishCatalogueJson))
                    {
                        Log.LogError(
                            "CATALOGUE EN QUAVORO : "
                            + "ressource vide.");

                        _englishCatalogueJson =
                            string.Empty;
                        return;
                    }

                    // Cheap textual checks before parsing: the product marker and the first and
                    // one later quest id must all appear somewhere in the text, and any one of
                    // them absent rejects the whole catalogue.
                    bool hasExpectedProduct =
                        _englishCatalogueJson
                            .IndexOf(
                                "QuavoRo Grand Livre V8",
                                StringComparison.Ordinal)
                        >= 0;

                    bool hasQuest0001 =
                        _englishCatalogueJson
                            .IndexOf(
                                "quavoro_v8_main_0001",
                                StringComparison.Ordinal)
                        >= 0;

                    bool hasQuest2350 =
                        _englishCatalogueJson
                            .IndexOf(
                                "quavoro_v8_side_2350",
                                StringComparison.Ordinal)
                        >= 0;

                    if (!hasExpectedProduct
                        || !hasQuest0001
                        || !hasQuest2350)
                    {
                        Log.LogError(
                            "CATALOGUE EN QUAVORO : "
                            + "contenu inattendu ou "
                            + "incomplet.");

                        _englishCatalogueJson =
                            string.Empty;
                        return;
                    }

                    // JObject.Parse throws on malformed JSON or a non-object root; the catch below
                    // turns that into a load failure.
                    _englishCatalogueRoot =
                        JObject.Parse(
                            _englishCatalogueJson);

                    JObject quests =
                        _englishCatalogueRoot["quests"]
                        as JObject;

                    // The parsed structure must hold quests as an object with the 0001 entry,
                    // since the earlier text check only proves that the id appears somewhere.
                    if (quests == null
                        || quests[
                            "quavoro_v8_main_0001"
                        ] == null)
                    {
                        Log.LogError(
                            "CATALOGUE EN QUAVORO : "
                            + "structure JSON invalide "
                            + "ou quete 0001 absente.");

                        _englishCatalogueRoot = null;
                        _englishCatalogueJson =
                            string.Empty;
                        return;
                    }

                    // Marked as loaded only after every check; the log reports the quest count and
                    // the text length.
                    _englishCatalogueLoaded =
                        true;

                    Log.LogInfo(
                        "CATALOGUE EN QUAVORO : "
                        + "JSON parse et charge ("
                        + quests.Count.ToString()
                        + " quetes, "
                        + _englishCatalogueJson
                            .Length.ToString()
                        + " caracteres).");
                }
            }
            catch (Exception exception)
            {
                // Any exception, including parse errors, resets to the unloaded state.
                _englishCatalogueLoaded = false;
                _englishCatalogueJson =
                    string.Empty;
                _englishCatalogueRoot = null;

                Log.LogError(
                    "CATALOGUE EN QUAVORO : "
                    + "erreur de chargement : "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Builds the popup sprite from the embedded PNG: it reads all bytes, decodes them into an
        /// RGBA32 texture and wraps the whole texture in a sprite. Any failure leaves
        /// _languageSelectionSprite null, so the popup is not built.
        /// </summary>
        private void LoadLanguageSelectionSprite()
        {
            try
            {
                Assembly assembly =
                    Assembly.GetExecutingAssembly();

                using (Stream stream =
                    assembly.GetManifestResourceStream(
                        LanguageSelectionResourceName))
                {
                    if (stream == null)
                    {
                        Log.LogError(
                            "Asset introuvable dans "
                            + "la DLL : "
                            + LanguageSelectionResourceName);

                        LogAvailableResources(assembly);
                        return;
                    }

                    // checked makes a length above int.MaxValue throw OverflowException instead of
                    // wrapping to a wrong size; the catch below logs it.
                    byte[] buffer =
                        new byte
                        [
                            checked((int)stream.Length)
                        ];

                    int read = 0;

                    // Stream.Read may return fewer bytes than requested, so it loops until the
                    // buffer is full or the stream returns 0.
                    while (read < buffer.Length)
                    {
                        int r = stream.Read(
                            buffer,
                            read,
                            buffer.Length - read);

                        if (r <= 0)
                        {
                            break;
                        }

                        read += r;
                    }

                    // A short read means the resource ended early, and decoding partial PNG data
                    // is not attempted.
                    if (read != buffer.Length)
                    {
                        Log.LogError(
                            "Lecture incomplete du PNG "
                            + "de choix de langue "
                            + "QuavoRo.");
                        return;
                    }

                    // The 2x2 size is a placeholder that LoadImage replaces with the PNG's real
                    // dimensions.
                    _languageSelectionTexture =
                        new Texture2D(
                            2,
                            2,
                            TextureFormat.RGBA32,
                            false);

                    _languageSelectionTexture.name =
                        "QuavoRo_Language_Selection" +
                        "_Texture";

                    // Clamp keeps bilinear sampling at the borders from pulling in pixels from the
                    // opposite edge; bilinear filtering smooths scaling.
                    _languageSelectionTexture.wrapMode =
                        TextureWrapMode.Clamp;

                    _languageSelectionTexture.filterMode =
                        FilterMode.Bilinear;

                    // markNonReadable false keeps the pixel data readable from scripts after
                    // upload.
                    if (!ImageConversion.LoadImage(
                            _languageSelectionTexture,
                            buffer,
                            false))
                    {
                        Log.LogError(
                            "Unity n'a pas pu decoder "
                            + "le PNG de choix de langue "
                            + "QuavoRo.");

                        // A texture that failed to decode is destroyed, so only usable objects
                        // stay referenced.
                        UnityEngine.Object.Destroy(
                            _languageSelectionTexture);

                        _languageSelectionTexture = null;
                        return;
                    }

                    // The sprite spans the full decoded texture with a centred pivot; 100 pixels
                    // per unit affects only native sizing, and the popup sets its size explicitly.
                    _languageSelectionSprite =
                        Sprite.Create(
                            _languageSelectionTexture,
                            new Rect(
                                0f,
                                0f,
                                _languageSelectionTexture
                                    .width,
                                _languageSelectionTexture
                                    .height),
                            new Vector2(
                                0.5f,
                                0.5f),
                            100f);

                    _languageSelectionSprite.name =
                        "QuavoRo_Language_Selection" +
                        "_Sprite";

                    Log.LogInfo(
                        "CHOIX LANGUE QUAVORO : "
                        + "image embarquee chargee "
                        + _languageSelectionTexture
                            .width.ToString()
                        + "x"
                        + _languageSelectionTexture
                            .height.ToString());
                }
            }
            catch (Exception exception)
            {
                Log.LogError(
                    "Erreur chargement image choix "
                    + "de langue QuavoRo : "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Same loading sequence as the popup image, for the header PNG: it reads all bytes,
        /// decodes them into an RGBA32 texture, wraps it in a sprite, and logs the size and the
        /// width-to-height ratio. On failure both fields stay null and CreateQuavoRoVisual declines
        /// to inject.
        /// </summary>
        private void LoadHeaderSprite()
        {
            try
            {
                Assembly assembly =
                    Assembly.GetExecutingAssembly();

                using (Stream stream =
                    assembly.GetManifestResourceStream(
                        HeaderResourceName))
                {
                    if (stream == null)
                    {
                            // Absent resource: the embedded names are listed and the header stays
                            // disabled.
                            Log.LogError(
                                "Asset introuvable dans "
                                + "la DLL : "
                                + HeaderResourceName);

                            LogAvailableResources(
                                assembly);

                            return;
                    }

                    // The array is sized from the length the stream reports.
                    byte[] buffer =
                        new byte[stream.Length];

                    int read = 0;

                    // Reads until the buffer is full or the stream returns 0, as for the popup
                    // image.
                    while (read < buffer.Length)
                    {
                        int r = stream.Read(
                            buffer,
                            read,
                            buffer.Length - read);

                        if (r <= 0)
                        {
                            break;
                        }

                        read += r;
                    }

                    if (read != buffer.Length)
                    {
                            // A short read aborts before decoding.
                            Log.LogError(
                                "Lecture incomplete du "
                                + "PNG QuavoRo.");

                            return;
                    }

                    // Placeholder size, replaced by the PNG's dimensions on decode.
                    _headerTexture =
                        new Texture2D(
                            2,
                            2,
                            TextureFormat.RGBA32,
                            false);

                    _headerTexture.name =
                        "QuavoRo_GrandLivre_Header" +
                        "_Texture";

                    // Same sampling settings as the popup texture: clamped and bilinear.
                    _headerTexture.wrapMode =
                        TextureWrapMode.Clamp;

                    _headerTexture.filterMode =
                        FilterMode.Bilinear;

                    bool loaded =
                        ImageConversion.LoadImage(
                            _headerTexture,
                            buffer,
                            false);

                    if (!loaded)
                    {
                            Log.LogError(
                                "Unity n'a pas pu decoder "
                                + "le PNG QuavoRo.");

                            // Undecodable data: the texture is destroyed, so the header stays
                            // disabled with both fields null.
                            UnityEngine.Object.Destroy(
                                _headerTexture);

                            _headerTexture = null;

                            return;
                    }

                    // Full-texture sprite with a centred pivot; the on-screen size is set by
                    // CreateQuavoRoVisual, not by pixels per unit.
                    _headerSprite =
                        Sprite.Create(
                            _headerTexture,
                            new Rect(
                                0f,
                                0f,
                                _headerTexture.width,
                                _headerTexture.height),
                            new Vector2(
                                0.5f,
                                0.5f),
                            100f);

                    _headerSprite.name =
                        "QuavoRo_GrandLivre_Header" +
                        "_Sprite";

                    Log.LogInfo(
                        "======================================");
                    Log.LogInfo(
                        " FRONTON QUAVORO CHARGE");
                    Log.LogInfo(
                        " PNG : "
                        + _headerTexture.width.ToString()
                        + "x"
                        + _headerTexture.height.ToString());
                    // The ratio logged here is the one CreateQuavoRoVisual divides by to get the
                    // header height.
                    Log.LogInfo(
                        " Ratio : "
                        + ((float)_headerTexture.width
                           / _headerTexture.height)
                          .ToString("0.000"));
                    Log.LogInfo(
                        "======================================");
                }
            }
            catch (Exception exception)
            {
                Log.LogError(
                    "Erreur pendant le chargement "
                    + "du fronton QuavoRo.");

                // The full exception, including the stack trace, is logged here rather than just
                // its message.
                Log.LogError(exception);
            }
        }

        /// <summary>
        /// Lists every manifest resource name in the assembly as warnings, so a mismatched resource
        /// name can be compared with what is really embedded.
        /// </summary>
        private void LogAvailableResources(
            Assembly assembly)
        {
            try
            {
                string[] resourceNames =
                    assembly
                        .GetManifestResourceNames();

                Log.LogWarning(
                    "Ressources embarquees dans "
                    + "la DLL :");

                foreach (string resourceName
                    in resourceNames)
                {
                    Log.LogWarning(
                        " - " + resourceName);
                }
            }
            catch (Exception exception)
            {
                Log.LogError(exception);
            }
        }

        /// <summary>
        /// Injects the header image above the codex panel. Its width is 82 % of the panel width,
        /// its height follows the PNG ratio, and it is lowered by 4 % of its own height so its base
        /// overlaps the panel's top edge. When the result would rise past the top of the screen, it
        /// is shrunk so the part above the panel fits under the screen edge with an 8-pixel margin.
        /// Any early return leaves _visualRoot null, so Update retries on its next open poll.
        /// </summary>
        private void CreateQuavoRoVisual(
            GameObject codexRoot)
        {
            // Header assets failed to load in Awake: it warns once, then keeps returning quietly
            // on every retry.
            if (_headerSprite == null
                || _headerTexture == null)
            {
                if (!_missingHeaderWarningShown)
                {
                    _missingHeaderWarningShown = true;

                    Log.LogWarning(
                        "Fronton QuavoRo indisponible.");
                }

                return;
            }

            // The panel can sit anywhere below the root, so the search is recursive.
            Transform panel =
                FindChildRecursive(
                    codexRoot.transform,
                    CodexPanelName);

            if (panel == null)
            {
                Log.LogWarning(
                    "VSG_CodexPanel introuvable.");

                return;
            }

            RectTransform codexRect =
                panel.GetComponent<RectTransform>();

            if (codexRect == null)
            {
                Log.LogWarning(
                    "RectTransform du Codex " +
                    "introuvable.");

                return;
            }

            // Only direct children are checked; an injection already present is adopted rather
            // than duplicated.
            Transform existing =
                panel.Find(VisualRootName);

            if (existing != null)
            {
                _visualRoot =
                    existing.gameObject;

                return;
            }

            // Forces a layout pass so the panel's rect reflects its current size, which may still
            // be stale on the poll where the codex just became active.
            Canvas.ForceUpdateCanvases();

            float codexWidth =
                codexRect.rect.width;

            float codexHeight =
                codexRect.rect.height;

            // A collapsed panel gives no usable size; returning without a container makes Update
            // try again on the next poll.
            if (codexWidth <= 1f
                || codexHeight <= 1f)
            {
                Log.LogWarning(
                    "Dimensions du Codex " +
                    "invalides : "
                    + codexWidth.ToString()
                    + "x"
                    + codexHeight.ToString());

                return;
            }

            // Worked example with an 800-high panel 1000 wide and a 2000x500 PNG: the ratio is 4,
            // the width 820, the height 205 and the overlap 8.2.
            float pngRatio =
                (float)_headerTexture.width
                / _headerTexture.height;

            float headerWidth =
                codexWidth
                * HeaderWidthFactor;

            float headerHeight =
                headerWidth / pngRatio;

            float overlap =
                headerHeight
                * HeaderOverlapFactor;

            // Le fronton pose ses pieds
            // sur le bord haut du Codex
            // et le chevauche legerement.
            Canvas parentCanvas =
                panel.GetComponentInParent<Canvas>();

            // Without a parent canvas there is no screen mapping, and the unclamped size is used.
            if (parentCanvas != null)
            {
                // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
                // order, so index 1 is the panel's top-left corner.
                Vector3[] codexCorners =
                    new Vector3[4];

                codexRect.GetWorldCorners(
                    codexCorners);

                // Screen-space overlay canvases map world to screen without a camera, hence null;
                // other modes use the canvas camera.
                Vector2 codexTopScreen =
                    RectTransformUtility
                        .WorldToScreenPoint(
                            parentCanvas.renderMode
                                == RenderMode.ScreenSpaceOverlay
                                ? null
                                : parentCanvas.worldCamera,
                            codexCorners[1]);

                // scaleFactor converts canvas units to screen pixels; the 0.0001 floor prevents a
                // division by zero.
                float scale = Mathf.Max(
                    0.0001f,
                    parentCanvas.scaleFactor);

                // Marge de securite :
                // 8 px ecran au-dessus du Codex.
                float topSafe = 8f / scale;

                // Screen pixels between the panel's top and the screen's top, converted to canvas
                // units, minus the margin, and never below zero. Example: a screen height of 1080,
                // a panel top at y 900 and a scale of 1 give 180 - 8 = 172 units.
                float availableAboveCodex =
                    Screen.height
                    - codexTopScreen.y;

                availableAboveCodex /= scale;

                availableAboveCodex = Mathf.Max(
                    0f,
                    availableAboveCodex
                    - topSafe);

                // La partie visible au-dessus du
                // Codex (96 % du fronton) doit
                // tenir sous le haut de l'ecran.
                float visibleFactor = 0.96f;

                // The visible part is the height minus the 4 % overlap, so the tallest allowed
                // header is the available space divided by 0.96; with 172 units that is about
                // 179.2.
                float maxHeightForTop =
                    visibleFactor > 0.001f
                        ? availableAboveCodex
                          / visibleFactor
                        : headerHeight;

                // Only shrinks, never enlarges, and a limit of 1 or less, meaning no room at all,
                // keeps the computed size. Continuing the example, 205 exceeds 179.2, so the
                // header becomes about 716.7x179.2 with an overlap of about 7.2.
                if (maxHeightForTop > 1f
                    && headerHeight
                       > maxHeightForTop)
                {
                    headerHeight = maxHeightForTop;
                    headerWidth =
                        headerHeight * pngRatio;
                    overlap =
                        headerHeight
                        * HeaderOverlapFactor;
                }
            }

            // Offset of the header centre from the panel centre: half the panel, plus half the
            // header, minus the overlap. In the first example 400 + 102.5 - 8.2 = 494.3, so the
            // header's bottom edge sits at 391.8, which is 8.2 below the panel top at 400.
            float centerY =
                codexHeight * 0.5f
                + headerHeight * 0.5f
                - overlap;

            // The container stretches exactly over the panel, so its centre is the panel's centre
            // and the header offset is measured from there.
            _visualRoot =
                new GameObject(
                    VisualRootName,
                    typeof(RectTransform));

            _visualRoot.transform.SetParent(
                panel,
                false);

            RectTransform visualRect =
                _visualRoot
                    .GetComponent<RectTransform>();

            visualRect.anchorMin = Vector2.zero;
            visualRect.anchorMax = Vector2.one;
            visualRect.offsetMin = Vector2.zero;
            visualRect.offsetMax = Vector2.zero;

            visualRect.pivot =
                new Vector2(0.5f, 0.5f);

            GameObject headerObject =
                new GameObject(
                    HeaderObjectName,
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image));

            headerObject.transform.SetParent(
                _visualRoot.transform,
                false);

            RectTransform headerRect =
                headerObject
                    .GetComponent<RectTransform>();

            // Le ratio du png reel reste correct.
            // Ses pieds arrivent sur le bord
            // superieur du Codex
            // et y chevauchent le bandeau.
            headerRect.anchorMin =
                new Vector2(0.5f, 0.5f);

            // Equal anchors with a centre pivot make sizeDelta the absolute size and
            // anchoredPosition the offset of the centre.
            headerRect.anchorMax =
                new Vector2(0.5f, 0.5f);

            headerRect.pivot =
                new Vector2(0.5f, 0.5f);

            headerRect.sizeDelta =
                new Vector2(
                    headerWidth,
                    headerHeight);

            headerRect.anchoredPosition =
                new Vector2(
                    0f,
                    centerY);

            Image image =
                headerObject.GetComponent<Image>();

            image.sprite = _headerSprite;

            image.color = Color.white;

            // preserveAspect keeps the image undistorted even if the computed box and the texture
            // ratio differ slightly.
            image.preserveAspect = true;

            // Not a raycast target, so clicks on codex controls under the header still reach them.
            image.raycastTarget = false;

            // Moved last among the panel's children, so it draws over the panel's own content.
            _visualRoot.transform
                .SetAsLastSibling();

            Log.LogInfo(
                "======================================");
            Log.LogInfo(
                " FRONTON QUAVORO INJECTE");
            Log.LogInfo(
                " Codex reel : "
                + codexWidth.ToString("0.0")
                + "x"
                + codexHeight.ToString("0.0"));
            Log.LogInfo(
                " Fronton calcule : "
                + headerWidth.ToString("0.0")
                + "x"
                + headerHeight.ToString("0.0"));
            Log.LogInfo(
                " Chevauchement HAUT : "
                + overlap.ToString("0.0")
                + " px (4 % du fronton)");
            Log.LogInfo(
                " Centre Y : "
                + centerY.ToString("0.0"));
            Log.LogInfo(
                " Ratio PNG conserve.");
            Log.LogInfo(
                "======================================");
        }

        /// <summary>
        /// Logs the guide's current selection whenever it changes: quest id, title, displayed step
        /// number, trigger type and item. It uses the first component whose full type name is
        /// exactly ValheimServerGuide.Display.GuidanceCodex, takes its _selected entry, and
        /// resolves the step from the step number printed in the codex body.
        /// </summary>
        private void TrackLiveSelectedGuidance(
            GameObject codexRoot)
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, and it is
                // called on every open poll.
                MonoBehaviour[] allBehaviours =
                    Resources
                        .FindObjectsOfTypeAll
                            <MonoBehaviour>();

                foreach (MonoBehaviour behaviour
                    in allBehaviours)
                {
                    if (behaviour == null)
                    {
                        continue;
                    }

                    Type runtimeType =
                        behaviour.GetType();

                    string runtimeTypeName =
                        runtimeType.FullName
                        ?? runtimeType.Name;

                    // Exact full-name comparison: a subclass or a differently named type is not
                    // matched.
                    if (runtimeTypeName
                        != "ValheimServerGuide.Display.GuidanceCodex")
                    {
                        continue;
                    }

                    BindingFlags flags =
                        BindingFlags.Instance
                        | BindingFlags.NonPublic
                        | BindingFlags.Public;

                    FieldInfo selectedField =
                        runtimeType.GetField(
                            "_selected",
                            flags);

                    // The first matching component decides; an absent field or an empty selection
                    // ends the pass without a log.
                    if (selectedField == null)
                    {
                        return;
                    }

                    object selected =
                        selectedField.GetValue(
                            behaviour);

                    if (selected == null)
                    {
                        return;
                    }

                    Type entryType =
                        selected.GetType();

                    string questId =
                        ReadStringMember(
                            selected,
                            entryType,
                            "Id",
                            flags);

                    string questTitle =
                        ReadStringMember(
                            selected,
                            entryType,
                            "Title",
                            flags);

                    // Steps must implement IList so that the displayed index can address it.
                    System.Collections.IList steps =
                        ReadMemberValue(
                            selected,
                            entryType,
                            "Steps",
                            flags)
                        as System.Collections.IList;

                    // Zero-based index parsed from the body text; 0 when no step number is found.
                    int stepIndex =
                        GetDisplayedStepIndex(
                            codexRoot);

                    string triggerType = string.Empty;
                    string itemValue = string.Empty;

                    // An index outside the list leaves the trigger type and item empty, but the
                    // selection is still logged.
                    if (steps != null
                        && stepIndex >= 0
                        && stepIndex < steps.Count)
                    {
                        object step =
                            steps[stepIndex];

                        if (step != null)
                        {
                            Type stepType =
                                step.GetType();

                            object trigger =
                                ReadMemberValue(
                                    step,
                                    stepType,
                                    "Trigger",
                                    flags);

                            if (trigger != null)
                            {
                                Type triggerRuntimeType =
                                    trigger.GetType();

                                triggerType =
                                    ReadStringMember(
                                        trigger,
                                        triggerRuntimeType,
                                        "Type",
                                        flags);

                                itemValue =
                                    ReadStringMember(
                                        trigger,
                                        triggerRuntimeType,
                                        "Item",
                                        flags);

                                // No direct Item on the trigger: it falls back to the Item of the
                                // first entry in its Goals list.
                                if (string.IsNullOrWhiteSpace(
                                        itemValue))
                                {
                                    System.Collections.IList goals =
                                        ReadMemberValue(
                                            trigger,
                                            triggerRuntimeType,
                                            "Goals",
                                            flags)
                                        as System.Collections.IList;

                                    if (goals != null
                                        && goals.Count > 0
                                        && goals[0] != null)
                                    {
                                        object firstGoal =
                                            goals[0];

                                        itemValue =
                                            ReadStringMember(
                                                firstGoal,
                                                firstGoal.GetType(),
                                                "Item",
                                                flags);
                                    }
                                }
                            }
                        }
                    }

                    // Signature of the visible state: quest q1 on step index 2 with trigger type T
                    // and no item gives "q1|2|T|". The title is not part of it, so a title change
                    // alone is not logged.
                    string signature =
                        questId + "|"
                        + stepIndex.ToString()
                        + "|" + triggerType
                        + "|" + itemValue;

                    if (signature
                        != _lastLiveSelectedSignature)
                    {
                        _lastLiveSelectedSignature =
                            signature;

                        // The step is printed one-based, matching the number shown in the codex.
                        Log.LogInfo(
                            "VSG LIVE SELECTED : "
                            + "Id=" + questId
                            + " | Title=" + questTitle
                            + " | Step="
                            + (stepIndex + 1).ToString()
                            + " | Trigger=" + triggerType
                            + " | Item="
                            + (string.IsNullOrWhiteSpace(itemValue)
                               ? "<aucun>"
                               : itemValue));
                    }

                    // Only the first matching component is examined.
                    return;
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "VSG LIVE SELECTED ERREUR : "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Returns the zero-based step shown in the codex body, parsed from the first
        /// TextMeshProUGUI on VSG_BodyContent. It upper-cases the text, finds "ÉTAPE ", else "ETAPE
        /// ", else "STEP ", then reads the first run of digits after that marker. Example: "Étape 3
        /// / 5" becomes "ÉTAPE 3 / 5", the digits "3" parse to 3, and the method returns 2. Every
        /// failure returns 0, which reads as the first step.
        /// </summary>
        private int GetDisplayedStepIndex(
            GameObject codexRoot)
        {
            Transform body =
                FindChildRecursive(
                    codexRoot.transform,
                    "VSG_BodyContent");

            if (body == null)
            {
                return 0;
            }

            // Components are matched by full type name, and their text is read through reflection.
            Component[] textComponents =
                body.GetComponents<Component>();

            foreach (Component component
                in textComponents)
            {
                if (component == null
                    || component.GetType().FullName
                       != "TMPro.TextMeshProUGUI")
                {
                    continue;
                }

                PropertyInfo textProperty =
                    component.GetType().GetProperty(
                        "text",
                        BindingFlags.Instance
                        | BindingFlags.Public);

                string raw =
                    textProperty != null
                        ? textProperty.GetValue(
                            component,
                            null) as string
                        : null;

                if (string.IsNullOrWhiteSpace(raw))
                {
                    return 0;
                }

                // Upper-casing makes the markers match whatever case the guide renders.
                string clean = raw.ToUpperInvariant();

                int marker =
                    clean.IndexOf(
                        "ÉTAPE ",
                        StringComparison.Ordinal);

                if (marker < 0)
                {
                    marker =
                        clean.IndexOf(
                            "ETAPE ",
                            StringComparison.Ordinal);
                }

                if (marker < 0)
                {
                    marker =
                        clean.IndexOf(
                            "STEP ",
                            StringComparison.Ordinal);
                }

                if (marker < 0)
                {
                    return 0;
                }

                int start = marker;

                // Skips forward to the first digit, which may lie well past the marker if other
                // text follows it.
                while (start < clean.Length
                       && !char.IsDigit(clean[start]))
                {
                    start++;
                }

                if (start >= clean.Length)
                {
                    return 0;
                }

                int end = start;

                while (end < clean.Length
                       && char.IsDigit(clean[end]))
                {
                    end++;
                }

                int oneBased;

                // Zero, or a number too large for int, falls back to 0.
                if (int.TryParse(
                        clean.Substring(
                            start,
                            end - start),
                        out oneBased)
                    && oneBased > 0)
                {
                    return oneBased - 1;
                }

                // Only the first TextMeshProUGUI found is used; the loop never reaches a second
                // one.
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Reads a member by name: a readable property first, then a field, then the backing field
        /// in which C# auto-properties store their value, named &lt;Name&gt;k__BackingField. An
        /// exception from one source is swallowed and the next source is tried; the result is null
        /// when nothing could be read.
        /// </summary>
        private object ReadMemberValue(
            object instance,
            Type type,
            string memberName,
            BindingFlags flags)
        {
            PropertyInfo property =
                type.GetProperty(
                    memberName,
                    flags);

            if (property != null
                && property.CanRead)
            {
                try
                {
                    return property.GetValue(
                        instance,
                        null);
                }
                catch
                {
                }
            }

            // Falls back to a field of that exact name, then to the auto-property's backing field.
            FieldInfo field =
                type.GetField(
                    memberName,
                    flags)
                ?? type.GetField(
                    "<" + memberName
                    + ">k__BackingField",
                    flags);

            if (field != null)
            {
                try
                {
                    return field.GetValue(
                        instance);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// String view of ReadMemberValue: a non-string value, such as a number or an enum, yields
        /// an empty string rather than its text.
        /// </summary>
        private string ReadStringMember(
            object instance,
            Type type,
            string memberName,
            BindingFlags flags)
        {
            object value =
                ReadMemberValue(
                    instance,
                    type,
                    memberName,
                    flags);

            return value as string
                ?? string.Empty;
        }

        /// <summary>
        /// Writes one detailed log of the guide's codex component per opening. Every MonoBehaviour
        /// whose full type name contains ValheimServerGuide is counted. The first one whose name
        /// also contains GuidanceCodex, case-insensitively, gets its declared members and its
        /// _selected entry dumped. If none is found, the flag stays false and the warning repeats
        /// on every open poll.
        /// </summary>
        private void DumpGuidanceCodexRuntime(
            GameObject codexRoot)
        {
            if (_guidanceCodexDumped)
            {
                return;
            }

            try
            {
                MonoBehaviour[] allBehaviours =
                    Resources
                        .FindObjectsOfTypeAll
                            <MonoBehaviour>();

                int vsgCount = 0;

                foreach (MonoBehaviour behaviour
                    in allBehaviours)
                {
                    if (behaviour == null)
                    {
                        continue;
                    }

                    Type runtimeType =
                        behaviour.GetType();

                    string runtimeTypeName =
                        runtimeType.FullName
                        ?? runtimeType.Name;

                    // Substring match, unlike the exact type-name match used by the other passes.
                    if (runtimeTypeName.IndexOf(
                            "ValheimServerGuide",
                            StringComparison
                                .OrdinalIgnoreCase)
                        < 0)
                    {
                        continue;
                    }

                    vsgCount++;

                    if (runtimeTypeName.IndexOf(
                            "GuidanceCodex",
                            StringComparison
                                .OrdinalIgnoreCase)
                        < 0)
                    {
                        continue;
                    }

                    // Set before dumping, so an exception inside the dump still prevents a repeat
                    // during this opening.
                    _guidanceCodexDumped = true;

                    Log.LogInfo(
                        "======================================");
                    Log.LogInfo(
                        "VSG GUIDANCECODEX GLOBAL RUNTIME DIAGNOSTIC");
                    Log.LogInfo(
                        "TYPE : "
                        + runtimeTypeName);
                    Log.LogInfo(
                        "GAMEOBJECT : "
                        + (behaviour.gameObject != null
                            ? behaviour.gameObject.name
                            : "<null>"));
                    Log.LogInfo(
                        "ACTIVE : "
                        + (
                            behaviour.gameObject != null
                            && behaviour.gameObject
                                .activeInHierarchy
                          ).ToString());

                    // Starts at depth 0; DumpObjectMembers does nothing at a depth above 1.
                    DumpObjectMembers(
                        behaviour,
                        runtimeType,
                        0);

                    DumpSelectedGuidanceData(
                        behaviour,
                        runtimeType);

                    Log.LogInfo(
                        "FIN VSG GUIDANCECODEX GLOBAL RUNTIME DIAGNOSTIC");
                    Log.LogInfo(
                        "======================================");

                    return;
                }

                Log.LogWarning(
                    "VSG DIAGNOSTIC GLOBAL : "
                    + "aucun GuidanceCodex trouve. "
                    + vsgCount.ToString()
                    + " composant(s) ValheimServerGuide inspecte(s).");
            }
            catch (Exception exception)
            {
                Log.LogError(
                    "VSG DIAGNOSTIC GLOBAL ERREUR : "
                    + exception);
            }
        }

        /// <summary>
        /// Logs the codex's _selected entry as a tree through DumpVsgObjectRecursive, or a warning
        /// when the field is absent or null. Errors are caught and logged with their full text.
        /// </summary>
        private void DumpSelectedGuidanceData(
            object codexInstance,
            Type codexType)
        {
            try
            {
                BindingFlags flags =
                    BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Public;

                FieldInfo selectedField =
                    codexType.GetField(
                        "_selected",
                        flags);

                // The field's absence is reported as a warning.
                if (selectedField == null)
                {
                    Log.LogWarning(
                        "VSG SELECTED DIAGNOSTIC : " +
                        "champ _selected introuvable.");

                    return;
                }

                object selected =
                    selectedField.GetValue(
                        codexInstance);

                Log.LogInfo(
                    "======================================");
                Log.LogInfo(
                    "VSG SELECTED GUIDANCEENTRY DEEP DIAGNOSTIC");

                if (selected == null)
                {
                    Log.LogWarning(
                        "VSG SELECTED DIAGNOSTIC : " +
                        "_selected = null");
                }
                else
                {
                    // Identity-based visited set: objects that override Equals or GetHashCode are
                    // still told apart, and a cycle back to an object already dumped is cut off.
                    HashSet<object> visited =
                        new HashSet<object>(
                            ReferenceEqualityComparer.Instance);

                    DumpVsgObjectRecursive(
                        "_selected",
                        selected,
                        0,
                        visited);
                }

                Log.LogInfo(
                    "FIN VSG SELECTED GUIDANCEENTRY DEEP DIAGNOSTIC");
                Log.LogInfo(
                    "======================================");
            }
            catch (Exception exception)
            {
                Log.LogError(
                    "VSG SELECTED DIAGNOSTIC ERREUR : "
                    + exception);
            }
        }

        /// <summary>
        /// Logs one line per value as "VSGDATA path = value", where the path grows like
        /// "_selected.PROPERTY:Steps[0].FIELD:Trigger". Strings, primitives, enums and decimals
        /// print directly, and enumerables list up to 100 items. Objects outside ValheimServerGuide
        /// print their ToString, while guide objects are expanded field by field and property by
        /// property, once each. Recursion stops past depth 7.
        /// </summary>
        private void DumpVsgObjectRecursive(
            string path,
            object value,
            int depth,
            HashSet<object> visited)
        {
            if (value == null)
            {
                Log.LogInfo(
                    "VSGDATA " + path + " = <null>");
                return;
            }

            // The root is depth 0, so values at depth 8 are cut off with a marker instead of being
            // shown.
            if (depth > 7)
            {
                Log.LogInfo(
                    "VSGDATA "
                    + path
                    + " = <profondeur max>");
                return;
            }

            Type type = value.GetType();

            // Scalars end the recursion and are printed through DescribeRuntimeValue.
            if (type == typeof(string)
                || type.IsPrimitive
                || type.IsEnum
                || value is decimal)
            {
                Log.LogInfo(
                    "VSGDATA "
                    + path
                    + " = "
                    + DescribeRuntimeValue(
                        value));
                return;
            }

            // Strings were handled above; any other enumerable, dictionaries included, is walked
            // item by item, each item one level deeper.
            if (value is System.Collections.IEnumerable
                && !(value is string))
            {
                int itemIndex = 0;

                foreach (object item
                    in
                    (
                        value
                        as
                        System.Collections.IEnumerable
                    ))
                {
                    DumpVsgObjectRecursive(
                        path + "["
                        + itemIndex.ToString()
                        + "]",
                        item,
                        depth + 1,
                        visited);

                    itemIndex++;

                    // After the 100th item a truncation line is written and the rest is skipped.
                    if (itemIndex >= 100)
                    {
                        Log.LogInfo(
                            "VSGDATA "
                            + path
                            + " = "
                            + "<liste tronquee "
                            + "a 100 elements>");

                        break;
                    }
                }

                // An enumerable that produced no items gets an explicit empty marker, so it is not
                // confused with a null member.
                if (itemIndex == 0)
                {
                    Log.LogInfo(
                        "VSGDATA "
                        + path
                        + " = "
                        + "<collection vide>");
                }

                return;
            }

            string typeFullName =
                type.FullName
                ?? type.Name;

            // Only types whose full name contains ValheimServerGuide are expanded; Unity and
            // system objects print their ToString, which keeps the dump bounded.
            bool isVsgObject =
                typeFullName.IndexOf(
                    "ValheimServerGuide",
                    StringComparison
                        .OrdinalIgnoreCase) >= 0;

            if (!isVsgObject)
            {
                Log.LogInfo(
                    "VSGDATA " + path
                    + " = <"
                    + typeFullName
                    + "> "
                    + value.ToString());

                return;
            }

            // Each object is expanded once; later references print a marker, which also breaks
            // cycles.
            if (visited.Contains(value))
            {
                Log.LogInfo(
                    "VSGDATA " + path
                    + " = <deja visite "
                    + typeFullName
                    + ">");

                return;
            }

            // Marked before its members are walked, so a member pointing back here hits the
            // visited marker.
            visited.Add(value);

            Log.LogInfo(
                "VSGDATA " + path
                + " TYPE="
                + typeFullName);

            BindingFlags flags =
                BindingFlags.Instance
                | BindingFlags.NonPublic
                | BindingFlags.Public;

            // Fields of every visibility are read; a throwing read is logged with the exception
            // type and the loop goes on.
            foreach (FieldInfo field
                in type.GetFields(flags))
            {
                if (field.IsStatic)
                {
                    continue;
                }

                try
                {
                    object childValue =
                        field.GetValue(value);

                    DumpVsgObjectRecursive(
                        path + ".FIELD:"
                        + field.Name,
                        childValue,
                        depth + 1,
                        visited);
                }
                catch (Exception exception)
                {
                    Log.LogInfo(
                        "VSGDATA "
                        + path
                        + ".FIELD:"
                        + field.Name
                        + " = "
                        + "<lecture impossible: "
                        + exception.GetType().Name
                        + ">");
                }
            }

            foreach (PropertyInfo property
                in type.GetProperties(flags))
            {
                // Indexers need arguments, so reading them with none would fail; they are skipped.
                if (property.GetIndexParameters().Length
                    > 0)
                {
                    continue;
                }

                MethodInfo getMethod =
                    property.GetGetMethod(true);

                // Properties without a getter are skipped, as are static ones.
                if (getMethod == null
                    || getMethod.IsStatic)
                {
                    continue;
                }

                try
                {
                    object childValue =
                        property.GetValue(
                            value,
                            null);

                    DumpVsgObjectRecursive(
                        path + ".PROPERTY:"
                        + property.Name,
                        childValue,
                        depth + 1,
                        visited);
                }
                catch (Exception exception)
                {
                    Log.LogInfo(
                        "VSGDATA "
                        + path
                        + ".PROPERTY:"
                        + property.Name
                        + " = "
                        + "<lecture impossible: "
                        + exception.GetType().Name
                        + ">");
                }
            }
        }

        /// <summary>
        /// Logs every field and non-indexed readable property of instance, one class at a time,
        /// from its runtime type up the base chain, stopping before MonoBehaviour and the Unity and
        /// object bases. DeclaredOnly lists each member only in the class that declares it, so
        /// inherited members are not repeated at each level.
        /// </summary>
        private void DumpObjectMembers(
            object instance,
            Type type,
            int depth)
        {
            if (instance == null
                || type == null
                || depth > 1)
            {
                return;
            }

            BindingFlags instanceFlags =
                BindingFlags.Instance
                | BindingFlags.Public
                | BindingFlags.NonPublic
                | BindingFlags.DeclaredOnly;

            for (
                Type current = type;
                current != null
                && current != typeof(MonoBehaviour)
                && current != typeof(Behaviour)
                && current != typeof(Component)
                && current != typeof(UnityEngine.Object)
                && current != typeof(object);
                current = current.BaseType)
            {
                // One heading is written per class level in the chain.
                Log.LogInfo(
                    "--- MEMBRES DECLARES DANS "
                    + (current.FullName
                       ?? current.Name)
                    + " ---");

                foreach (FieldInfo field
                    in current.GetFields(
                        instanceFlags))
                {
                    try
                    {
                        object value =
                            field.GetValue(instance);

                        Log.LogInfo(
                            "FIELD "
                            + field.FieldType.FullName
                            + " "
                            + field.Name
                            + " = "
                            + DescribeRuntimeValue(
                                value));
                    }
                    catch (Exception exception)
                    {
                        // A read that throws is logged with its exception type, and the dump
                        // continues.
                        Log.LogInfo(
                            "FIELD "
                            + field.Name
                            + " = <lecture impossible: "
                            + exception.GetType().Name
                            + ">");
                    }
                }

                foreach (PropertyInfo property
                    in current.GetProperties(
                        instanceFlags))
                {
                    if (property.GetIndexParameters()
                        .Length > 0)
                    {
                        continue;
                    }

                    MethodInfo getMethod =
                        property.GetGetMethod(true);

                    if (getMethod == null)
                    {
                        continue;
                    }

                    try
                    {
                        object value =
                            property.GetValue(
                                instance,
                                null);

                        Log.LogInfo(
                            "PROPERTY "
                            + property.PropertyType.FullName
                            + " "
                            + property.Name
                            + " = "
                            + DescribeRuntimeValue(
                                value));
                    }
                    catch (Exception exception)
                    {
                        Log.LogInfo(
                            "PROPERTY "
                            + property.Name
                            + " = <lecture impossible: "
                            + exception.GetType().Name
                            + ">");
                    }
                }
            }
        }

        /// <summary>
        /// Formats one value for the diagnostic logs. Null becomes &lt;null&gt;, and strings are
        /// quoted, with carriage returns and line feeds replaced by the two-character sequences \r
        /// and \n so a multi-line value stays on one log line. Primitives, decimals and enums use
        /// ToString, collections show their type and count, and guide objects show their simple
        /// members. Anything else prints as its type plus ToString.
        /// </summary>
        private string DescribeRuntimeValue(
            object value)
        {
            if (value == null)
            {
                return "<null>";
            }

            string asString = value as string;

            if (asString != null)
            {
                return "\"" +
                    asString.Replace("\r", "\\r")
                            .Replace("\n", "\\n")
                    + "\"";
            }

            Type type = value.GetType();

            // Primitives, decimals and enums print their own ToString.
            if (type.IsPrimitive
                || value is decimal
                || value is Enum)
            {
                return value.ToString();
            }

            var collection =
                value as
                    System.Collections.ICollection;

            // Collections show only their count, never their items, keeping one log line per
            // member.
            if (collection != null)
            {
                return "<" + type.FullName + " Count="
                    + collection.Count.ToString() + ">";
            }

            string typeName =
                type.FullName
                ?? type.Name;

            // Guide objects show their simple members inline instead of a bare type name.
            if (typeName.IndexOf(
                    "ValheimServerGuide",
                    StringComparison
                        .OrdinalIgnoreCase) >= 0)
            {
                return "<" + typeName + "> "
                    + DescribeSimpleMembers(value);
            }

            return "<" + typeName + "> "
                + value.ToString();
        }

        /// <summary>
        /// Joins a guide object's string, primitive and enum fields and properties as "Name=Value"
        /// pairs separated by " | ". Auto-properties appear twice, through their backing field and
        /// as the property, for example "&lt;Id&gt;k__BackingField=q1 | Id=q1". A throwing field
        /// read turns the whole description into &lt;inspection impossible&gt;, while a throwing
        /// property is just skipped.
        /// </summary>
        private string DescribeSimpleMembers(
            object instance)
        {
            if (instance == null)
            {
                return "<null>";
            }

            try
            {
                Type type =
                    instance.GetType();

                BindingFlags flags =
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic;

                StringBuilder builder =
                    new StringBuilder();

                foreach (FieldInfo field
                    in type.GetFields(flags))
                {
                    Type fieldType =
                        field.FieldType;

                    // Only strings, primitives and enums count as simple; nested objects and
                    // collections are left out.
                    bool simple =
                        fieldType == typeof(string)
                        || fieldType.IsPrimitive
                        || fieldType.IsEnum;

                    if (!simple)
                    {
                        continue;
                    }

                    object value =
                        field.GetValue(instance);

                    if (builder.Length > 0)
                    {
                        builder.Append(" | ");
                    }

                    builder.Append(field.Name);
                    builder.Append("=");
                    builder.Append(
                        value == null
                            ? "<null>"
                            : value.ToString());
                }

                foreach (PropertyInfo property
                    in type.GetProperties(flags))
                {
                    if (property.GetIndexParameters()
                        .Length > 0)
                    {
                        continue;
                    }

                    if (!property.CanRead)
                    {
                        continue;
                    }

                    Type propertyType =
                        property.PropertyType;

                    bool simple =
                        propertyType == typeof(string)
                        || propertyType.IsPrimitive
                        || propertyType.IsEnum;

                    if (!simple)
                    {
                        continue;
                    }

                    object value;

                    try
                    {
                        value =
                            property.GetValue(
                                instance,
                                null);
                    }
                    catch
                    {
                        continue;
                    }

                    if (builder.Length > 0)
                    {
                        builder.Append(" | ");
                    }

                    builder.Append(property.Name);
                    builder.Append("=");
                    builder.Append(
                        value == null
                            ? "<null>"
                            : value.ToString());
                }

                // An object without such members is reported explicitly instead of with an empty
                // string.
                return builder.Length == 0
                    ? "<aucun membre simple>"
                    : builder.ToString();
            }
            catch
            {
                return "<inspection impossible>";
            }
        }

        /// <summary>
        /// Fills the codex with a bilingual welcome page when the guide has nothing to show. It
        /// checks the first component whose full type name is exactly
        /// ValheimServerGuide.Display.GuidanceCodex. Only when _selected is null and the _guideRows
        /// collection has a Count of 0 are its _titleText and _bodyText components rewritten.
        /// </summary>
        private void UpdateEmptyBookWelcome(
            GameObject codexRoot)
        {
            try
            {
                MonoBehaviour[] allBehaviours =
                    Resources
                        .FindObjectsOfTypeAll
                            <MonoBehaviour>();

                foreach (MonoBehaviour behaviour
                    in allBehaviours)
                {
                    if (behaviour == null)
                    {
                        continue;
                    }

                    Type runtimeType =
                        behaviour.GetType();

                    string runtimeTypeName =
                        runtimeType.FullName
                        ?? runtimeType.Name;

                    if (runtimeTypeName
                        != "ValheimServerGuide.Display.GuidanceCodex")
                    {
                        continue;
                    }

                    BindingFlags flags =
                        BindingFlags.Instance
                        | BindingFlags.NonPublic
                        | BindingFlags.Public;

                    FieldInfo selectedField =
                        runtimeType.GetField(
                            "_selected",
                            flags);

                    FieldInfo rowsField =
                        runtimeType.GetField(
                            "_guideRows",
                            flags);

                    // An absent _selected field reads as no selection.
                    object selectedValue =
                        selectedField != null
                            ? selectedField.GetValue(
                                behaviour)
                            : null;

                    System.Collections.ICollection rows =
                        rowsField != null
                            ? rowsField.GetValue(
                                behaviour)
                            as
                            System.Collections.ICollection
                            : null;

                    // -1 marks an absent or non-collection _guideRows field, which does not count
                    // as empty.
                    int rowCount =
                        rows != null
                            ? rows.Count
                            : -1;

                    // A selection or any row present means the guide has content, so the page is
                    // left alone.
                    if (selectedValue != null
                        || rowCount != 0)
                    {
                        return;
                    }

                    FieldInfo titleField =
                        runtimeType.GetField(
                            "_titleText",
                            flags);

                    FieldInfo bodyField =
                        runtimeType.GetField(
                            "_bodyText",
                            flags);

                    // Both text components must be present, or nothing is written.
                    Component titleComponent =
                        titleField != null
                            ? titleField.GetValue(
                                behaviour)
                            as Component
                            : null;

                    Component textComponent =
                        bodyField != null
                            ? bodyField.GetValue(
                                behaviour)
                            as Component
                            : null;

                    if (titleComponent == null
                        || textComponent == null)
                    {
                        return;
                    }

                    PropertyInfo titleTextProperty =
                        titleComponent
                            .GetType()
                            .GetProperty(
                                "text",
                                BindingFlags.Instance
                                | BindingFlags.Public);

                    PropertyInfo bodyTextProperty =
                        textComponent
                            .GetType()
                            .GetProperty(
                                "text",
                                BindingFlags.Instance
                                | BindingFlags.Public);

                    // The body must be readable, to check for the marker, as well as writable.
                    if (titleTextProperty == null
                        || !titleTextProperty.CanWrite
                        || bodyTextProperty == null
                        || !bodyTextProperty.CanRead
                        || !bodyTextProperty.CanWrite)
                    {
                        return;
                    }

                    string currentBody =
                        bodyTextProperty.GetValue(
                            textComponent,
                            null)
                        as string;

                    // The hidden marker written with the page shows that the page is already in
                    // place, so it is written once until the guide replaces the body text.
                    if (!string.IsNullOrEmpty(
                            currentBody)
                        && currentBody.Contains(
                            "QUAVORO_WELCOME_PAGE"))
                    {
                        return;
                    }

                    // The title is set only together with the body, after the marker check.
                    titleTextProperty.SetValue(
                        titleComponent,
                        "QUAVORO — GRAND LIVRE",
                        null);

                    // TextMeshPro rich text: the marker is drawn at size 1 in a fully transparent
                    // colour, so it is in the text but not visible. The headings use bold in the
                    // colour FFD34E, the same colour the objective label rewrite uses.
                    string welcome =
                        "<size=1>"
                        + "<color=#00000000>"
                        + "QUAVORO_WELCOME_PAGE"
                        + "</color>"
                        + "</size>"
                        + "<color=#FFD34E><b>"
                        + "BIENVENUE DANS QUAVORO"
                        + "</b></color>\n"
                        + "<color=#FFD34E><b>"
                        + "WELCOME TO QUAVORO"
                        + "</b></color>\n\n"
                        + "Le Grand Livre est encore "
                        + "silencieux. Tes premières "
                        + "quêtes se révéleront au fil "
                        + "de tes actions dans le monde. "
                        + "Explore, ramasse tes premières "
                        + "ressources et reviens consulter "
                        + "le Grand Livre : de nouvelles "
                        + "pages apparaîtront "
                        + "automatiquement.\n\n"
                        + "The Grand Book is still silent. "
                        + "Your first quests will reveal "
                        + "themselves as you act in the "
                        + "world. Explore, gather your "
                        + "first resources, then return "
                        + "to the Grand Book: new pages "
                        + "will appear automatically.\n\n"
                        + "<color=#FFD34E><b>"
                        + "Langues prises en charge / "
                        + "Supported Languages: "
                        + "Français / English"
                        + "</b></color>\n"
                        + "Pour garantir le bon "
                        + "fonctionnement et l’affichage "
                        + "correct des quêtes QuavoRo, "
                        + "utilisez Valheim en français "
                        + "ou en anglais.\n"
                        + "To ensure QuavoRo quests "
                        + "work correctly and display "
                        + "properly, please use Valheim "
                        + "in French or English.";

                    bodyTextProperty.SetValue(
                        textComponent,
                        welcome,
                        null);

                    Log.LogInfo(
                        "PAGE ACCUEIL QUAVORO : "
                        + "affichee (aucune quete visible)");

                    return;
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "PAGE ACCUEIL QUAVORO ERREUR : "
                    + exception.Message);
            }
        }


        /// <summary>
        /// Rewrites the texts of the guide's loaded quests in place for the chosen language. For
        /// each guidance in ValheimServerGuide.Plugin.CurrentConfig.Guidances whose Id is in the
        /// catalogue, Title, Category and Summary come from the quest's en or source_fr node, and
        /// each step's Message, Description and ProgressLabel from the matching step node. Because
        /// French is written back from source_fr, switching languages needs no copy of the original
        /// texts. It runs on every poll and returns early unless the config object or the language
        /// has changed since the last application.
        /// </summary>
        private void UpdateCurrentVsgConfigLanguage()
        {
            // No language chosen yet: the guide's texts stay as loaded.
            if (_selectedQuestLanguage != "fr"
                && _selectedQuestLanguage != "en")
            {
                return;
            }

            if (!_englishCatalogueLoaded
                || _englishCatalogueRoot == null)
            {
                return;
            }

            try
            {
                GuidanceConfig currentConfig =
                    ValheimServerGuide
                        .Plugin
                        .CurrentConfig;

                // An empty or null config is skipped without being recorded, so it is tried again
                // on the next poll.
                if (currentConfig == null
                    || currentConfig.Guidances == null
                    || currentConfig.Guidances.Count
                       == 0)
                {
                    return;
                }

                // Applique seulement quand le config
                // recharge ou change d'objet,
                // pas a chaque passage.
                if (ReferenceEquals(
                        currentConfig,
                        _lastLanguageAppliedConfig)
                    && string.Equals(
                        _lastLanguageAppliedCode,
                        _selectedQuestLanguage,
                        StringComparison.Ordinal))
                {
                    return;
                }

                JObject quests =
                    _englishCatalogueRoot["quests"]
                        as JObject;

                if (quests == null)
                {
                    return;
                }

                // source_fr is read for French and en for English.
                bool english =
                    _selectedQuestLanguage == "en";

                BindingFlags flags =
                    BindingFlags.Instance
                    | BindingFlags.Public
                    | BindingFlags.NonPublic;

                int patched = 0;
                int missingEnglish = 0;

                // Entries are read through reflection, so only their member names matter, not
                // their declared types.
                foreach (object guidance
                    in currentConfig.Guidances)
                {
                    if (guidance == null)
                    {
                        continue;
                    }

                    Type type =
                        guidance.GetType();

                    string questId =
                        ReadStringMember(
                            guidance,
                            type,
                            "Id",
                            flags);

                    // Entries without an Id, or whose Id is not in the catalogue, keep their
                    // current text.
                    if (string.IsNullOrWhiteSpace(
                        questId))
                    {
                        continue;
                    }

                    JObject questNode =
                        quests[questId]
                            as JObject;

                    if (questNode == null)
                    {
                        continue;
                    }

                    JObject textNode =
                        questNode[
                            english
                                ? "en"
                                : "source_fr"]
                        as JObject;

                    JArray stepArray =
                        questNode["steps"]
                            as JArray;

                    // A quest needs both its language node and a steps array to be touched at all.
                    if (textNode == null
                        || stepArray == null)
                    {
                        continue;
                    }

                    string title =
                        ReadJsonText(
                            textNode,
                            "title");

                    // English with an empty title counts as untranslated and keeps its current
                    // text; French has no such check, so an absent source_fr field is written as
                    // an empty string.
                    if (english
                        && string.IsNullOrWhiteSpace(
                            title))
                    {
                        missingEnglish++;
                        continue;
                    }

                    string category =
                        ReadJsonText(
                            textNode,
                            "category");

                    string summary =
                        ReadJsonText(
                            textNode,
                            "summary");

                    // WriteStringMember ignores members that are absent or not strings, so entries
                    // of another shape are skipped quietly.
                    WriteStringMember(
                        guidance,
                        type,
                        "Title",
                        title,
                        flags);

                    WriteStringMember(
                        guidance,
                        type,
                        "Category",
                        category,
                        flags);

                    WriteStringMember(
                        guidance,
                        type,
                        "Summary",
                        summary,
                        flags);

                    System.Collections.IList steps =
                        ReadMemberValue(
                            guidance,
                            type,
                            "Steps",
                            flags)
                        as System.Collections.IList;

                    if (steps != null)
                    {
                        // Steps pair up by position: with 5 runtime steps and 3 catalogue steps,
                        // only the first 3 are rewritten and the others keep their text.
                        int count =
                            Math.Min(
                                steps.Count,
                                stepArray.Count);

                        for (int index = 0;
                            index < count;
                            index++)
                        {
                            object step =
                                steps[index];

                            JObject stepNode =
                                stepArray[index]
                                    as JObject;

                            // A null runtime step, a non-object step node or a step without the
                            // language node is skipped without affecting the rest.
                            if (step == null
                                || stepNode == null)
                            {
                                continue;
                            }

                            JObject stepText =
                                stepNode[
                                    english
                                        ? "en"
                                        : "source_fr"]
                                as JObject;

                            if (stepText == null)
                            {
                                continue;
                            }

                            string message =
                                ReadJsonText(
                                    stepText,
                                    "message");

                            string description =
                                ReadJsonText(
                                    stepText,
                                    "description");

                            string progressLabel =
                                ReadJsonText(
                                    stepText,
                                    "progress_label");

                            Type stepType =
                                step.GetType();

                            WriteStringMember(
                                step,
                                stepType,
                                "Message",
                                message,
                                flags);

                            WriteStringMember(
                                step,
                                stepType,
                                "Description",
                                description,
                                flags);

                            WriteStringMember(
                                step,
                                stepType,
                                "ProgressLabel",
                                progressLabel,
                                flags);
                        }
                    }

                    // Counted once the title was accepted, even if some steps were skipped.
                    patched++;
                }

                // Recorded only after the whole loop; an exception part-way through leaves the old
                // values, so the next poll starts over.
                _lastLanguageAppliedConfig =
                    currentConfig;

                _lastLanguageAppliedCode =
                    _selectedQuestLanguage;

                // The untranslated count is reported only for English.
                Log.LogInfo(
                    "LANGUE QUAVORO PRE-F3 : "
                    + patched.ToString()
                    + " quete(s) appliquee(s) = "
                    + _selectedQuestLanguage
                        .ToUpperInvariant()
                    + " | non traduites EN laissees "
                    + "en FR = "
                    + (english
                        ? missingEnglish
                        : 0).ToString()
                    + " | CurrentConfig.Guidances = "
                    + currentConfig.Guidances.Count
                        .ToString());
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "LANGUE QUAVORO PRE-F3 ERREUR : "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Applies the catalogue directly to the codex while quest quavoro_v8_main_0001 is
        /// selected. It writes the title, category and summary into the selected entry and the
        /// displayed step's message, description and progress label into the matching runtime step.
        /// It then sets the codex title to the title and the whole body to the step description. It
        /// runs on every open poll, before the objective icon pass.
        /// </summary>
        private void UpdateQuestLanguageTest0001(
            GameObject codexRoot)
        {
            if (_selectedQuestLanguage != "fr"
                && _selectedQuestLanguage != "en")
            {
                return;
            }

            if (!_englishCatalogueLoaded
                || _englishCatalogueRoot == null)
            {
                return;
            }

            try
            {
                MonoBehaviour[] allBehaviours =
                    Resources
                        .FindObjectsOfTypeAll
                            <MonoBehaviour>();

                BindingFlags flags =
                    BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Public;

                foreach (MonoBehaviour behaviour
                    in allBehaviours)
                {
                    if (behaviour == null)
                    {
                        continue;
                    }

                    Type runtimeType =
                        behaviour.GetType();

                    string runtimeTypeName =
                        runtimeType.FullName
                        ?? runtimeType.Name;

                    if (runtimeTypeName
                        != "ValheimServerGuide.Display.GuidanceCodex")
                    {
                        continue;
                    }

                    FieldInfo selectedField =
                        runtimeType.GetField(
                            "_selected",
                            flags);

                    // Only the first GuidanceCodex decides; without a selection nothing is
                    // written.
                    if (selectedField == null)
                    {
                        return;
                    }

                    object selected =
                        selectedField.GetValue(
                            behaviour);

                    if (selected == null)
                    {
                        return;
                    }

                    Type entryType =
                        selected.GetType();

                    string questId =
                        ReadStringMember(
                            selected,
                            entryType,
                            "Id",
                            flags);

                    // Any quest other than 0001 is left to UpdateCurrentVsgConfigLanguage.
                    if (!string.Equals(
                            questId,
                            "quavoro_v8_main_0001",
                            StringComparison.Ordinal))
                    {
                        return;
                    }

                    JObject quests =
                        _englishCatalogueRoot["quests"]
                            as JObject;

                    JObject quest =
                        quests != null
                            ? quests[questId]
                                as JObject
                            : null;

                    if (quest == null)
                    {
                        return;
                    }

                    bool english =
                        _selectedQuestLanguage
                            == "en";

                    // Same choice of language node as in the config pass.
                    JObject text =
                        quest[
                            english
                                ? "en"
                                : "source_fr"]
                        as JObject;

                    JArray steps =
                        quest["steps"]
                            as JArray;

                    // The quest needs its language node and at least one step.
                    if (text == null
                        || steps == null
                        || steps.Count == 0)
                    {
                        return;
                    }

                    string title =
                        ReadJsonText(
                            text,
                            "title");

                    string category =
                        ReadJsonText(
                            text,
                            "category");

                    string summary =
                        ReadJsonText(
                            text,
                            "summary");

                    // No title in this language: nothing is written at all.
                    if (string.IsNullOrWhiteSpace(
                        title))
                    {
                        return;
                    }

                    WriteStringMember(
                        selected,
                        entryType,
                        "Title",
                        title,
                        flags);

                    WriteStringMember(
                        selected,
                        entryType,
                        "Category",
                        category,
                        flags);

                    WriteStringMember(
                        selected,
                        entryType,
                        "Summary",
                        summary,
                        flags);

                    System.Collections.IList runtimeSteps =
                        ReadMemberValue(
                            selected,
                            entryType,
                            "Steps",
                            flags)
                        as System.Collections.IList;

                    // Zero-based index read from the step number printed in the body.
                    int stepIndex =
                        GetDisplayedStepIndex(
                            codexRoot);

                    if (stepIndex < 0)
                    {
                        stepIndex = 0;
                    }

                    // Clamped to the last catalogue step: a displayed step 7 with 4 catalogue
                    // steps gives index 6, which is lowered to 3.
                    if (stepIndex >= steps.Count)
                    {
                        stepIndex =
                            steps.Count - 1;
                    }

                    JObject step =
                        steps[stepIndex]
                            as JObject;

                    JObject stepText =
                        step != null
                            ? step[
                                english
                                    ? "en"
                                    : "source_fr"]
                                as JObject
                            : null;

                    if (stepText == null)
                    {
                        return;
                    }

                    string message =
                        ReadJsonText(
                            stepText,
                            "message");

                    string description =
                        ReadJsonText(
                            stepText,
                            "description");

                    string progressLabel =
                        ReadJsonText(
                            stepText,
                            "progress_label");

                    // An empty description stops here, after the entry's title, category and
                    // summary have already been written.
                    if (string.IsNullOrWhiteSpace(
                        description))
                    {
                        return;
                    }

                    // The runtime step is written only if the same index exists in the guide's
                    // list, which may be shorter than the catalogue's.
                    if (
                        runtimeSteps != null
                        && stepIndex >= 0
                        && stepIndex < runtimeSteps.Count
                        && runtimeSteps[stepIndex] != null)
                    {
                        object runtimeStep =
                            runtimeSteps[stepIndex];

                        Type stepType =
                            runtimeStep.GetType();

                        WriteStringMember(
                            runtimeStep,
                            stepType,
                            "Message",
                            message,
                            flags);

                        WriteStringMember(
                            runtimeStep,
                            stepType,
                            "Description",
                            description,
                            flags);

                        WriteStringMember(
                            runtimeStep,
                            stepType,
                            "ProgressLabel",
                            progressLabel,
                            flags);
                    }

                    // The codex text components come from the guide's own _titleText and _bodyText
                    // fields; null ones are skipped by SetTextComponentValue.
                    FieldInfo titleTextField =
                        runtimeType.GetField(
                            "_titleText",
                            flags);

                    FieldInfo bodyTextField =
                        runtimeType.GetField(
                            "_bodyText",
                            flags);

                    Component titleComponent =
                        titleTextField != null
                            ? titleTextField.GetValue(
                                behaviour)
                            as Component
                            : null;

                    Component bodyComponent =
                        bodyTextField != null
                            ? bodyTextField.GetValue(
                                behaviour)
                            as Component
                            : null;

                    // The visible title and body are replaced directly; the body receives only the
                    // step description, which is the text the objective pass that follows then
                    // reads.
                    SetTextComponentValue(
                        titleComponent,
                        title);

                    SetTextComponentValue(
                        bodyComponent,
                        description);

                    return;
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "CATALOGUE LANGUE QUAVORO 0001 ERREUR : "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Returns a property of a catalogue object as text. A null object, blank name, absent key
        /// or JSON null gives an empty string; otherwise the token's ToString is returned, so a
        /// number 5 gives "5" and a nested object gives its JSON.
        /// </summary>
        private string ReadJsonText(
            JObject objectValue,
            string propertyName)
        {
            if (objectValue == null
                || string.IsNullOrWhiteSpace(
                    propertyName))
            {
                return string.Empty;
            }

            JToken token =
                objectValue[propertyName];

            if (token == null
                || token.Type
                   == JTokenType.Null)
            {
                return string.Empty;
            }

            return token.ToString();
        }

        /// <summary>
        /// Sets the public text property of any component that has a writable one, such as
        /// TextMeshProUGUI; null components or components without such a property are ignored.
        /// </summary>
        private void SetTextComponentValue(
            Component textComponent,
            string value)
        {
            if (textComponent == null)
            {
                return;
            }

            PropertyInfo textProperty =
                textComponent
                    .GetType()
                    .GetProperty(
                        "text",
                        BindingFlags.Instance
                        | BindingFlags.Public);

            if (textProperty == null
                || !textProperty.CanWrite)
            {
                return;
            }

            textProperty.SetValue(
                textComponent,
                value,
                null);
        }

        /// <summary>
        /// Write-side counterpart of ReadMemberValue: a writable string property first, then a
        /// string field of that name or the auto-property's backing field. The backing-field route
        /// also reaches get-only auto-properties. Non-string members and failures are ignored
        /// silently.
        /// </summary>
        private void WriteStringMember(
            object instance,
            Type type,
            string memberName,
            string value,
            BindingFlags flags)
        {
            if (instance == null
                || type == null)
            {
                return;
            }

            PropertyInfo property =
                type.GetProperty(
                    memberName,
                    flags);

            if (property != null
                && property.CanWrite
                && property.PropertyType
                   == typeof(string))
            {
                try
                {
                    property.SetValue(
                        instance,
                        value,
                        null);

                    return;
                }
                catch
                {
                }
            }

            FieldInfo field =
                type.GetField(
                    memberName,
                    flags)
                ?? type.GetField(
                    "<" + memberName
                    + ">k__BackingField",
                    flags);

            if (field != null
                && field.FieldType
                   == typeof(string))
            {
                try
                {
                    field.SetValue(
                        instance,
                        value);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Styles the objective in the codex body and shows an icon for it. On each open poll it
        /// enlarges the body font to 1.75 times its captured original and rewrites the first
        /// OBJECTIF : or OBJECTIVE : label in gold, underlined and bold, followed by spaces. It
        /// then looks for a sprite and places a 56x56 icon in the gap after the label. Without a
        /// label or a sprite, any icon is removed.
        /// </summary>
        private void UpdateObjectiveIcon(
            GameObject codexRoot)
        {
            try
            {
                Transform bodyTransform =
                    FindChildRecursive(
                        codexRoot.transform,
                        "VSG_BodyContent");

                if (bodyTransform == null)
                {
                    return;
                }

                Component textComponent = null;

                Component[] components =
                    bodyTransform
                        .GetComponents<Component>();

                // Only the first TextMeshProUGUI on the body object is used.
                foreach (Component component
                    in components)
                {
                    if (component == null)
                    {
                        continue;
                    }

                    string fullName =
                        component
                            .GetType()
                            .FullName;

                    if (fullName
                        == "TMPro.TextMeshProUGUI")
                    {
                        textComponent = component;
                        break;
                    }
                }

                // No text component: any existing icon is left as it is.
                if (textComponent == null)
                {
                    return;
                }

                Type textType =
                    textComponent.GetType();

                PropertyInfo fontSizeProperty =
                    textType.GetProperty(
                        "fontSize",
                        BindingFlags.Instance
                        | BindingFlags.Public);

                // Font scaling runs only when fontSize is a readable and writable float.
                if (fontSizeProperty != null
                    && fontSizeProperty.CanRead
                    && fontSizeProperty.CanWrite
                    && fontSizeProperty.PropertyType
                        == typeof(float))
                {
                    // The original size is captured only when the component changes; with an
                    // original of 20, every poll sets 35, instead of 35, then 61.25 and onward.
                    if (!ReferenceEquals(
                            _scaledBodyTextComponent,
                            textComponent))
                    {
                        _scaledBodyTextComponent =
                            textComponent;

                        _originalBodyFontSize =
                            (float)fontSizeProperty
                                .GetValue(
                                    textComponent,
                                    null);
                    }

                    // Set from the saved original on each poll, so repeating it gives the same
                    // size.
                    fontSizeProperty.SetValue(
                        textComponent,
                        _originalBodyFontSize * 1.75f,
                        null);
                }

                PropertyInfo textProperty =
                    textType.GetProperty(
                        "text",
                        BindingFlags.Instance
                        | BindingFlags.Public);

                // The text must be readable and writable to be restyled.
                if (textProperty == null
                    || !textProperty.CanRead
                    || !textProperty.CanWrite)
                {
                    return;
                }

                string currentText =
                    textProperty.GetValue(
                        textComponent,
                        null)
                    as string;

                // Empty body: nothing to style, and any icon is left in place.
                if (string.IsNullOrEmpty(currentText))
                {
                    return;
                }

                string labelToRewrite = null;
                string replacementLabel = null;

                // Labels are found case-insensitively; the French label is checked first, and the
                // English one only when the French one is absent.
                if (currentText.IndexOf(
                        "OBJECTIF :",
                        StringComparison
                            .OrdinalIgnoreCase) >= 0)
                {
                    labelToRewrite =
                        "OBJECTIF :";

                    // The twelve trailing spaces leave a gap after the label, which
                    // PositionObjectiveIcon fills with the icon.
                    replacementLabel =
                        "<color=#FFD34E><u><b>"
                        + "OBJECTIF :"
                        + "</b></u></color>"
                        + "            ";
                }
                else if (
                    currentText.IndexOf(
                        "OBJECTIVE :",
                        StringComparison
                            .OrdinalIgnoreCase) >= 0)
                {
                    labelToRewrite =
                        "OBJECTIVE :";

                    replacementLabel =
                        "<color=#FFD34E><u><b>"
                        + "OBJECTIVE :"
                        + "</b></u></color>"
                        + "            ";
                }

                // No label means no icon.
                if (labelToRewrite == null)
                {
                    DestroyObjectiveIcon(bodyTransform);
                    _lastObjectiveText = currentText;
                    return;
                }

                string replacementComparedLabel =
                    "<color=#FFD34E><u><b>"
                    + labelToRewrite
                    + "</b></u></color>";

                // Rewrites only if the styled label is not already in the text, so repeated polls
                // do not nest tags.
                if (
                    currentText.IndexOf(
                        replacementComparedLabel,
                        StringComparison
                            .OrdinalIgnoreCase) < 0)
                {
                    int textIndex =
                        currentText.IndexOf(
                            labelToRewrite,
                            StringComparison
                                .OrdinalIgnoreCase);

                    if (textIndex >= 0)
                    {
                        // Removing and then inserting at the same index replaces exactly the found
                        // label, whatever its case, with the styled upper-case one.
                        string rewritten =
                            currentText
                                .Remove(
                                    textIndex,
                                    labelToRewrite
                                        .Length)
                                .Insert(
                                    textIndex,
                                    replacementLabel);

                        textProperty.SetValue(
                            textComponent,
                            rewritten,
                            null);
                        
                        // Work continues on the rewritten text, so positioning sees the same
                        // characters the component now holds.
                        currentText =
                            rewritten;
                    }
                }

                // Sprite sources in order of priority: the item named by the selected step's
                // trigger, then the trophy of the trigger's creature, then the longest item name
                // found in the objective text.
                string currentVsgItemPrefab =
                    GetCurrentVsgObjectiveItemPrefabName(
                        codexRoot);

                Sprite sprite = null;

                // A null ObjectDB.instance skips this source.
                if (!string.IsNullOrWhiteSpace(
                        currentVsgItemPrefab)
                    && ObjectDB.instance != null)
                {
                    // GetItemPrefab looks the name up as a prefab name in the game's item
                    // database.
                    GameObject itemPrefab =
                        ObjectDB.instance
                            .GetItemPrefab(
                                currentVsgItemPrefab);

                    if (itemPrefab != null)
                    {
                        ItemDrop itemDrop =
                            itemPrefab
                                .GetComponent<ItemDrop>();

                        if (itemDrop != null
                            && itemDrop.m_itemData != null)
                        {
                            sprite =
                                itemDrop
                                    .m_itemData
                                    .GetIcon();
                        }
                    }
                }

                // Creature trophies are tried only when the step names no item with an icon.
                if (sprite == null)
                {
                    string currentVsgCreature =
                        GetCurrentVsgObjectiveCreaturePrefabName(
                            codexRoot);

                    if (!string.IsNullOrWhiteSpace(
                            currentVsgCreature))
                    {
                        sprite =
                            GetCreatureTrophySprite(
                                currentVsgCreature);
                    }
                }

                // The text search runs on the objective paragraph only; its matched name is not
                // used here.
                if (sprite == null)
                {
                    string matchedItemName;

                    TryFindObjectiveItemSprite(
                        ExtractObjectiveText(
                            currentText),
                        out sprite,
                        out matchedItemName);
                }

                // No sprite from any source: the icon is removed.
                if (sprite == null)
                {
                    DestroyObjectiveIcon(bodyTransform);
                    _lastObjectiveText = currentText;
                    return;
                }

                Image iconImage = null;

                // The icon is created once and reused; later polls only swap the sprite and move
                // it.
                if (_objectiveIconObject == null)
                {
                    _objectiveIconObject =
                        new GameObject(
                            "QuavoRo_Auto_ObjectiveIcon",
                            typeof(RectTransform),
                            typeof(CanvasRenderer),
                            typeof(Image));

                    // Parented to the text's own object, so its local position shares the text's
                    // coordinate space.
                    _objectiveIconObject.transform
                        .SetParent(
                            bodyTransform,
                            false);

                    iconImage =
                        _objectiveIconObject
                            .GetComponent<Image>();

                    // preserveAspect keeps non-square item icons undistorted inside the 56x56 box.
                    iconImage.preserveAspect =
                        true;

                    iconImage.raycastTarget =
                        false;

                    RectTransform iconRectInit =
                        _objectiveIconObject
                            .GetComponent<RectTransform>();

                    iconRectInit.sizeDelta =
                        new Vector2(
                            56f,
                            56f);
                }
                else
                {
                    iconImage =
                        _objectiveIconObject
                            .GetComponent<Image>();
                }

                if (iconImage != null)
                {
                    iconImage.sprite = sprite;
                }

                PositionObjectiveIcon(
                    textComponent,
                    currentText);

                _lastObjectiveText =
                    currentText;
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "Icone objectif automatique : "
                    + exception.Message);
            }
        }

        /// <summary>
        /// Returns the item prefab name given by the selected step: Item on the step's Trigger or
        /// on its first Goals entry, and, if that is empty, the same search on ProgressTrigger. It
        /// returns an empty string when the codex has no selection, the displayed step is out of
        /// range, or nothing names an item.
        /// </summary>
        private string
            GetCurrentVsgObjectiveItemPrefabName(
                GameObject codexRoot)
        {
            try
            {
                MonoBehaviour[] allBehaviours =
                    Resources
                        .FindObjectsOfTypeAll
                            <MonoBehaviour>();

                BindingFlags flags =
                    BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Public;

                foreach (MonoBehaviour behaviour
                    in allBehaviours)
                {
                    if (behaviour == null)
                    {
                        continue;
                    }

                    Type runtimeType =
                        behaviour.GetType();

                    string runtimeTypeName =
                        runtimeType.FullName
                        ?? runtimeType.Name;

                    if (runtimeTypeName
                        != "ValheimServerGuide.Display.GuidanceCodex")
                    {
                        continue;
                    }

                    FieldInfo selectedField =
                        runtimeType.GetField(
                            "_selected",
                            flags);

                    if (selectedField == null)
                    {
                        return
                            string.Empty;
                    }

                    object selected =
                        selectedField.GetValue(
                            behaviour);

                    if (selected == null)
                    {
                        return
                            string.Empty;
                    }

                    Type entryType =
                        selected.GetType();

                    System.Collections.IList steps =
                        ReadMemberValue(
                            selected,
                            entryType,
                            "Steps",
                            flags)
                        as System.Collections.IList;

                    // Same step resolution as the live log: the number printed in the body, made
                    // zero-based.
                    int stepIndex =
                        GetDisplayedStepIndex(
                            codexRoot);

                    // An out-of-range or null step gives no item.
                    if (steps == null
                        || stepIndex < 0
                        || stepIndex >= steps.Count
                        || steps[stepIndex]
                           == null)
                    {
                        return
                            string.Empty;
                    }

                    object step =
                        steps[stepIndex];

                    Type stepType =
                        step.GetType();

                    string[] triggerNames =
                        new string[]
                        {
                            "Trigger",
                            "ProgressTrigger"
                        };

                    // Trigger is tried before ProgressTrigger, and the first one that names an
                    // item wins.
                    foreach (string triggerName
                        in triggerNames)
                    {
                        object trigger =
                            ReadMemberValue(
                                step,
                                stepType,
                                triggerName,
                                flags);

                        if (trigger == null)
                        {
                            continue;
                        }

                        Type triggerType =
                            trigger.GetType();

                        string directItem =
                            ReadStringMember(
                                trigger,
                                triggerType,
                                "Item",
                                flags);

                        // Empty Item on the trigger: the first goal's Item is used instead.
                        if (
                            string.IsNullOrWhiteSpace(
                                directItem))
                        {
                            System.Collections.IList goals =
                                ReadMemberValue(
                                    trigger,
                                    triggerType,
                                    "Goals",
                                    flags)
                                as System.Collections.IList;

                            if (
                                goals != null
                                && goals.Count > 0
                                && goals[0]
                                   != null)
                            {
                                Type goalType =
                                    goals[0]
                                        .GetType();

                                directItem =
                                    ReadStringMember(
                                        goals[0],
                                        goalType,
                                        "Item",
                                        flags);
                            }
                        }

                        if (
                            !string.IsNullOrWhiteSpace(
                                directItem))
                        {
                            return
                                directItem;
                        }
                    }

                    return
                        string.Empty;
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "Icone objectif VSG : "
                    + exception.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Like the item lookup, but returns the Creature name from the step's Trigger, else from
        /// its ProgressTrigger, with no Goals fallback; the result is empty when none is found.
        /// </summary>
        private string
            GetCurrentVsgObjectiveCreaturePrefabName(
                GameObject codexRoot)
        {
            try
            {
                MonoBehaviour[] allBehaviours =
                    Resources
                        .FindObjectsOfTypeAll
                            <MonoBehaviour>();

                BindingFlags flags =
                    BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Public;

                foreach (MonoBehaviour behaviour
                    in allBehaviours)
                {
                    if (behaviour == null)
                    {
                        continue;
                    }

                    Type runtimeType =
                        behaviour.GetType();

                    string runtimeTypeName =
                        runtimeType.FullName
                        ?? runtimeType.Name;

                    if (runtimeTypeName
                        != "ValheimServerGuide.Display.GuidanceCodex")
                    {
                        continue;
                    }

                    FieldInfo selectedField =
                        runtimeType.GetField(
                            "_selected",
                            flags);

                    if (selectedField == null)
                    {
                        return
                            string.Empty;
                    }

                    object selected =
                        selectedField.GetValue(
                            behaviour);

                    if (selected == null)
                    {
                        return
                            string.Empty;
                    }

                    Type entryType =
                        selected.GetType();

                    System.Collections.IList steps =
                        ReadMemberValue(
                            selected,
                            entryType,
                            "Steps",
                            flags)
                        as System.Collections.IList;

                    int stepIndex =
                        GetDisplayedStepIndex(
                            codexRoot);

                    if (steps == null
                        || stepIndex < 0
                        || stepIndex >= steps.Count
                        || steps[stepIndex]
                           == null)
                    {
                        return
                            string.Empty;
                    }

                    object step =
                        steps[stepIndex];

                    Type stepType =
                        step.GetType();

                    string[] triggerNames =
                        new string[]
                        {
                            "Trigger",
                            "ProgressTrigger"
                        };

                    foreach (string triggerName
                        in triggerNames)
                    {
                        object trigger =
                            ReadMemberValue(
                                step,
                                stepType,
                                triggerName,
                                flags);

                        if (trigger == null)
                        {
                            continue;
                        }

                        Type triggerType =
                            trigger.GetType();

                        string creature =
                            ReadStringMember(
                                trigger,
                                triggerType,
                                "Creature",
                                flags);

                        if (!string.IsNullOrWhiteSpace(
                            creature))
                        {
                            return creature;
                        }
                    }

                    return
                        string.Empty;
                }
            }
            catch (Exception exception)
            {
                Log.LogWarning(
                    "Icone creature VSG : "
                    + exception.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Resolves a creature name to its trophy prefab in the game's item database and returns
        /// that item's icon, or null as soon as any part of the chain is absent.
        /// </summary>
        private Sprite
            GetCreatureTrophySprite(
                string creatureName)
        {
            // An empty name or no item database gives no sprite.
            if (string.IsNullOrWhiteSpace(
                    creatureName)
                || ObjectDB.instance == null)
            {
                return null;
            }

            string trophyPrefabName =
                GetCreatureTrophyPrefabName(
                    creatureName);

            if (string.IsNullOrWhiteSpace(
                trophyPrefabName))
            {
                return null;
            }

            GameObject trophyPrefab =
                ObjectDB.instance
                    .GetItemPrefab(
                        trophyPrefabName);

            if (trophyPrefab == null)
            {
                return null;
            }

            ItemDrop trophyDrop =
                trophyPrefab
                    .GetComponent<ItemDrop>();

            if (trophyDrop == null
                || trophyDrop.m_itemData == null)
            {
                return null;
            }

            return
                trophyDrop.m_itemData.GetIcon();
        }

        /// <summary>
        /// Maps a guide creature name to a trophy prefab name with an ordinal, case-sensitive
        /// match. Names without a case get "Trophy" in front, so "Neck" gives "TrophyNeck". Several
        /// listed cases produce that same result; the others cover prefabs whose names differ, such
        /// as Troll to TrophyForestTroll and gd_king to TrophyTheElder.
        /// </summary>
        private string
            GetCreatureTrophyPrefabName(
                string creatureName)
        {
            switch (creatureName)
            {
                case "Abomination":
                    return "TrophyAbomination";

                case "Blob":
                    return "TrophyBlob";

                case "Boar":
                    return "TrophyBoar";

                case "Bonemass":
                    return "TrophyBonemass";

                case "Charred_Archer":
                    return
                        "TrophyCharredArcher";

                case "Charred_Melee":
                    return
                        "TrophyCharredMelee";

                case "Deathsquito":
                    return
                        "TrophyDeathsquito";

                case "Deer":
                    return "TrophyDeer";

                // Le guide utilise Dragon
                // pour Moder.
                case "Dragon":
                    return "TrophyDragonQueen";

                case "Draugr":
                    return "TrophyDraugr";

                case "Eikthyr":
                    return "TrophyEikthyr";

                case "Fader":
                    return "TrophyFader";

                case "Gjall":
                    return "TrophyGjall";

                case "Goblin":
                    return "TrophyGoblin";

                case "GoblinKing":
                    return "TrophyGoblinKing";

                case "Greydwarf":
                    return
                        "TrophyGreydwarf";

                case "Hatchling":
                    return
                        "TrophyHatchling";

                case "Lox":
                    return "TrophyLox";

                case "Morgen":
                    return "TrophyMorgen";

                case "Seeker":
                    return "TrophySeeker";

                case "SeekerBrute":
                    return
                        "TrophySeekerBrute";

                case "SeekerQueen":
                    return
                        "TrophySeekerQueen";

                case "Skeleton":
                    return
                        "TrophySkeleton";

                // Valheim utilise SGolem
                // pour TrophySGolem.
                case "StoneGolem":
                    return "TrophySGolem";

                case "Troll":
                    return
                        "TrophyForestTroll";

                case "Wolf":
                    return "TrophyWolf";

                case "gd_king":
                    return "TrophyTheElder";

                default:
                    return
                        "Trophy" + creatureName;
            }
        }

        /// <summary>
        /// Cuts the objective paragraph out of the body: from the first OBJECTIF, in any case, up
        /// to the first blank line or the end. Example: "Intro\n\nOBJECTIF : bois\n\nNotes" gives
        /// "OBJECTIF : bois". Without OBJECTIF it returns an empty string, which makes the name
        /// search find nothing.
        /// </summary>
        private string ExtractObjectiveText(
            string text)
        {
            int index =
                text.IndexOf(
                    "OBJECTIF",
                    StringComparison
                        .OrdinalIgnoreCase);

            if (index < 0)
            {
                return string.Empty;
            }

            int end =
                text.IndexOf(
                    "\n\n",
                    index,
                    StringComparison.Ordinal);

            if (end < 0)
            {
                end = text.Length;
            }

            return text.Substring(
                index,
                end - index);
        }

        /// <summary>
        /// Finds the item whose localized display name appears in the objective text, preferring
        /// the longest match. It walks ObjectDB's m_items list by reflection, localizes each
        /// m_shared.m_name through a Localization.instance.Localize found by reflection, and
        /// compares in lower case. Example: in "ramasse du bois fin", the names "bois" and "bois
        /// fin" both match, and "bois fin" wins with 8 characters over 4; on equal lengths the
        /// earlier item stays.
        /// </summary>
        private bool TryFindObjectiveItemSprite(
            string objectiveText,
            out Sprite sprite,
            out string matchedItemName)
        {
            sprite = null;
            matchedItemName = string.Empty;

            // No item database or no objective text: there is nothing to match.
            if (ObjectDB.instance == null
                || string.IsNullOrWhiteSpace(
                    objectiveText))
            {
                return false;
            }

            string objective =
                objectiveText.ToLowerInvariant();

            // m_items is read by reflection, whether public or not.
            FieldInfo itemsField =
                typeof(ObjectDB)
                    .GetField(
                        "m_items",
                        BindingFlags.Instance
                        | BindingFlags.NonPublic
                        | BindingFlags.Public);

            if (itemsField == null)
            {
                return false;
            }

            System.Collections.IEnumerable items =
                itemsField.GetValue(
                    ObjectDB.instance)
                as System.Collections.IEnumerable;

            if (items == null)
            {
                return false;
            }

            // Best candidate so far; a later item replaces it only with a strictly longer name.
            int bestMatchLength = 0;
            Sprite bestSprite = null;
            string bestName = string.Empty;

            // Entries that are not GameObjects, or lack an ItemDrop, item data, shared data or a
            // name, are skipped.
            foreach (object obj in items)
            {
                GameObject prefab =
                    obj as GameObject;

                if (prefab == null)
                {
                    continue;
                }

                ItemDrop drop =
                    prefab.GetComponent<ItemDrop>();

                if (drop == null)
                {
                    continue;
                }

                if (drop.m_itemData == null)
                {
                    continue;
                }

                if (drop.m_itemData.m_shared == null)
                {
                    continue;
                }

                string itemName =
                    drop.m_itemData.m_shared.m_name;

                if (string.IsNullOrWhiteSpace(
                        itemName))
                {
                    continue;
                }

                // Without a usable localization, the raw m_name is compared instead.
                string localizedName = itemName;

                try
                {
                    Type localizationType =
                        null;

                    // The Localization type is searched by simple name in every loaded assembly,
                    // once per item, and the first assembly that has it is used.
                    foreach (Assembly assembly in
                        AppDomain
                            .CurrentDomain
                            .GetAssemblies())
                    {
                        if (assembly == null)
                        {
                            continue;
                        }

                        try
                        {
                            // With throwOnError false, GetType returns null for assemblies without
                            // the type; the catch covers assemblies that throw anyway.
                            localizationType =
                                assembly.GetType(
                                    "Localization",
                                    false,
                                    false);
                        }
                        catch
                        {
                            // Quelques assemblies dynamiques
                            // ne doivent jamais bloquer VSG.
                        }

                        if (localizationType != null)
                        {
                            break;
                        }
                    }

                    if (localizationType != null)
                    {
                        object localizationInstance =
                            null;

                        // The instance is read from a static field named instance, else from a
                        // static property of that name.
                        FieldInfo instanceField =
                            localizationType.GetField(
                                "instance",
                                BindingFlags.Static
                                | BindingFlags.Public
                                | BindingFlags.NonPublic);

                        if (instanceField != null)
                        {
                            localizationInstance =
                                instanceField.GetValue(
                                    null);
                        }
                        else
                        {
                            PropertyInfo instanceProperty =
                                localizationType.GetProperty(
                                    "instance",
                                    BindingFlags.Static
                                    | BindingFlags.Public
                                    | BindingFlags.NonPublic);

                            if (instanceProperty != null
                                && instanceProperty.CanRead)
                            {
                                localizationInstance =
                                    instanceProperty.GetValue(
                                        null,
                                        null);
                            }
                        }

                        if (localizationInstance != null)
                        {
                            // Localize(string) is invoked with the raw name, and an empty result
                            // keeps the raw name.
                            MethodInfo localizeMethod =
                                localizationType.GetMethod(
                                    "Localize",
                                    BindingFlags.Instance
                                    | BindingFlags.Public
                                    | BindingFlags.NonPublic,
                                    null,
                                    new Type[]
                                    {
                                        typeof(string)
                                    },
                                    null);

                            if (localizeMethod != null)
                            {
                                object localized =
                                    localizeMethod.Invoke(
                                        localizationInstance,
                                        new object[]
                                        {
                                            itemName
                                        });

                                string localizedString =
                                    localized as string;

                                if (!string.IsNullOrWhiteSpace(localizedString))
                                {
                                    localizedName = localizedString;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any failure in the localization lookup falls back to the raw name.
                    localizedName = itemName;
                }

                if (string.IsNullOrWhiteSpace(
                    localizedName))
                {
                    continue;
                }

                // Trimmed and lower-cased before the comparison.
                string candidate =
                    localizedName
                        .Trim()
                        .ToLowerInvariant();

                // Names under three characters are ignored, since such short strings would match
                // inside many unrelated words.
                if (candidate.Length < 3)
                {
                    continue;
                }

                // Both sides are already lower-case, and the search ignores case anyway.
                if (
                    objective.IndexOf(
                        candidate,
                        StringComparison
                            .OrdinalIgnoreCase)
                    < 0)
                {
                    continue;
                }

                if (candidate.Length
                    <= bestMatchLength)
                {
                    continue;
                }

                // Items without an icon are passed over, leaving the previous best in place.
                Sprite itemSprite =
                    drop.m_itemData.GetIcon();

                if (itemSprite == null)
                {
                    continue;
                }

                bestMatchLength =
                    candidate.Length;

                bestSprite =
                    itemSprite;

                // Stored for the out parameter as "name [prefab]"; the caller in this class
                // discards it.
                bestName =
                    localizedName + " ["
                    + prefab.name + "]";
            }

            if (bestSprite == null)
            {
                return false;
            }

            sprite = bestSprite;
            matchedItemName = bestName;

            return true;
        }

        /// <summary>
        /// Places the icon at the first visible character after the first &lt;/color&gt; in text,
        /// which in a rewritten label is the end of the gold label. It forces TextMeshPro to
        /// rebuild its layout, finds the first character whose source index is at or past that
        /// point, and puts the icon 36 units left of that character's origin. Vertically it is
        /// centred between the character's ascender and descender, in the text object's local
        /// space.
        /// </summary>
        private void PositionObjectiveIcon(
            Component textComponent,
            string text)
        {
            if (_objectiveIconObject == null)
            {
                return;
            }

            int markerIndex =
                text.IndexOf(
                    "</color>",
                    StringComparison
                        .OrdinalIgnoreCase);

            // Without a closing colour tag there is no reference point, and the icon stays where
            // it was.
            if (markerIndex < 0)
            {
                return;
            }

            int labelEnd =
                markerIndex
                + "</color>".Length;

            // Skips the spaces after the label, so labelEnd indexes the first non-space character
            // in the source string; for "<color=#FFD34E><u><b>OBJECTIF :</b></u></color>
            // Bois" it points at the B.
            while (labelEnd < text.Length
                && char.IsWhiteSpace(
                    text[labelEnd]))
            {
                labelEnd++;
            }

            // Nothing follows the label, so there is nothing to align with.
            if (labelEnd >= text.Length)
            {
                return;
            }

            Type textType =
                textComponent.GetType();

            // The mesh update makes textInfo describe the text just written on this poll rather
            // than the previous layout.
            MethodInfo forceMeshUpdate =
                textType.GetMethod(
                    "ForceMeshUpdate",
                    BindingFlags.Instance
                    | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);

            if (forceMeshUpdate != null)
            {
                forceMeshUpdate.Invoke(
                    textComponent,
                    null);
            }
            else
            {
                // Fallback when there is no parameterless overload: the (bool, bool) overload is
                // called with false, false.
                MethodInfo[] methods =
                    textType.GetMethods(
                        BindingFlags.Instance
                        | BindingFlags.Public);

                foreach (MethodInfo method
                    in methods)
                {
                    if (method.Name
                        != "ForceMeshUpdate")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters =
                        method.GetParameters();

                    // Only the overload taking exactly two bools is used.
                    if (parameters.Length == 2
                        && parameters[0].ParameterType
                           == typeof(bool)
                        && parameters[1].ParameterType
                           == typeof(bool))
                    {
                        method.Invoke(
                            textComponent,
                            new object[]
                            {
                                false,
                                false
                            });

                        break;
                    }
                }
            }

            // textInfo, characterInfo and the members of each entry are all reached through
            // reflection by name.
            PropertyInfo textInfoProperty =
                textType.GetProperty(
                    "textInfo",
                    BindingFlags.Instance
                    | BindingFlags.Public);

            if (textInfoProperty == null)
            {
                return;
            }

            object textInfo =
                textInfoProperty.GetValue(
                    textComponent,
                    null);

            if (textInfo == null)
            {
                return;
            }

            FieldInfo characterInfoField =
                textInfo
                    .GetType()
                    .GetField(
                        "characterInfo",
                        BindingFlags.Instance
                        | BindingFlags.Public);

            if (characterInfoField == null)
            {
                return;
            }

            // characterInfo is an array of structs, read element by element through
            // Array.GetValue.
            Array characterInfos =
                characterInfoField.GetValue(
                    textInfo) as Array;

            if (characterInfos == null
                || characterInfos.Length == 0)
            {
                return;
            }

            object targetCharacter = null;

            for (int i = 0;
                i < characterInfos.Length;
                i++)
            {
                object character =
                    characterInfos.GetValue(i);

                if (character == null)
                {
                    continue;
                }

                // index is the character's position in the source string, tags included, so it
                // compares directly with labelEnd; if the member cannot be read it returns -1,
                // which never matches.
                int characterIndex =
                    ReadIntMember(
                        character,
                        character.GetType(),
                        "index");

                if (characterIndex >= labelEnd)
                {
                    targetCharacter = character;
                    break;
                }
            }

            // No character at or past the label end: the icon is not moved.
            if (targetCharacter == null)
            {
                return;
            }

            Type characterType =
                targetCharacter.GetType();

            // origin is read as the character's left x in the text's local space.
            float characterLeft =
                ReadFloatMember(
                    targetCharacter,
                    characterType,
                    "origin");

            float ascender =
                ReadFloatMember(
                    targetCharacter,
                    characterType,
                    "ascender");

            float descender =
                ReadFloatMember(
                    targetCharacter,
                    characterType,
                    "descender");

            // Vertical centre of the character's line box, halfway between ascender and descender.
            float characterCenterY =
                (ascender + descender) * 0.5f;

            RectTransform iconRect =
                _objectiveIconObject
                    .GetComponent<RectTransform>();

            // The icon's centre goes 36 units left of the character's origin; with its 56-unit
            // width it spans from 64 to 8 units left of the character, inside the gap of spaces.
            iconRect.localPosition =
                new Vector3(
                    characterLeft - 36f,
                    characterCenterY,
                    0f);

            // Drawn over the text object's other children.
            iconRect.SetAsLastSibling();
        }

        /// <summary>
        /// Reads an int field, else an int property, of that name; any other type, or no such
        /// member, gives -1.
        /// </summary>
        private int ReadIntMember(
            object instance,
            Type type,
            string memberName)
        {
            FieldInfo field =
                type.GetField(
                    memberName,
                    BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Public);

            if (field != null)
            {
                object value =
                    field.GetValue(instance);

                if (value is int)
                {
                    return (int)value;
                }
            }

            PropertyInfo property =
                type.GetProperty(
                    memberName,
                    BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Public);

            if (property != null
                && property.CanRead)
            {
                object value =
                    property.GetValue(
                        instance,
                        null);

                if (value is int)
                {
                    return (int)value;
                }
            }

            return -1;
        }

        /// <summary>
        /// Reads a float field, else a float property, of that name; no such member, or another
        /// type, gives 0.
        /// </summary>
        private float ReadFloatMember(
            object instance,
            Type type,
            string memberName)
        {
            FieldInfo field =
                type.GetField(
                    memberName,
                    BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Public);

            if (field != null
                && field.FieldType
                   == typeof(float))
            {
                return (float)
                    field.GetValue(instance);
            }

            PropertyInfo property =
                type.GetProperty(
                    memberName,
                    BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Public);

            if (property != null
                && property.PropertyType
                   == typeof(float)
                && property.CanRead)
            {
                return (float)
                    property.GetValue(
                        instance,
                        null);
            }

            return 0f;
        }

        /// <summary>
        /// Destroys the tracked icon and, when a body is given, every descendant of it named
        /// QuavoRo_Auto_ObjectiveIcon, inactive ones included, so icons the field no longer
        /// references are removed too.
        /// </summary>
        private void DestroyObjectiveIcon(
            Transform bodyTransform = null)
        {
            if (_objectiveIconObject != null)
            {
                // Destroy takes effect at the end of the frame; clearing the field now lets the
                // next poll create a fresh icon.
                UnityEngine.Object.Destroy(
                    _objectiveIconObject);

                _objectiveIconObject = null;
            }

            if (bodyTransform == null)
            {
                return;
            }

            // true includes inactive descendants.
            Transform[] children =
                bodyTransform
                    .GetComponentsInChildren
                        <Transform>(true);

            foreach (Transform child
                in children)
            {
                if (child == null
                    || child == bodyTransform)
                {
                    continue;
                }

                if (child.name
                    != "QuavoRo_Auto_ObjectiveIcon")
                {
                    continue;
                }

                UnityEngine.Object.Destroy(
                    child.gameObject);
            }
        }

        /// <summary>
        /// Depth-first, pre-order search that also checks parent itself; the first match in child
        /// order wins, and inactive children are searched too.
        /// </summary>
        private Transform FindChildRecursive(
            Transform parent,
            string childName)
        {
            if (parent == null)
            {
                return null;
            }

            if (parent.name == childName)
            {
                return parent;
            }

            // Children are searched in index order, each subtree completely before the next
            // sibling.
            for (int i = 0;
                i < parent.childCount;
                i++)
            {
                Transform child =
                    FindChildRecursive(
                        parent.GetChild(i),
                        childName);

                if (child != null)
                {
                    return child;
                }
            }

            return null;
        }

        /// <summary>
        /// On plugin teardown it closes the popup, removes the tracked icon, and destroys the
        /// sprites and textures this plugin created.
        /// </summary>
        private void OnDestroy()
        {
            // Closing the popup runs restore, so a teardown while the popup is up does not leave
            // the game paused or input blocked.
            DestroyLanguageChoicePopup();
            // Only the tracked icon is removed; no body is passed, so same-named strays are not
            // searched for.
            DestroyObjectiveIcon(null);
            
            if (_languageSelectionSprite != null)
            {
                UnityEngine.Object.Destroy(
                    _languageSelectionSprite);

                _languageSelectionSprite = null;
            }

            if (_languageSelectionTexture != null)
            {
                UnityEngine.Object.Destroy(
                    _languageSelectionTexture);

                _languageSelectionTexture = null;
            }

            if (_headerSprite != null)
            {
                UnityEngine.Object.Destroy(
                    _headerSprite);

                _headerSprite = null;
            }

            if (_headerTexture != null)
            {
                UnityEngine.Object.Destroy(
                    _headerTexture);

                _headerTexture = null;
            }
        }       

        /// <summary>
        /// Equality comparer by object identity for the diagnostic visited set; it uses
        /// RuntimeHelpers.GetHashCode, which ignores any GetHashCode override.
        /// </summary>
        private sealed class ReferenceEqualityComparer
            : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer
                Instance =
                    new ReferenceEqualityComparer();

            public new bool Equals(
                object x,
                object y)
            {
                // Identity only: two distinct objects with equal values count as different.
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(
                object obj)
            {
                return System.Runtime
                    .CompilerServices
                    .RuntimeHelpers
                    .GetHashCode(obj);
            }
        }

    }
}
