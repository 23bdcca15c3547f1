/*
 * Presents a set of bounded LRU metadata caches to the memory governor as one governed cache.
 * Bytes held are estimated as each member's entry count times a fixed per-entry size given to Add.
 * Shedding shrinks every member by the same fraction rather than emptying them one at a time.
 * Counts and capacities are read through delegates, and a member that throws counts as empty.
 */
using System;
using System.Collections.Generic;

namespace Watersheds.WorldGen.Storage
{
    internal sealed class MetadataCacheGroup : IMemoryGovernedCache
    {
        /// <summary>
        /// One shed pass never keeps less than a quarter of each member's entries, however low the
        /// target.
        /// </summary>
        private const double MinimumKeepFraction = 0.25;

        private readonly List<Member> members;

        private sealed class Member
        {
            public string Label;
            public int PerEntryBytes;
            public Func<int> Count;
            public Func<int> Capacity;
            public Action<int> ShrinkTo;
        }

        public string Name => "chunk metadata";

        public MetadataCacheGroup(long budgetBytes)
        {
            members = new List<Member>();
            BudgetBytes = Math.Max(1L, budgetBytes);
        }

        public void Add<TKey, TValue>(string label, BoundedLruDictionary<TKey, TValue> cache, int perEntryBytes)
            where TKey : IEquatable<TKey>
        {
            // A null cache is silently not added.
            if (cache == null) return;
            members.Add(new Member
            {
                Label = label,
                PerEntryBytes = Math.Max(1, perEntryBytes),
                Count = () => cache.Count,
                Capacity = () => cache.Capacity,
                ShrinkTo = target => cache.Shrink(target)
            });
        }

        public long MeasuredBytes
        {
            get
            {
                long total = 0;
                for (int i = 0; i < members.Count; i++)
                    total += (long)SafeCount(members[i]) * members[i].PerEntryBytes;
                return total;
            }
        }

        public long BudgetBytes { get; }

        public int EntryCount
        {
            get
            {
                int total = 0;
                for (int i = 0; i < members.Count; i++)
                    total += SafeCount(members[i]);
                return total;
            }
        }

        public string ReportDetail => $"{members.Count} caches";

        public IEnumerable<(string Name, int Count, int Capacity, long Bytes)> Describe()
        {
            for (int i = 0; i < members.Count; i++)
            {
                Member member = members[i];
                int count = SafeCount(member);
                yield return (member.Label, count, SafeCapacity(member), (long)count * member.PerEntryBytes);
            }
        }

        public long ShedTo(long targetBytes)
        {
            long held = MeasuredBytes;
            // Nothing is freed when the group is already at or under the target, or holds nothing.
            if (held <= targetBytes || held <= 0)
                return 0;

            // Example: 40 MB held with a target of 10 MB gives a fraction of 0.25, so each member
            // keeps a quarter of its entries. A target of 4 MB gives 0.1, which is raised to 0.25,
            // so one call can free less than was asked.
            double keepFraction = Math.Clamp((double)Math.Max(0L, targetBytes) / held, MinimumKeepFraction, 1.0);
            for (int i = 0; i < members.Count; i++)
            {
                Member member = members[i];
                try
                {
                    // The product is truncated: 3 entries at 0.25 shrink to 0.
                    member.ShrinkTo((int)(SafeCount(member) * keepFraction));
                }
                catch
                {
                }
            }
            // Returns how far the measured total actually dropped, not the amount asked. A member
            // that grows in the meantime can make this 0.
            return Math.Max(0L, held - MeasuredBytes);
        }

        private static int SafeCount(Member member)
        {
            try
            {
                return member.Count();
            }
            catch
            {
                return 0;
            }
        }

        private static int SafeCapacity(Member member)
        {
            try
            {
                return member.Capacity();
            }
            catch
            {
                return 0;
            }
        }
    }
}
