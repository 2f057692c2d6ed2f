/*
 * Citation, source and repository records, each built on Identity for its ids, change and privacy
 * flag. Their equality methods compare only content fields, through Identity.Same, so null and
 * empty text count as equal. Their Details text is appended to the log line that Identity.ToString
 * builds. A citation points at facts through CitationReference items, and its Equals can also
 * compare the sets of online ids those references name, leaving out deleted ones.
 */
using System.Collections.Generic;
using System.Linq;

namespace FTM.Sync.Data
{
    public class Citation : Identity
    {
        /// <summary>Local id of the owning person and online id of the cited source.</summary>
        public string PersonId { get; set; }
        public string SourceId { get; set; }
        public string Title { get; set; }
        public string Page { get; set; }
        public Note RtfNote { get; set; }
        /// <summary>
        /// Starts as an empty list, but a null assigned later is still handled by LiveReferences.
        /// </summary>
        public List<CitationReference> References { get; set; } = new List<CitationReference>();

        /// <summary>
        /// Compares the citation data; with withReferences the set of referenced facts (online ids
        /// of the references that are not deleted) must match too.
        /// </summary>
        public bool Equals(Citation other, bool withReferences)
        {
            // Ids, PersonId, the note and the operation are not compared, so a local and an online
            // copy match on content alone.
            if (other == null || !Same(SourceId, other.SourceId) || !Same(Title, other.Title) || !Same(Page, other.Page) || IsPrivate != other.IsPrivate)
            {
                return false;
            }
            // Example: references with AmtIds a, b and a deleted c match references a and b.
            // References a, a and a also match a single a, since duplicates collapse in the set.
            return !withReferences || LiveReferences(this).SetEquals(LiveReferences(other));
        }

        private static HashSet<string> LiveReferences(Citation citation)
        {
            // A null AmtId becomes empty, so all references without an online id count as one
            // entry.
            return new HashSet<string>((citation.References ?? new List<CitationReference>())
                .Where(r => r.Operation != OperationType.Delete).Select(r => r.AmtId ?? string.Empty));
        }

        protected override string Details()
        {
            return $" PersonId={PersonId} SourceId={SourceId} Title={Title} Page={Page}";
        }
    }

    /// <summary>
    /// Links a citation to a person (FactId "0" or empty) or to one of the person's facts.
    /// </summary>
    public class CitationReference : Identity
    {
        public string PersonId { get; set; }
        public string FactId { get; set; }
        public string CitationId { get; set; }

        protected override string Details()
        {
            return $" PersonId={PersonId} FactId={FactId} CitationId={CitationId}";
        }
    }

    public class FactReference : Identity
    {
        public string PersonId { get; set; }
        public string FactId { get; set; }

        protected override string Details()
        {
            return $" PersonId={PersonId} FactId={FactId}";
        }
    }

    /// <summary>
    /// Adds no fields; the ids and change inherited from Identity are all it carries.
    /// </summary>
    public class PersonReference : Identity
    {
    }

    public class Source : Identity
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string Publisher { get; set; }
        /// <summary>Online id of the source's repository.</summary>
        public string RepositoryId { get; set; }
        public bool ReadOnly { get; set; }
        public Note Note { get; set; }

        /// <summary>
        /// Leaves out RepositoryId and ReadOnly, so a source can match while its repository
        /// differs. Notes compare by Value, so a missing note equals one with empty text.
        /// </summary>
        public bool EqualsWithoutRepoComparing(Source other)
        {
            return other != null && Same(Title, other.Title) && Same(Author, other.Author) && Same(Publisher, other.Publisher)
                && Same(Note?.Value, other.Note?.Value) && IsPrivate == other.IsPrivate;
        }

        protected override string Details()
        {
            return $" Title={Title} Author={Author} RepositoryId={RepositoryId}";
        }
    }

    public class Repository : Identity
    {
        public string Name { get; set; }
        public string Address { get; set; }

        public bool Equals(Repository other)
        {
            // Both fields compare ordinally, with null and empty text counting as equal.
            return other != null && Same(Name, other.Name) && Same(Address, other.Address) && IsPrivate == other.IsPrivate;
        }

        protected override string Details()
        {
            return $" Name={Name}";
        }
    }
}
