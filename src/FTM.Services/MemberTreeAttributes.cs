using System;

namespace FTM.Services
{
    /// <summary>
    /// An online tree: its id, name, owner, last change and the sync records of the machines linked to it.
    /// </summary>
    public class MemberTreeAttributes
    {
        public long TreeId { get; set; }

        public string Name { get; set; }

        public string TreeOwnerId { get; set; }

        public DateTime DateModified { get; set; }

        public SyncAttributes[] Syncs { get; set; }
    }

    /// <summary>
    /// The sync record of one machine on an online tree.
    /// </summary>
    public class SyncAttributes
    {
        public Guid SyncId { get; set; }

        public string MachineName { get; set; }
    }
}
