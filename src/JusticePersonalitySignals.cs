/*
 * Declares attention categories and a set of flags describing a player's situation, such as being
 * stunned, seated or near food.
 */
namespace JusticeSuit
{
    public enum AttentionKind { Player, Enemy, Item }

    public struct JusticePersonalitySignals
    {
        public bool Stunned;
        public bool Seated;
        public bool Music;
        public bool Food;
        public bool Toy;
        public bool Book;
        public bool InterestingScrap;
        public bool FriendCritical;
        public bool FriendVisible;
        public bool Weapon;
        public bool ShipPile;
    }
}
