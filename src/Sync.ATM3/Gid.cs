using System;

namespace Sync.ATM3.Model
{
    /// <summary>
    /// Identifier of an online item. V reads "{id}:{typeCode}:{treeId}" for gids made by GidHelper;
    /// temporary gids may hold a bare id. Two gids are equal when their V is.
    /// </summary>
    public class Gid : IEquatable<Gid>
    {
        public Gid(string v, string type = null)
        {
            V = v;
        }

        public string V { get; set; }

        /// <summary>The id part of V (see GidHelper.GetIdentifier).</summary>
        public string GetIdentifier()
        {
            return Sync.ATM3.GidHelper.GetIdentifier(this);
        }

        public bool Equals(Gid other)
        {
            return other is not null && string.Equals(V, other.V, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Gid);
        }

        public override int GetHashCode()
        {
            return V == null ? 0 : StringComparer.Ordinal.GetHashCode(V);
        }

        public static bool operator ==(Gid a, Gid b)
        {
            return a is null ? b is null : a.Equals(b);
        }

        public static bool operator !=(Gid a, Gid b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return V;
        }
    }

    public class TreeGid : Gid
    {
        public TreeGid(string v) : base(v) { }
    }

    public class MemberTreeGid : Gid
    {
        public MemberTreeGid(string v) : base(v) { }
    }

    public class MemberTreePersonGid : Gid
    {
        public MemberTreePersonGid(string v) : base(v) { }
    }

    public class MemberTreeEndPointGid : Gid
    {
        public MemberTreeEndPointGid(string v) : base(v) { }
    }

    public class UserCitationGid : Gid
    {
        public UserCitationGid(string v) : base(v) { }
    }

    public class UserSourceGid : Gid
    {
        public UserSourceGid(string v) : base(v) { }
    }

    public class UserRepositoryGid : Gid
    {
        public UserRepositoryGid(string v) : base(v) { }
    }
}

namespace Sync.ATM3
{
    using Sync.ATM3.Model;

    /// <summary>
    /// Builds and reads gids. Type codes: "1030" person, "1" name fact, "9000" citation,
    /// "9001" source, "9002" repository.
    /// </summary>
    public static class GidHelper
    {
        public const string PersonType = "1030";
        public const string TreeType = "tree";
        public const string MemberTreeType = "membertree";

        public static TreeGid GenerateTreeGID(long treeId)
        {
            return new TreeGid(Compose(treeId.ToString(), TreeType, treeId.ToString()));
        }

        public static MemberTreeGid GenerateMemberTreeGID(TreeGid treeGid)
        {
            var treeId = GetIdentifier(treeGid);
            return new MemberTreeGid(Compose(treeId, MemberTreeType, treeId));
        }

        public static Gid GenerateGID(string id, string typeCode, string treeId)
        {
            return new Gid(Compose(id, typeCode, treeId));
        }

        /// <summary>A person gid for an identifier, without its tree (the tree part stays empty).</summary>
        public static MemberTreePersonGid GeneratePersonGID(string id)
        {
            return new MemberTreePersonGid(Compose(id, PersonType, string.Empty));
        }

        public static string GetIdentifier(int value)
        {
            return value.ToString();
        }

        /// <summary>The id part of a gid: V without its last two segments, or V itself for a bare id.</summary>
        public static string GetIdentifier(Gid gid)
        {
            var v = gid?.V;
            if (v == null)
                return null;
            var last = v.LastIndexOf(':');
            var middle = last > 0 ? v.LastIndexOf(':', last - 1) : -1;
            return middle < 0 ? v : v.Substring(0, middle);
        }

        /// <summary>The tree part of a gid made by this helper, or null.</summary>
        public static string GetTreeId(Gid gid)
        {
            var v = gid?.V;
            var last = v?.LastIndexOf(':') ?? -1;
            return last > 0 && v.LastIndexOf(':', last - 1) >= 0 ? v.Substring(last + 1) : null;
        }

        private static string Compose(string id, string typeCode, string treeId)
        {
            return id + ":" + typeCode + ":" + treeId;
        }
    }
}
