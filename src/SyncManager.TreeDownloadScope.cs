/*
 * Bundles what one download of an online tree needs: the owning SyncManager, the member tree gid,
 * a start date and two per-person download callbacks, all fixed by the constructor. It also holds
 * mutable state: the person notes, the growing download response, a has-items flag and a page
 * counter. The flag, the page counter and the response each have their own lock object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;
using Person = Sync.ATM3.Model.Person;

namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// State shared by the workers that page through one online tree: the persons and notes
        /// downloaded so far and the page counter.
        /// </summary>
        private sealed partial class TreeDownloadScope
        {
            internal readonly SyncManager manager;
            /// <summary>
            /// Keyed by gid; being a ConcurrentDictionary, its own operations need none of the lock
            /// objects below.
            /// </summary>
            private readonly ConcurrentDictionary<Gid, Note> personNotes = new ConcurrentDictionary<Gid, Note>();
            /// <summary>
            /// Its person list starts empty rather than null, so persons can be added to it from
            /// the start.
            /// </summary>
            internal readonly API3DownloadTreeResponse downloadTree = new API3DownloadTreeResponse { PersonsCollection = new List<Person>() };
            private bool haveItems = true;
            private int currentPage;
            private readonly object downloadTreeLock = new object();
            private readonly object haveItemsLock = new object();
            private readonly object currentPageLock = new object();
            private readonly MemberTreeGid treeGid;
            private readonly DateTime startupdate;
            private readonly Func<List<MemberTreePersonGid>, GetPersonsResponse> downloadPersonsNoteInfoOneByOne;
            private readonly Func<MemberTreePersonGid, GetPersonsResponse> downloadPersonsInfoOneByOneWithoutEvidences;

            internal TreeDownloadScope(SyncManager manager, MemberTreeGid treeGid, DateTime startupdate,
                Func<List<MemberTreePersonGid>, GetPersonsResponse> downloadPersonsNoteInfoOneByOne,
                Func<MemberTreePersonGid, GetPersonsResponse> downloadPersonsInfoOneByOneWithoutEvidences)
            {
                this.manager = manager;
                this.treeGid = treeGid;
                this.startupdate = startupdate;
                this.downloadPersonsNoteInfoOneByOne = downloadPersonsNoteInfoOneByOne;
                this.downloadPersonsInfoOneByOneWithoutEvidences = downloadPersonsInfoOneByOneWithoutEvidences;
            }
        }
    }
}
