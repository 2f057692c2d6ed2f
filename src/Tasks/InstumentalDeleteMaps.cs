/*
 * Holds pending remote deletions as id strings for repositories, sources and citations, and
 * Gid/string pairs for events, genders and names. Any list may be null.
 */
using System.Collections.Generic;
using System.Linq;
using Sync.ATM3.Model;

namespace FTM.Sync.Manager.Tasks
{
    public class InstumentalDeleteMaps
    {
        public List<string> RepositoriesAtmIds { get; set; }
        public List<string> SourcesAtmIds { get; set; }
        public List<string> CitationsAtmIds { get; set; }
        public List<(Gid, string)> EventList { get; set; }
        public List<(Gid, string)> GenderList { get; set; }
        public List<(Gid, string)> NameList { get; set; }

        /// <summary>
        /// True when any list is non-null and non-empty. After Clear sets all six to null, it is
        /// false.
        /// </summary>
        public bool HasPairForDelete => RepositoriesAtmIds?.Any() == true || SourcesAtmIds?.Any() == true || CitationsAtmIds?.Any() == true
            || EventList?.Any() == true || GenderList?.Any() == true || NameList?.Any() == true;

        public void Clear()
        {
            this.CitationsAtmIds = this.SourcesAtmIds = this.RepositoriesAtmIds = null;
            this.EventList = null;
            this.GenderList = null;
            this.NameList = null;
        }
    }
}
