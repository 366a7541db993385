/*
 * Looks up sprites by name in a sprite atlas assigned in the Inspector, and caches each hit so
 * later requests skip the atlas query. Awake publishes the component as the static Instance. A
 * missing atlas or an unknown name logs an error and returns null, and misses are not cached, so
 * they are looked up again on every call.
 */
using UnityEngine;
using UnityEngine.U2D;
using System.Collections.Generic;
using System.IO;

public class ChessResMgr : MonoBehaviour
{
    public static ChessResMgr Instance;

    [Header("请在Inspector中拖入Gameplay_Atlas")]
    public SpriteAtlas gameAtlas;

    private Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

    void Awake()
    {
        Instance = this;
    }

    public Sprite GetChessSprite(string pathOrName)
    {
        if (gameAtlas == null)
        {
            Debug.LogError("图集未绑定！请在 ChessResMgr 中赋值 SpriteAtlas。");
            return null;
        }

        // 核心魔法：因为加载时会把文件夹结构打平，所以我们在 Atlas 里查找时，
        // 只需要截取纯文件名（例如 "Pieces_BaseV3_1_BaseV3_Knight_Normal_Black" 或 "White_Wall1"）即可。
        string spriteName = Path.GetFileNameWithoutExtension(pathOrName);

        // A path and a bare name share one cache key; for example, "Folder/Knight.png" and
        // "Knight" both become "Knight".
        if (spriteCache.ContainsKey(spriteName))
        {
            return spriteCache[spriteName];
        }

        // 从已经加载好的图集中提取真正的子 Sprite
        Sprite sprite = gameAtlas.GetSprite(spriteName);
        if (sprite != null)
        {
            spriteCache[spriteName] = sprite;
            return sprite;
        }

        Debug.LogError($"在图集中找不到名为 {spriteName} 的图片！");
        return null;
    }
}
