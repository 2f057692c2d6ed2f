/*
 * Records items changed both locally and online. Each Conflict pairs the local (Ftm) and online
 * (Amt) version and cannot be changed after construction. The typed subclasses only fix the item
 * type, except SourceConflict, which also carries whether the repositories matched.
 * ConflictCollection groups these by kind. PersonConflict gathers one person's conflicts, and
 * HasConflicts reports whether any exist, counting unresolved notes that have no list of their
 * own.
 */
using System.Collections.Generic;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Items changed both locally (Ftm) and online (Amt) since the last sync, for the host to
    /// resolve.
    /// </summary>
    public class ConflictCollection
    {
        /// <summary>
        /// Get-only and created up front, so callers add to them without a null check.
        /// </summary>
        public List<PersonConflict> People { get; } = new List<PersonConflict>();
        public List<RepositoryConflict> Repositories { get; } = new List<RepositoryConflict>();
        public List<SourceConflict> Sources { get; } = new List<SourceConflict>();
        public List<ArtifactConflict> Artifacts { get; } = new List<ArtifactConflict>();
    }

    public class Conflict<T>
    {
        /// <summary>
        /// Neither argument is checked, so either side may be null as far as this class goes.
        /// </summary>
        public Conflict(T ftm, T amt)
        {
            Ftm = ftm;
            Amt = amt;
        }

        /// <summary>
        /// Get-only, so the pair cannot be swapped or replaced after construction.
        /// </summary>
        public T Ftm { get; }
        public T Amt { get; }
    }

    /// <summary>
    /// The conflicts of one person; Person is the online person, whose Note and ResearchNote are
    /// marked Unresolved when they conflict.
    /// </summary>
    public class PersonConflict
    {
        public Person Person { get; set; }
        public List<FactConflict> Facts { get; } = new List<FactConflict>();
        public List<RelationshipConflict> Relationships { get; } = new List<RelationshipConflict>();
        public List<WeblinkConflict> Weblinks { get; } = new List<WeblinkConflict>();
        public List<CitationConflict> Citations { get; } = new List<CitationConflict>();
        /// <summary>
        /// Single optional conflicts: null means none, and any non-null value alone makes
        /// HasConflicts true.
        /// </summary>
        public FamilySearchConflict FamilySearch { get; set; }
        public PersonImageConflict ImageConflict { get; set; }

        /// <summary>
        /// Example: with empty lists, null FamilySearch and ImageConflict, and a Note marked
        /// Unresolved, the result is true. A note marked Pending or None gives false. A null Person
        /// or note gives false through the ?. chains rather than throwing.
        /// </summary>
        public bool HasConflicts =>
            Facts.Count > 0 || Relationships.Count > 0 || Weblinks.Count > 0 || Citations.Count > 0
            || FamilySearch != null || ImageConflict != null
            || Person?.Note?.ConflictResolution == ConflictResolutionType.Unresolved
            || Person?.ResearchNote?.ConflictResolution == ConflictResolutionType.Unresolved;
    }

    /// <summary>
    /// Fixes the item type so that each list in PersonConflict holds one kind of pair.
    /// </summary>
    public class FactConflict : Conflict<Fact>
    {
        public FactConflict(Fact ftm, Fact amt) : base(ftm, amt) { }
    }

    public class RelationshipConflict : Conflict<Relationship>
    {
        public RelationshipConflict(Relationship ftm, Relationship amt) : base(ftm, amt) { }
    }

    public class WeblinkConflict : Conflict<Weblink>
    {
        public WeblinkConflict(Weblink ftm, Weblink amt) : base(ftm, amt) { }
    }

    public class CitationConflict : Conflict<Citation>
    {
        public CitationConflict(Citation ftm, Citation amt) : base(ftm, amt) { }
    }

    public class FamilySearchConflict : Conflict<FamilySearch>
    {
        public FamilySearchConflict(FamilySearch ftm, FamilySearch amt) : base(ftm, amt) { }
    }

    public class RepositoryConflict : Conflict<Repository>
    {
        public RepositoryConflict(Repository ftm, Repository amt) : base(ftm, amt) { }
    }

    public class SourceConflict : Conflict<Source>
    {
        /// <summary>
        /// The repository outcome is taken as given rather than worked out here. This lets the
        /// source content and its repository be judged apart, in line with
        /// Source.EqualsWithoutRepoComparing leaving RepositoryId out.
        /// </summary>
        public SourceConflict(Source ftm, Source amt, bool repositoryIsEqual) : base(ftm, amt)
        {
            RepositoryIsEqual = repositoryIsEqual;
        }

        public bool RepositoryIsEqual { get; }
    }

    public class ArtifactConflict : Conflict<Artifact>
    {
        public ArtifactConflict(Artifact ftm, Artifact amt) : base(ftm, amt) { }
    }

    public class PersonImageConflict : Conflict<PersonImage>
    {
        public PersonImageConflict(PersonImage ftm, PersonImage amt) : base(ftm, amt) { }
    }

    /// <summary>
    /// One side of a person image conflict: the preferred media id and, for a crop conflict, the crop.
    /// </summary>
    public class PersonImage
    {
        public string ImageId { get; set; }
        /// <summary>
        /// Uses the same None, Unresolved and Pending values that notes use for their own conflict
        /// state.
        /// </summary>
        public ConflictResolutionType ConflictResolution { get; set; }
        public CropRect ImageCropRect { get; set; }
    }
}
