/*
 * Holds cell and basic-piece counts, of which only the spirit-free five-chain cells bound
 * additional spirit.
 */
namespace ChessMelee.Core
{
    public struct BoardSpiritPotential
    {
        public int SpiritFreeFiveChainCells;
        public int OnBoardBasicPieces;
        public int PotentialBasicPieces;

        public int MaximumAdditionalSpirit
        {
            get { return SpiritFreeFiveChainCells; }
        }
    }
}
