/*
 * Groups integer tuning weights, hashes them into a 64-bit fingerprint, and defines two plain
 * result holders. ComputeFingerprint feeds Version and then every weight, in declaration order,
 * through Add, which runs a 64-bit FNV-1a style step over whole 32-bit values rather than bytes.
 * Two profiles with equal fields therefore share a fingerprint. AiScoreBreakdown splits one score
 * into per-term fields plus a raw and a final total, and AiTransitionAnalysis carries per-move
 * ordering flags.
 */
using System;
namespace ChessMelee.AI
{
public sealed class AiEvaluationProfile
{
/// <summary>
/// New instances start with Version equal to this constant, and Version is hashed first, so
/// changing the constant changes the default fingerprint.
/// </summary>
public const int CurrentVersion = 2;
public int Version = CurrentVersion;
public int TerminalScore = 1000000000;
public int NonTerminalLimit = 100000000;
public int BasicPieceValue = 100;
public int SpiritValue = 10000;
public int RemainingBasicValue = 5;
public int IrreversibleMarginValue = 1200;
public int MobilityPerTarget = 14;
public int CaptureMobilityBonus = 24;
public int ControlPerCell = 5;
public int CentralControlBonus = 4;
public int TempoValue = 75;
public int PendingChoiceTempoValue = 250;
public int StockFrontPermille = 850;
public int StockStepPermille = 120;
public int StockMinimumPermille = 250;
public int GraveTopPermille = 550;
public int GraveStepPermille = 100;
public int GraveMinimumPermille = 150;
public int ThreeChainOpportunityPermille = 650;
public int FourChainOpportunityPermille = 800;
public int FiveChainOpportunityPermille = 1000;
public int TwoChainOpportunityPermille = 750;
public int NonCurrentOpportunityPermille = 20;

public int ImmediateWinThreat = 50000000;
public int FiveChainThreat = 250000;
public int FourChainThreat = 100000;
public int TwoChainThreat = 30000;
public int ThreeChainThreat = 15000;

public int CaptureThreat = 5000;
public int OpponentNextThreatPermille = 20;
public static AiEvaluationProfile CreateDefault()
{
return new AiEvaluationProfile();
}

/// <summary>
/// The order of the Add calls is part of the result, so swapping two lines that hold different
/// values gives a different hash. A new field affects the fingerprint only once it is added here.
/// </summary>
public ulong ComputeFingerprint()
{
// This is the FNV-1a 64-bit offset basis, and Add multiplies by the matching FNV prime.
ulong hash = 1469598103934665603UL;
Add(ref hash, Version);
Add(ref hash, TerminalScore);
Add(ref hash, NonTerminalLimit);
Add(ref hash, BasicPieceValue);
Add(ref hash, SpiritValue);
Add(ref hash, RemainingBasicValue);
Add(ref hash, IrreversibleMarginValue);
Add(ref hash, MobilityPerTarget);
Add(ref hash, CaptureMobilityBonus);
Add(ref hash, ControlPerCell);
Add(ref hash, CentralControlBonus);
Add(ref hash, TempoValue);
Add(ref hash, PendingChoiceTempoValue);
Add(ref hash, StockFrontPermille);
Add(ref hash, StockStepPermille);
Add(ref hash, StockMinimumPermille);
Add(ref hash, GraveTopPermille);
Add(ref hash, GraveStepPermille);
Add(ref hash, GraveMinimumPermille);
Add(ref hash, ThreeChainOpportunityPermille);
Add(ref hash, FourChainOpportunityPermille);
Add(ref hash, FiveChainOpportunityPermille);
Add(ref hash, TwoChainOpportunityPermille);
Add(ref hash, NonCurrentOpportunityPermille);
Add(ref hash, ImmediateWinThreat);
Add(ref hash, FiveChainThreat);
Add(ref hash, FourChainThreat);
Add(ref hash, TwoChainThreat);
Add(ref hash, ThreeChainThreat);
Add(ref hash, CaptureThreat);
Add(ref hash, OpponentNextThreatPermille);
return hash;
}

private static void Add(ref ulong hash, int value)
{
// The multiplication is meant to wrap. Without unchecked, a build compiled with overflow checking
// would throw OverflowException here.
unchecked
{
// A negative weight is mixed as its 32-bit two's complement, so -1 becomes 0xFFFFFFFF. Each xor
// touches only the low 32 bits of the hash.
hash ^= (uint)value;
hash *= 1099511628211UL;
}
}
}

public sealed class AiScoreBreakdown
{
public int Terminal;
public int SpiritRace;
public int IrreversibleLead;
public int BoardMaterial;
public int StockValue;
public int GraveyardValue;
public int ThreeChainPotential;
public int FourChainPotential;
public int FiveChainPotential;
public int CurrentThreat;
public int OpponentNextThreat;
public int SpecialMobility;
public int TwoChainSqueeze;
public int Tempo;
public int BoardControl;
public long RawTotal;
public int Total;

/// <summary>
/// Returns a new instance with the sign of every term flipped, including RawTotal and Total, and
/// leaves this one unchanged.
/// </summary>
internal AiScoreBreakdown Negated()
{
return new AiScoreBreakdown
{
Terminal = -Terminal,
SpiritRace = -SpiritRace,
IrreversibleLead = -IrreversibleLead,
BoardMaterial = -BoardMaterial,
StockValue = -StockValue,
GraveyardValue = -GraveyardValue,
ThreeChainPotential =
-ThreeChainPotential,
FourChainPotential =
-FourChainPotential,
FiveChainPotential =
-FiveChainPotential,
CurrentThreat = -CurrentThreat,
OpponentNextThreat =
-OpponentNextThreat,
SpecialMobility = -SpecialMobility,
TwoChainSqueeze = -TwoChainSqueeze,
Tempo = -Tempo,
BoardControl = -BoardControl,
RawTotal = -RawTotal,
Total = -Total
};
}
}

public sealed class AiTransitionAnalysis
{
public int OrderingScore;
public int Priority;
public bool IsForcing;
public bool IsImmediateWin;
public bool CreatesFourChainChoice;
}
}
