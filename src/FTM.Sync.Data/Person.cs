/*
 * Plain data classes for one person of a change set and everything attached to it: facts,
 * relationships, web links, notes and a FamilySearch link, each deriving from Identity. The Equals
 * overloads compare content fields only, never ids or Operation, so two records with different ids
 * but the same data are equal. The Details overrides return a short summary of key fields, each
 * starting with a space.
 */
using System;
using System.Collections.Generic;

namespace FTM.Sync.Data
{
    /// <summary>
    /// The lists start empty rather than null, so the reader and writer can add to them or
    /// enumerate them at once. Note, ResearchNote and FamilySearch stay null until something sets
    /// them.
    /// </summary>
    public class Person : Identity
    {
        /// <summary>Names (Token Name), sex (Token Sex) and events.</summary>
        public List<Fact> Facts { get; set; } = new List<Fact>();
        /// <summary>
        /// The reader fills this from the online family links and drops any link whose composed id
        /// it has already read.
        /// </summary>
        public List<Relationship> Relationships { get; set; } = new List<Relationship>();
        /// <summary>
        /// The reader makes one Citation per linked person for an online citation, so the same
        /// online id can appear under several people.
        /// </summary>
        public List<Citation> Citations { get; set; } = new List<Citation>();
        /// <summary>
        /// The reader keeps one reference per media id. Each reference carries its person, fact and
        /// citation references.
        /// </summary>
        public List<ArtifactReference> Artifacts { get; set; } = new List<ArtifactReference>();
        public List<Weblink> Weblinks { get; set; } = new List<Weblink>();
        public Note Note { get; set; }
        public Note ResearchNote { get; set; }
        public FamilySearch FamilySearch { get; set; }
        /// <summary>The FamilySearch id kept in the sync store.</summary>
        public string FamilySearchStored { get; set; }
        /// <summary>Id of the person's preferred media and when it was set.</summary>
        public string ImageId { get; set; }
        public DateTime ImageIdDateStamp { get; set; }
        public bool IsMissingInFtm { get; set; }
        public bool HasMissingRelationships { get; set; }
    }

    public class Fact : Identity
    {
        /// <summary>FactTokenName.Name, FactTokenName.Sex or the event type.</summary>
        public string Token { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Compared through Date.AreEqual in Equals, not through Same.
        /// </summary>
        public Date Date { get; set; }
        public string Place { get; set; }
        public string Description { get; set; }
        public string Given { get; set; }
        public string Family { get; set; }
        public string Suffix { get; set; }
        public bool Preferred { get; set; }
        /// <summary>A fact shared by a couple; Spouse is the other person's id.</summary>
        public bool IsUnion { get; set; }
        /// <summary>
        /// The reader sets IsUnion from the event's spouse gid but leaves Spouse unset. The writer
        /// sends union edits with an empty Spouse in a separate request.
        /// </summary>
        public string Spouse { get; set; }
        public Note RtfNote { get; set; }
        public List<ArtifactReference> Artifacts { get; set; } = new List<ArtifactReference>();

        /// <summary>
        /// Ids, Operation, stamps, Spouse, RtfNote and Artifacts are not compared. A re-read fact
        /// with a new id therefore equals the old one when its data is unchanged.
        /// </summary>
        public bool Equals(Fact other)
        {
            return other != null && Same(Token, other.Token) && Same(Value, other.Value) && Date.AreEqual(Date, other.Date)
                && Same(Place, other.Place) && Same(Description, other.Description) && Same(Given, other.Given)
                && Same(Family, other.Family) && Same(Suffix, other.Suffix) && Preferred == other.Preferred
                && IsPrivate == other.IsPrivate && IsUnion == other.IsUnion;
        }

        protected override string Details()
        {
            // A name fact with Given A, Family B and no Suffix gives " Token=… Name=A B " with a
            // trailing space.
            return Token == FactTokenName.Name ? $" Token={Token} Name={Given} {Family} {Suffix}" : $" Token={Token} Value={Value} Date={Date} Place={Place}";
        }
    }

    public class Relationship : Identity
    {
        /// <summary>Ids of the person owning the relationship and of the other person.</summary>
        public string Source { get; set; }
        public string Target { get; set; }
        public Role Role { get; set; }
        public RelationshipNature Nature { get; set; }
        public bool IsMappedReverseRecord { get; set; }
        public Note RtfNote { get; set; }

        /// <summary>
        /// Only role, nature and privacy count. Source and Target are not compared, so links
        /// between different people with the same role and nature are equal.
        /// </summary>
        public bool Equals(Relationship other)
        {
            return other != null && Role == other.Role && Nature == other.Nature && IsPrivate == other.IsPrivate;
        }

        protected override string Details()
        {
            return $" Source={Source} Target={Target} Role={Role} Nature={Nature}";
        }
    }

    public class Weblink : Identity
    {
        public string Name { get; set; }
        public string Url { get; set; }

        public bool Equals(Weblink other)
        {
            // Both Name and Url must match through Same; the id does not matter.
            return other != null && Same(Name, other.Name) && Same(Url, other.Url);
        }

        protected override string Details()
        {
            return $" Name={Name} Url={Url}";
        }
    }

    public class Note : Identity
    {
        public string Value { get; set; }
        public long OwnerId { get; set; }
        public NoteOwnerType OwnerType { get; set; }
        public bool IsResearchNote { get; set; }
        public ConflictResolutionType ConflictResolution { get; set; }

        public bool Equals(Note other)
        {
            // Only the text and privacy are compared. OwnerId, OwnerType, IsResearchNote and
            // ConflictResolution are ignored.
            return other != null && Same(Value, other.Value) && IsPrivate == other.IsPrivate;
        }

        protected override string Details()
        {
            return $" OwnerId={OwnerId} OwnerType={OwnerType} Research={IsResearchNote}";
        }
    }

    /// <summary>
    /// The person's link to a FamilySearch profile.
    /// </summary>
    public class FamilySearch : Identity
    {
        public string FamilySearchId { get; set; }

        public bool Equals(FamilySearch other)
        {
            // Only the FamilySearchId string is compared.
            return other != null && Same(FamilySearchId, other.FamilySearchId);
        }
    }
}
