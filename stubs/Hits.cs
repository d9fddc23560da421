// Stand-in for the search host's framework, which is not on this machine: the hits a plug-in
// reports, kept in score order and merged per domain.
namespace NationalInstruments.Search.Plugin
{
    using System.Collections.Generic;
    using System.Linq;

    public class Hit
    {
        public Hit()
        {
            this.Properties = new Dictionary<string, object>();
        }

        public string Domain { get; set; }

        public double NormScore { get; set; }

        public double RawScore { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Named values of the hit; the indexer throws KeyNotFoundException for a missing name and
        /// Add throws on a repeated one.
        /// </summary>
        public Dictionary<string, object> Properties { get; private set; }
    }

    public class HitList : List<Hit>
    {
        /// <summary>
        /// Property name marking a list sorted by score, so that merging it keeps that order.
        /// </summary>
        public const string mergeSort = "mergeSort";

        public HitList()
        {
            this.Properties = new Dictionary<string, object>();
        }

        public string Domain { get; set; }

        public Dictionary<string, object> Properties { get; private set; }

        /// <summary>
        /// Orders the hits by NormScore, highest first; equal scores keep their order.
        /// </summary>
        public void SortByScore()
        {
            List<Hit> sorted = this.OrderByDescending(hit => hit.NormScore).ToList();
            this.Clear();
            this.AddRange(sorted);
        }
    }

    public interface IHitListCollection : IEnumerable<KeyValuePair<string, HitList>>
    {
        void MergeCollection(IHitListCollection collection);
    }

    /// <summary>
    /// The hit lists of one report, one a domain.
    /// </summary>
    public class HitListCollection : Dictionary<string, HitList>, IHitListCollection
    {
        /// <summary>
        /// Adds each list of a new domain and merges each list of a domain held already: by merge
        /// sort when both lists are marked sorted, else by appending.
        /// </summary>
        public void MergeCollection(IHitListCollection collection)
        {
            foreach (KeyValuePair<string, HitList> pair in collection)
            {
                HitList own;
                if (!this.TryGetValue(pair.Key, out own))
                {
                    this.Add(pair.Key, pair.Value);
                    continue;
                }
                if (!own.Properties.ContainsKey(HitList.mergeSort) || !pair.Value.Properties.ContainsKey(HitList.mergeSort))
                {
                    own.AddRange(pair.Value);
                    continue;
                }
                List<Hit> merged = new List<Hit>(own.Count + pair.Value.Count);
                int i = 0;
                int j = 0;
                while (i < own.Count || j < pair.Value.Count)
                {
                    bool takeOwn = j == pair.Value.Count || (i < own.Count && own[i].NormScore >= pair.Value[j].NormScore);
                    merged.Add(takeOwn ? own[i++] : pair.Value[j++]);
                }
                own.Clear();
                own.AddRange(merged);
            }
        }
    }
}
