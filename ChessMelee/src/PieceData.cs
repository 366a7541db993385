/*
 * Serializable shapes for piece definitions, tutorial board placements and tutorial supply
 * overrides, which DataMgr loads through JsonMgr. remainCount is marked NonSerialized, and DataMgr
 * sets it at runtime from maxCount or a snapshot.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class PieceData
{
    public int id;
    public string name;
    public int color;
    public string res;
    public int moveRange;
    public string script;
    public int maxCount;
    [NonSerialized]
    public int remainCount;

}

[Serializable]
public class PieceSetup
{
    public int x;
    public int y;
    public int pieceId;
    public bool isPlayer;
    /// <summary>
    /// Placement flags for one tutorial piece at the board cell (x, y).
    /// </summary>
    public bool isSpirit;
}

[Serializable]
public class TutorialSpecialSupplySetup
{
    public int pieceId;
    public int count;
}

[Serializable]
public class TutorialLevelConfig
{
    public int levelId;
    public string title;
    public string description;
    public List<PieceSetup> initialPieces;
    public bool overrideBasicSupply;
    public int playerRemainingBasicPieces;
    public int enemyRemainingBasicPieces;
    public bool replaceSpecialSupply;
    public List<TutorialSpecialSupplySetup> specialSupply;
}
