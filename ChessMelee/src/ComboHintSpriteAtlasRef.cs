using UnityEngine;
using UnityEngine.U2D;

/// <summary>Resources 中 SpriteAtlas 的 ScriptableObject 包装，挂到 GameScene 即可随 Resources 打进设备。</summary>
public sealed class ComboHintSpriteAtlasRef : ScriptableObject
{
    /// <summary>
    /// The atlas is reached through this asset, so the reference must be assigned in the asset
    /// itself.
    /// </summary>
    public SpriteAtlas uiAtlas;
}
