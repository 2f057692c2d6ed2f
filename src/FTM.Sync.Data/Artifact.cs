using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace FTM.Sync.Data
{
    /// <summary>
    /// A media item of the tree. Wid is the local watermark id, Size the file size in bytes.
    /// </summary>
    public class Artifact : Identity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Date Date { get; set; }
        public string FileName { get; set; }
        public string Size { get; set; }
        public string Wid { get; set; }
        public long? AmtWidth { get; set; }
        public long? AmtHeight { get; set; }
        public bool IsMissingInFtm { get; set; }
        public Note RtfNote { get; set; }

        public bool Equals(Artifact other)
        {
            return other != null && Same(Name, other.Name) && Same(Description, other.Description) && Date.AreEqual(Date, other.Date)
                && IsPrivate == other.IsPrivate;
        }

        /// <summary>
        /// The same online media with the same content: caption, description, date, and size when
        /// both sides know it. A self-closing item (an id only, e.g. a delete) has no content to match.
        /// </summary>
        public bool EqualsAsMedia(Artifact other)
        {
            return other != null && !IsSelfClosing && !other.IsSelfClosing && Same(AmtId, other.AmtId) && Same(Name, other.Name)
                && Same(Description, other.Description) && Date.AreEqual(Date, other.Date)
                && (string.IsNullOrEmpty(Size) || string.IsNullOrEmpty(other.Size) || Size == other.Size);
        }

        protected override string Details()
        {
            return $" Name={Name} FileName={FileName} Date={Date} Size={Size} Wid={Wid}";
        }
    }

    /// <summary>
    /// A person's use of a media item, with the facts and citations of that person it is attached
    /// to. Id/ClientId/AmtId are those of the media item.
    /// </summary>
    public class ArtifactReference : Identity
    {
        public List<PersonReference> PersonReferences { get; set; } = new List<PersonReference>();
        public List<FactReference> FactReferences { get; set; } = new List<FactReference>();
        public List<CitationReference> CitationReferences { get; set; } = new List<CitationReference>();

        [XmlIgnore]
        public List<Identity> AllReferences
        {
            get
            {
                return (PersonReferences ?? new List<PersonReference>()).Cast<Identity>()
                    .Concat(FactReferences ?? new List<FactReference>())
                    .Concat(CitationReferences ?? new List<CitationReference>()).ToList();
            }
        }

        public void AddPersonReference(PersonReference reference)
        {
            (PersonReferences ??= new List<PersonReference>()).Add(reference);
        }

        public void AddFactReference(FactReference reference)
        {
            (FactReferences ??= new List<FactReference>()).Add(reference);
        }

        public void AddCitationReference(CitationReference reference)
        {
            (CitationReferences ??= new List<CitationReference>()).Add(reference);
        }
    }

    /// <summary>
    /// A person's crop of a media item. AmtId is the person's online id, Id/ClientId the person's
    /// local id, AmtPreferredMediaId the online id of the media.
    /// </summary>
    public class CropRect : Identity
    {
        public string AmtPreferredMediaId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        protected override string Details()
        {
            return $" Media={AmtPreferredMediaId} Rect={X},{Y},{Width},{Height}";
        }
    }
}
