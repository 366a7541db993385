/*
 * Plays looping background music chosen by the active scene and game mode, plus one-shot sound
 * effects keyed by GameSfxId. Awake registers the instance, finds or adds a second AudioSource for
 * effects, fills empty clip slots from Resources once, applies the saved music settings, and then
 * plays any effects queued while no instance existed. The static Play forwards to the instance or
 * queues the id, and the queue is static so it lasts until a Music wakes. Each effect's volume is
 * the saved sound volume times a per-id default scale times the caller's scale, clamped to 0..1.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Music : MonoBehaviour
{
    /// <summary>
    /// Each Music that wakes overwrites this. After its object is destroyed, Unity's null check in
    /// Play treats it as null, so effects are queued again.
    /// </summary>
    private static Music instance;
    public static Music Instance => instance;
    private static readonly Queue<GameSfxId> pendingSfxQueue = new Queue<GameSfxId>();
    /// <summary>
    /// Tracked per instance, so each missing id is warned about at most once per Music object.
    /// </summary>
    private readonly HashSet<GameSfxId> warnedMissingSfx = new HashSet<GameSfxId>();

    [Header("背景音乐音源")]
    public AudioSource bkAudioSource;

    [Header("Background Music Clips")]
    [SerializeField] private AudioClip beginSceneBgmClip;
    [SerializeField] private AudioClip gameSceneBgmClip;
    [SerializeField] private AudioClip tutorialBgmClip;

    [SerializeField]
    [Header("音效音源")]
    private AudioSource sfxAudioSource;

    [SerializeField]
    [Header("音效拖拽区（为空时会尝试自动从 Resources/Audio 加载）")]
    private AudioClip uiClickClip;
    [SerializeField] private AudioClip piecePlaceOrMoveClip;
    [SerializeField] private AudioClip boardResetClip;
    [SerializeField] private AudioClip summonMagicClip;
    [SerializeField] private AudioClip summonCardClip;
    [SerializeField] private AudioClip menuOpenClip;
    [SerializeField] private AudioClip tutorialHintClip;
    [SerializeField] private AudioClip gameWinClip;
    [SerializeField] private AudioClip gameLoseClip;
    [SerializeField] private AudioClip popupSuccessClip;
    [SerializeField] private AudioClip popupSuccessAltClip;
    [SerializeField] private AudioClip scoreClip;
    [SerializeField] private AudioClip scoreAltClip;
    [SerializeField] private AudioClip scoreFreezeClip;
    [SerializeField] private AudioClip scoreFreezeAltClip;
    [SerializeField] private AudioClip rewardComboClip;
    [SerializeField] private AudioClip pageOpenClip;
    [SerializeField] private AudioClip pageOpenAltClip;

    private bool hasLoadedDefaultSfx;

    void Awake()
    {
        instance = this;
        // GetComponent returns the first AudioSource, while EnsureSfxAudioSource takes the second,
        // so the two roles never share a source unless only one exists and was assigned to both in
        // the Inspector.
        bkAudioSource = GetComponent<AudioSource>();
        EnsureSfxAudioSource();
        LoadDefaultSfxIfNeeded();

        // musicData must already be loaded, because the calls below read its fields without a null
        // check.
        MusicData data = DataMgr.Instance.musicData;
        ConfigureBackgroundMusicForCurrentScene();
        SetIsPlay(data.isMusicOn);
        SetVolume(data.musicVolume);
        // Flushing last means queued effects use the clips and settings prepared above.
        FlushPendingSfx();
    }

    private void ConfigureBackgroundMusicForCurrentScene()
    {
        if (bkAudioSource == null)
        {
            return;
        }

        AudioClip targetClip = ResolveBackgroundMusicClip();
        // A null target, such as in an unknown scene, keeps whatever clip is already assigned, for
        // example one set in the Inspector.
        if (targetClip != null && bkAudioSource.clip != targetClip)
        {
            bkAudioSource.clip = targetClip;
        }

        bkAudioSource.loop = true;

        // A source that is already playing is not restarted.
        if (bkAudioSource.clip != null && !bkAudioSource.isPlaying)
        {
            bkAudioSource.Play();
        }
    }

    private AudioClip ResolveBackgroundMusicClip()
    {
        string sceneName = SceneManager.GetActiveScene().name;

        if (sceneName == "BeginScene")
        {
            return beginSceneBgmClip;
        }

        // In GameScene the choice depends on GameMgr.Instance, which must be available when Music
        // wakes.
        if (sceneName == "GameScene")
        {
            return GameMgr.Instance.CurrentMode == GameMgr.GameMode.Tutorial
                ? tutorialBgmClip
                : gameSceneBgmClip;
        }

        return null;
    }

    public void SetIsPlay(bool isPlay)
    {
        if (bkAudioSource != null)
        {
            bkAudioSource.mute = !isPlay;
        }
    }

    public void SetVolume(float volume)
    {
        if (bkAudioSource != null)
        {
            bkAudioSource.volume = volume;
        }
    }

    public static void Play(GameSfxId sfxId, float volumeScale = 1f)
    {
        if (instance != null)
        {
            instance.PlaySfx(sfxId, volumeScale);
            return;
        }

        QueueSfx(sfxId);
    }

    public static void QueueSfx(GameSfxId sfxId)
    {
        pendingSfxQueue.Enqueue(sfxId);
    }

    public void PlaySfx(GameSfxId sfxId, float volumeScale = 1f)
    {
        // After the first call the flag makes this return at once.
        LoadDefaultSfxIfNeeded();

        // While sound is off or the source or data is missing, effects are dropped, not queued.
        if (sfxAudioSource == null || DataMgr.Instance.musicData == null)
        {
            return;
        }

        if (!DataMgr.Instance.musicData.isSoundOn)
        {
            return;
        }

        AudioClip clip = ResolveClip(sfxId);
        if (clip == null)
        {
            // HashSet.Add returns false for an id already seen, so the warning is logged once per
            // id.
            if (warnedMissingSfx.Add(sfxId))
            {
                Debug.LogWarning($"[Music] Missing SFX for {sfxId}. Drag the clip in Inspector if auto-load fails.");
            }
            return;
        }

        // For example, soundVolume 0.5 with Score's 0.45 and caller scale 1 gives 0.225; volume
        // 0.8 with GameWin's 0.7 and caller scale 3 gives 1.68, clamped to 1.
        float finalVolume = Mathf.Clamp01(DataMgr.Instance.musicData.soundVolume * GetDefaultVolumeScale(sfxId) * volumeScale);
        // Resetting the pitch each time stops a pitch set elsewhere on this shared source from
        // carrying over.
        sfxAudioSource.pitch = 1f;
        sfxAudioSource.PlayOneShot(clip, finalVolume);
    }

    private void EnsureSfxAudioSource()
    {
        if (sfxAudioSource == null)
        {
            AudioSource[] sources = GetComponents<AudioSource>();
            // By convention the second AudioSource on the object plays effects and the first plays
            // background music.
            if (sources.Length > 1)
            {
                sfxAudioSource = sources[1];
            }
            else
            {
                sfxAudioSource = gameObject.AddComponent<AudioSource>();
            }
        }

        // Applied to an Inspector-assigned source too.
        sfxAudioSource.playOnAwake = false;
        sfxAudioSource.loop = false;
        sfxAudioSource.spatialBlend = 0f;
    }

    private void LoadDefaultSfxIfNeeded()
    {
        if (hasLoadedDefaultSfx)
        {
            return;
        }

        // The flag is set before loading, so failed loads are not retried; their slots stay null
        // and PlaySfx warns when they are requested.
        hasLoadedDefaultSfx = true;

        TryLoadClip(ref uiClickClip, "Audio/UIClick_UI Button Analog Vintage Double Click Neutral Dry Press 11_ESM_BG");
        TryLoadClip(ref piecePlaceOrMoveClip, "Audio/GAMEBoard_Game Play Piece Action Organic Connect Dots Fall Bounce 04_ESM_BG");
        TryLoadClip(ref boardResetClip, "Audio/GAMEBoard_Event Board Reset Organic Multiple Pieces Wood Small 02_ESM_BG");
        TryLoadClip(ref summonMagicClip, "Audio/MAGAngl_Magic Light Spell Enchantment Potion Effect Tonal Bright 03_ESM_FG2");
        TryLoadClip(ref summonCardClip, "Audio/GAMEMisc_Source Card Tarot Deck Generic Neutral Dry Heavy Shuffle 01_ESM_FG2");
        TryLoadClip(ref menuOpenClip, "Audio/CLOTHFlp_Action Inventory Open Flip Cloth Canvas Bag Slide Light 02_ESM_FG2");
        TryLoadClip(ref tutorialHintClip, "Audio/UIMisc_Kalimba 3 Up_CB Sounddesign_APPlicable Sounds");
        TryLoadClip(ref gameWinClip, "Audio/Button Arp Twinkle");
        TryLoadClip(ref gameLoseClip, "Audio/ice, surface cracking, fissure, fast, hard-003");
        TryLoadClip(ref popupSuccessClip, "Audio/Button Arp Twinkle");
        TryLoadClip(ref popupSuccessAltClip, "Audio/Interface Plucks Happy");
        TryLoadClip(ref scoreClip, "Audio/Ting Coins");
        TryLoadClip(ref scoreAltClip, "Audio/Foley Coin Flip Single Fast");
        TryLoadClip(ref scoreFreezeClip, "Audio/ice, crack, ice block snapping-001");
        TryLoadClip(ref scoreFreezeAltClip, "Audio/ice, surface cracking, fissure, fast, hard-003");
        TryLoadClip(ref rewardComboClip, "Audio/DSGNStngr_Power Up Bright Positive Successful Light Saturation Crash Shimmer 05_ESM_AG");
        TryLoadClip(ref pageOpenClip, "Audio/A4 Printing Paper Rattle Page Turn Tail");
        TryLoadClip(ref pageOpenAltClip, "Audio/Encyclopedia Glossy Page Turn Muted");
    }

    private void TryLoadClip(ref AudioClip clip, string resourcePath)
    {
        // Clips assigned in the Inspector take precedence over the Resources defaults.
        if (clip != null)
        {
            return;
        }

        clip = Resources.Load<AudioClip>(resourcePath);
    }

    private AudioClip ResolveClip(GameSfxId sfxId)
    {
        switch (sfxId)
        {
            case GameSfxId.UiClick:
                return uiClickClip;
            case GameSfxId.PiecePlaceOrMove:
                return piecePlaceOrMoveClip;
            case GameSfxId.BoardReset:
                return boardResetClip;
            case GameSfxId.SummonMagic:
                return summonMagicClip;
            case GameSfxId.SummonCard:
                return summonCardClip;
            case GameSfxId.MenuOpen:
                return menuOpenClip;
            case GameSfxId.TutorialHint:
                return tutorialHintClip;
            case GameSfxId.GameWin:
                return gameWinClip;
            case GameSfxId.GameLose:
                return gameLoseClip;
            case GameSfxId.PopupSuccess:
                // Ids with two clips pick one at random, or fall back to whichever one is
                // assigned.
                return PickRandomClip(popupSuccessClip, popupSuccessAltClip);
            case GameSfxId.Score:
                return PickRandomClip(scoreClip, scoreAltClip);
            case GameSfxId.ScoreFreeze:
                return PickRandomClip(scoreFreezeClip, scoreFreezeAltClip);
            case GameSfxId.RewardCombo:
                return rewardComboClip;
            case GameSfxId.PageOpen:
                return PickRandomClip(pageOpenClip, pageOpenAltClip);
            // An unlisted id resolves to null, which PlaySfx reports as a missing clip.
            default:
                return null;
        }
    }

    private AudioClip PickRandomClip(AudioClip first, AudioClip second)
    {
        if (first == null)
        {
            return second;
        }

        if (second == null)
        {
            return first;
        }

        // Random.value lies in [0, 1], so each clip is chosen about half the time.
        return Random.value > 0.5f ? first : second;
    }

    private float GetDefaultVolumeScale(GameSfxId sfxId)
    {
        switch (sfxId)
        {
            case GameSfxId.RewardCombo:
                return 0.55f;
            case GameSfxId.PopupSuccess:
                return 0.5f;
            case GameSfxId.Score:
                return 0.45f;
            case GameSfxId.ScoreFreeze:
                return 0.35f;
            case GameSfxId.TutorialHint:
                return 0.45f;
            case GameSfxId.GameWin:
                return 0.7f;
            case GameSfxId.GameLose:
                return 0.65f;
            case GameSfxId.MenuOpen:
            case GameSfxId.PageOpen:
                return 0.5f;
            // Ids not listed, such as UiClick, play at the full saved sound volume.
            default:
                return 1f;
        }
    }

    private void FlushPendingSfx()
    {
        while (pendingSfxQueue.Count > 0)
        {
            GameSfxId sfxId = pendingSfxQueue.Dequeue();
            // The queue stores only ids, so queued effects play with a volume scale of 1 whatever
            // the original caller passed.
            PlaySfx(sfxId);
        }
    }
}
