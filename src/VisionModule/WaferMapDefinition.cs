/*
 * Plain data holder pairing a row-direction and a column-direction RecheckDiePoint with their
 * integer row and column offsets.
 */
using GALVAVO.JM1Params;

namespace GALVAVO.VisionModule
{
    public class NeighborResult
    {
        public RecheckDiePoint RowNeighbor { get; set; }
        public RecheckDiePoint ColNeighbor { get; set; }
        public int RowOffset { get; set; }
        public int ColOffset { get; set; }
        public NeighborResult() { }
    }
}
