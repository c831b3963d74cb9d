/*
 * Two serializable records, each keyed by player and owner ids with a revision: one holds talk,
 * fear and enemy levels, the other character and mask bytes.
 */
using System;

namespace JusticeSuit
{
    [Serializable]
    public struct JusticeReactionRecord
    {
        public ulong PlayerId;
        public ulong Owner;
        public float Talk;
        public float Fear;
        public float Enemy;
        public uint Revision;
        public bool FeetActive;
    }

    [Serializable]
    public struct JusticeOutfitRecord
    {
        public ulong PlayerId;
        public ulong Owner;
        public byte Character;
        public byte Mask;
        public uint Revision;
    }
}
