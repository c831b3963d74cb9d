/*
 * Keeps the latest expression record for each player, as received from owners, and hands back only
 * recent ones. Accept validates incoming records and orders them by revision. TryGet and Snapshot
 * skip any entry older than five seconds or stamped in the future, and NextRevision tells a sender
 * which revision to publish next.
 */
using System.Collections.Generic;

namespace JusticeSuit
{
    public sealed class JusticeExpressionStore
    {
        private sealed class Entry
        {
            public JusticeExpressionRecord Record;
            public double At;
        }

        private readonly Dictionary<ulong, Entry> records = new Dictionary<ulong, Entry>();

        public bool Accept(ulong sender, ulong actualOwner,
            JusticeExpressionRecord value, double now)
        {
            // Rejects a record in any of these cases: the sender or the claimed owner is not the
            // actual owner, the character is outside 0 to 3, or the expression is past
            // ShipCelebrate. It also rejects star or heart eyes on any character but 1, character
            // 1 above Hearts, and a positive gaze weight unless the expression is Hearts aimed at
            // another player.
            if (sender != actualOwner || value.Owner != actualOwner ||
                value.Character >= 4 || value.Expression > JusticeExpression.ShipCelebrate ||
                ((value.Expression == JusticeExpression.Stars ||
                value.Expression == JusticeExpression.Hearts) && value.Character != 1) ||
                (value.Character == 1 &&
                value.Expression > JusticeExpression.Hearts) ||
                !JusticeReactionStore.Valid(value.GazeWeight) ||
                (value.GazeWeight>0f &&
                (value.Expression != JusticeExpression.Hearts ||
                value.GazePlayerId==value.PlayerId))) return false;
            if (double.IsNaN(now) || double.IsInfinity(now)) return false;
            Entry current;
            // Revision checks apply only when the stored entry has the same owner. An entry held
            // under another owner is replaced without a revision check.
            if (records.TryGetValue(value.PlayerId, out current) &&
                current.Record.Owner==actualOwner)
            {
                // Older revisions are refused. An equal revision is accepted only with identical
                // content, which just refreshes the timestamp, as for a resend of revision 7.
                if (value.Revision<current.Record.Revision ||
                    (value.Revision==current.Record.Revision &&
                    (value.Character!=current.Record.Character ||
                    value.Expression!=current.Record.Expression ||
                    value.GazePlayerId!=current.Record.GazePlayerId ||
                    value.GazeWeight!=current.Record.GazeWeight))) return false;
            }
            records[value.PlayerId] = new Entry { Record = value, At = now };
            return true;
        }

        public bool TryGet(ulong id, double now, out JusticeExpressionRecord value)
        {
            value = default(JusticeExpressionRecord);
            Entry current;
            // Entries more than 5 seconds old, or stamped later than now, read as absent.
            if (!records.TryGetValue(id, out current) || now - current.At > 5.0 || now<current.At) return false;
            value = current.Record;
            return true;
        }

        public uint NextRevision(ulong id, ulong owner)
        {
            Entry current;
            // Starts at 1 when no entry exists or when another owner holds it.
            return records.TryGetValue(id, out current) && current.Record.Owner==owner ?
                current.Record.Revision + 1u : 1u;
        }

        public JusticeExpressionRecord[] Snapshot(double now)
        {
            var values = new List<JusticeExpressionRecord>();
            foreach (Entry entry in records.Values)
                if (now >= entry.At && now - entry.At <= 5.0) values.Add(entry.Record);
            // Sorting by PlayerId gives the same order whatever the dictionary's order.
            values.Sort(delegate(JusticeExpressionRecord left, JusticeExpressionRecord right)
            {
                return left.PlayerId.CompareTo(right.PlayerId);
            });
            return values.ToArray();
        }

        public void RemoveOwner(ulong owner)
        {
            // Keys are gathered first because removing from a dictionary while enumerating it
            // throws.
            var remove = new List<ulong>();
            foreach (var pair in records) if (pair.Value.Record.Owner == owner) remove.Add(pair.Key);
            foreach (ulong id in remove) records.Remove(id);
        }

        public void Clear() { records.Clear(); }
    }
}
