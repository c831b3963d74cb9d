/*
 * Holds one player's synced expression state, with gaze target and weight, plus the byte-sized
 * expression enum.
 */
namespace JusticeSuit
{
    public struct JusticeExpressionRecord
    {
        public ulong PlayerId;
        public ulong Owner;
        public byte Character;
        public JusticeExpression Expression;
        public uint Revision;
        public ulong GazePlayerId;
        public float GazeWeight;
    }

    /// <summary>
    /// Values count up in declared order, from Neutral at 0 to ShipCelebrate at 17.
    /// </summary>
    public enum JusticeExpression : byte
    {
        Neutral, Frightened, Hurt, Happy, Surprised, VeryHappy, Dead,
        Stars, Hearts, Curious, Relaxed, Startled, Musical, Protective,
        Playful, FoodDelight, Determined, ShipCelebrate
    }
}
