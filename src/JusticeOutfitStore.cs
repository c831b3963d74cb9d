/*
 * Holds the latest outfit record for each player id and character index, together with the owner
 * that sent it. Accept runs a protocol authorization check and revision ordering before storing.
 * Snapshot lists every record, and RemoveOwner drops whatever one owner contributed.
 */
using System.Collections.Generic;

namespace JusticeSuit
{
    public sealed class JusticeOutfitStore
    {
        private readonly Dictionary<ulong, Dictionary<byte, JusticeOutfitRecord>> states =
            new Dictionary<ulong, Dictionary<byte, JusticeOutfitRecord>>();

        public bool TryGet(ulong player, byte character, out JusticeOutfitRecord record)
        {
            record = default;
            return states.TryGetValue(player, out var playerStates) && playerStates.TryGetValue(character, out record);
        }

        public byte Mask(ulong player, string character, byte fallback = 0)
        {
            var index = JusticeOutfitProtocol.CharacterIndex(character);
            // A character name without a protocol index (negative result), or one with no stored
            // record, yields fallback.
            return index >= 0 && TryGet(player, (byte)index, out var record) ? record.Mask : fallback;
        }

        public bool Accept(ulong sender, ulong owner, JusticeOutfitRecord record)
        {
            if (!JusticeOutfitProtocol.Authorized(sender, owner, record.Character, record.Mask)) return false;
            // Ordering applies only to records from the same owner: an older revision is rejected,
            // and an equal revision is rejected only if its mask differs, so an exact repeat is
            // accepted. A record from a different owner replaces the stored one regardless of
            // revision.
            if (TryGet(record.PlayerId, record.Character, out var current) && current.Owner == owner &&
                (current.Revision > record.Revision ||
                 (current.Revision == record.Revision && current.Mask != record.Mask))) return false;
            // The stored owner comes from the owner argument, not from the incoming record.
            record.Owner = owner;
            if (!states.TryGetValue(record.PlayerId, out var playerStates))
            {
                playerStates = new Dictionary<byte, JusticeOutfitRecord>();
                states.Add(record.PlayerId, playerStates);
            }
            playerStates[record.Character] = record;
            return true;
        }

        public JusticeOutfitRecord[] Snapshot()
        {
            var rows = new List<JusticeOutfitRecord>();
            foreach (var playerStates in states.Values)
                foreach (var row in playerStates.Values) rows.Add(row);
            // Rows are sorted by player id, then by character, so the order does not depend on
            // dictionary iteration.
            rows.Sort((a, b) => a.PlayerId == b.PlayerId ? a.Character.CompareTo(b.Character) : a.PlayerId.CompareTo(b.PlayerId));
            return rows.ToArray();
        }

        public void RemoveOwner(ulong owner)
        {
            // Keys are copied to lists so entries can be removed during the loop, and emptied
            // player maps are removed too.
            foreach (var player in new List<ulong>(states.Keys))
            {
                var rows = states[player];
                foreach (var key in new List<byte>(rows.Keys))
                    if (rows[key].Owner == owner) rows.Remove(key);
                if (rows.Count == 0) states.Remove(player);
            }
        }

        public void Clear() => states.Clear();
    }
}
