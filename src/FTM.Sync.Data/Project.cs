using System;
using System.Collections.Generic;

namespace FTM.Sync.Data
{
    /// <summary>
    /// A change set: the people with everything hanging off them, plus the tree-level media,
    /// sources, repositories and person crops. The same shape carries a local change set, an
    /// online one (FromAmt) and a whole tree.
    /// </summary>
    public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AmtId { get; set; }
        /// <summary>Local id of the tree's root (home) person.</summary>
        public string RootPerson { get; set; }
        public bool FromAmt { get; set; }
        public DateTime ProjectModificationDate { get; set; }
        public Statistics Statistics { get; set; } = new Statistics();

        public List<Person> People { get; set; } = new List<Person>();
        public List<Artifact> Artifacts { get; set; } = new List<Artifact>();
        public List<Source> Sources { get; set; } = new List<Source>();
        public List<Repository> Repositories { get; set; } = new List<Repository>();
        public List<CropRect> CropRects { get; set; } = new List<CropRect>();

        /// <summary>People needed by the change set but absent from it (filled while mapping ids).</summary>
        public List<Person> MissingPeople { get; set; } = new List<Person>();
        public List<Citation> MissingCitations { get; set; } = new List<Citation>();
    }

    public class Statistics
    {
        public int NumPeopleInTree { get; set; }
    }
}
