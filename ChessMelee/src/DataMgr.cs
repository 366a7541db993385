/*
 * Holds game-wide data in a singleton built by a static field initializer. The constructor loads
 * music settings, piece definitions and tutorial level configs through JsonMgr. It then sorts the
 * piece entries from index 2 onward into black and white lists and sums their remaining counts per
 * side. Every loop over pieceDataList here starts at index 2, so entries 0 and 1 never count as
 * special pieces. Export, apply and reset keep each remainCount and the two side totals in step.
 * PlaySound attaches a temporary AudioSource to the caller's object; the callback overload also
 * adds a runner that fires the action once the clip's length has passed.
 */
using System.Collections.Generic;
using ChessMelee.RuntimeRules;
using UnityEngine;
using UnityEngine.Events;

public class DataMgr
{
    /// <summary>
    /// DataMgr is not a MonoBehaviour, so this component is added to the caller's object to run the
    /// callback as a coroutine.
    /// </summary>
    private class SoundCallbackRunner : MonoBehaviour
    {
        public void InvokeAfter(float delay, UnityAction action)
        {
            StartCoroutine(DoInvoke(delay, action));
        }

        private System.Collections.IEnumerator DoInvoke(float delay, UnityAction action)
        {
            // With a delay of 0 or less it still waits one frame, so the action never runs inside
            // the PlaySound call itself.
            if (delay > 0)
                yield return new WaitForSeconds(delay);
            else
                yield return null;

            action?.Invoke();
            // Removes only this runner component; the GameObject stays.
            Destroy(this);
        }
    }

    /// <summary>
    /// Built when DataMgr is first used, so JsonMgr must be able to load data by then.
    /// </summary>
    private static DataMgr instance = new DataMgr();
    public static DataMgr Instance => instance;
    public MusicData musicData;

    public List<PieceData> pieceDataList = new List<PieceData>();
    public List<PieceData> blackPieceDataList = new List<PieceData>();
    public List<PieceData> whitePieceDataList = new List<PieceData>();
    public List<TutorialLevelConfig> tutorialLevelConfigs = new List<TutorialLevelConfig>();
    /// <summary>
    /// These hold the sum of remainCount over each side's special entries, and the methods below
    /// recompute them.
    /// </summary>
    public int totalBlackSpecialRemain;
    public int totalWhiteSpecialRemain;
    public int runtimeTutorialPageIndex;

    private DataMgr()
    {
        musicData = JsonMgr.Instance.LoadData<MusicData>("MusicData", JsonType.LitJson);

        pieceDataList = JsonMgr.Instance.LoadData<List<PieceData>>("PieceInfo", JsonType.LitJson);
        for (int i = 2; i < pieceDataList.Count; i++)
        {
            PieceData piece = pieceDataList[i];
            // remainCount is marked NonSerialized and starts each run at the full maxCount.
            piece.remainCount = piece.maxCount;

            // An entry whose color does not map is logged and left out of both lists and both
            // totals, but its remainCount is still set.
            if (!FactionMapping.TryFromPieceDataColor(pieceDataList[i].color, out PieceColor pieceColor))
            {
                Debug.LogError($"棋子 {pieceDataList[i].id} 的阵营值无效：{pieceDataList[i].color}");
                continue;
            }

            // Any valid color other than Black goes to the white list and total.
            if (pieceColor == PieceColor.Black)
            {
                blackPieceDataList.Add(pieceDataList[i]);
                totalBlackSpecialRemain += pieceDataList[i].remainCount;
            }
            else
            {
                whitePieceDataList.Add(pieceDataList[i]);
                totalWhiteSpecialRemain += pieceDataList[i].remainCount;
            }
        }

        tutorialLevelConfigs = JsonMgr.Instance.LoadData<List<TutorialLevelConfig>>("TutorialLevels", JsonType.LitJson);
        // When LoadData returns null the field holds an empty list, so callers can iterate it
        // without a null check.
        if (tutorialLevelConfigs == null)
        {
            tutorialLevelConfigs = new List<TutorialLevelConfig>();
        }
    }

    public PieceData GetPieceDataById(int id)
    {
        // Searches all entries, including the first two, and returns null when no id matches.
        return pieceDataList.Find(p => p.id == id);
    }

    public void SaveMusicData()
    {
        JsonMgr.Instance.SaveData("MusicData", musicData, JsonType.LitJson);
    }

    public void PlaySound(string res, GameObject gameObject)
    {
        // Each call adds its own AudioSource, so overlapping sounds on one object do not cut each
        // other off.
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.clip = Resources.Load<AudioClip>(res);
        if (source.clip == null)
        {
            Object.Destroy(source);
            return;
        }
        // Volume and mute are read once, when playback starts, so later settings changes do not
        // affect a clip that is already playing.
        source.volume = musicData.soundVolume;
        source.mute = !musicData.isSoundOn;
        source.Play();
        // The source is removed after the clip's length; a 1.2 s clip's source is gone 1.2 s after
        // Play.
        Object.Destroy(source, source.clip.length);
    }

    public void PlaySound(string res, GameObject gameObject, UnityAction action)
    {
        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.clip = Resources.Load<AudioClip>(res);
        if (source.clip == null)
        {
            Object.Destroy(source);
            // When the clip fails to load, the action runs at once and synchronously, so the
            // caller gets its callback either way.
            action?.Invoke();
            return;
        }
        source.volume = musicData.soundVolume;
        source.mute = !musicData.isSoundOn;
        source.Play();
        Object.Destroy(source, source.clip.length);

        SoundCallbackRunner runner = gameObject.AddComponent<SoundCallbackRunner>();
        // The timing follows the clip length, not actual playback, so a muted sound still waits
        // the full length before the action runs.
        runner.InvokeAfter(source.clip.length, action);
    }

    /// <summary>
    /// 导出当前局内特殊兵余量快照：[pieceId, remainCount]
    /// </summary>
    public List<int[]> ExportSpecialRemainSnapshot()
    {
        // Each element is a two-int array [id, remainCount]; entries before index 2 and null
        // entries are skipped.
        var snapshot = new List<int[]>();
        for (int i = 2; i < pieceDataList.Count; i++)
        {
            var p = pieceDataList[i];
            if (p == null)
                continue;
            snapshot.Add(new int[] { p.id, p.remainCount });
        }
        return snapshot;
    }

    /// <summary>
    /// 应用特殊兵余量快照，并按当前值重算双方总数。
    /// </summary>
    public void ApplySpecialRemainSnapshot(List<int[]> snapshot)
    {
        if (snapshot == null)
            return;

        var remainById = new Dictionary<int, int>();
        foreach (var item in snapshot)
        {
            if (item == null || item.Length < 2)
                continue;
            // A later duplicate id overwrites an earlier one, and negatives clamp to 0; for
            // example, [7, -3] gives id 7 a remain of 0.
            remainById[item[0]] = Mathf.Max(0, item[1]);
        }

        totalBlackSpecialRemain = 0;
        totalWhiteSpecialRemain = 0;

        for (int i = 2; i < pieceDataList.Count; i++)
        {
            var p = pieceDataList[i];
            if (p == null)
                continue;

            // A piece absent from the snapshot goes back to maxCount rather than keeping its
            // current value.
            int remain = p.maxCount;
            if (remainById.TryGetValue(p.id, out int nextRemain))
                remain = nextRemain;
            p.remainCount = remain;

            // The totals were zeroed above, so they reflect only this pass; an unmapped color
            // keeps its new remainCount but adds to neither total.
            if (!FactionMapping.TryFromPieceDataColor(p.color, out PieceColor pieceColor))
            {
                Debug.LogError($"棋子 {p.id} 的阵营值无效：{p.color}");
                continue;
            }

            if (pieceColor == PieceColor.Black)
                totalBlackSpecialRemain += p.remainCount;
            else
                totalWhiteSpecialRemain += p.remainCount;
        }
    }

    /// <summary>
    /// 重置所有特殊兵（非 Soldier）剩余数量为 maxCount，并同步双方总余量。
    /// </summary>
    public void ResetSpecialRemainCounts()
    {
        totalBlackSpecialRemain = 0;
        totalWhiteSpecialRemain = 0;

        for (int i = 2; i < pieceDataList.Count; i++)
        {
            PieceData piece = pieceDataList[i];
            if (piece == null)
                continue;

            // A negative maxCount clamps to 0.
            piece.remainCount = Mathf.Max(0, piece.maxCount);

            if (!FactionMapping.TryFromPieceDataColor(piece.color, out PieceColor pieceColor))
            {
                Debug.LogError($"棋子 {piece.id} 的阵营值无效：{piece.color}");
                continue;
            }

            if (pieceColor == PieceColor.Black)
                totalBlackSpecialRemain += piece.remainCount;
            else
                totalWhiteSpecialRemain += piece.remainCount;
        }
    }
}
