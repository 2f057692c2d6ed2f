using System.Collections.Generic;

namespace FTM.Sync.Shared.API3
{
    /// <summary>
    /// Local fact ids sent as inserts, with the online ids the service issues for them later.
    /// </summary>
    public class DummyFactList
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _facts = new Dictionary<string, string>();

        public void Add(string ftmId)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(ftmId) && !_facts.ContainsKey(ftmId))
                {
                    _facts.Add(ftmId, null);
                }
            }
        }

        /// <summary>Takes the online ids of the listed facts from a map sent id → new id.</summary>
        public void FillAtmIds(Dictionary<string, string> idMapping)
        {
            if (idMapping == null) return;
            lock (_lock)
            {
                foreach (var key in new List<string>(_facts.Keys))
                {
                    if (idMapping.TryGetValue(key, out var amtId) && !string.IsNullOrEmpty(amtId))
                    {
                        _facts[key] = amtId;
                    }
                }
            }
        }

        public string GetAmtIdByFtmId(string ftmId)
        {
            lock (_lock)
            {
                return ftmId != null && _facts.TryGetValue(ftmId, out var amtId) ? amtId : null;
            }
        }

        /// <summary>Local fact id → online id, for the facts that have one.</summary>
        public Dictionary<string, string> FactMapping
        {
            get
            {
                lock (_lock)
                {
                    var result = new Dictionary<string, string>();
                    foreach (var pair in _facts)
                    {
                        if (!string.IsNullOrEmpty(pair.Value)) result.Add(pair.Key, pair.Value);
                    }
                    return result;
                }
            }
        }
    }
}
