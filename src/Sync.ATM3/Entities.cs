using System;
using System.Collections.Generic;

namespace Sync.ATM3.Model
{
    /// <summary>Base of every online item: its gid, what the update does with it (Us) and its times.</summary>
    public class EntityBase
    {
        /// <summary>What an update does with the item: nothing (it only carries children), insert, edit (E) or delete (D, Delete, Deleted, Remove).</summary>
        public enum UsEnum
        {
            NoAction = 0,
            Insert = 1,
            E = 2,
            D = 3,
            Delete = D,
            Deleted = D,
            Remove = D,
        }

        public Gid Gid { get; set; }
        public UsEnum Us { get; set; }
        public DateTime? Cd { get; set; }
        public DateTime? Md { get; set; }
    }

    /// <summary>A fact of a person (name, gender, event): identified by Id inside the person.</summary>
    public class AttributeBase : EntityBase
    {
        public string Id { get; set; }
        public bool Preferred { get; set; }
        public bool Private { get; set; }
    }

    public class Name : AttributeBase
    {
        public string G { get; set; }
        public string S { get; set; }
        public string Suffix { get; set; }
    }

    /// <summary>G is the value (Male, Female, Unknown), P a free text.</summary>
    public class Gender : AttributeBase
    {
        public string G { get; set; }
        public string P { get; set; }
    }

    /// <summary>T is the event type, Title its label, P its description text; SpouseGid links a shared event.</summary>
    public class ModelEvent : AttributeBase
    {
        public string T { get; set; }
        public string Title { get; set; }
        public string Date { get; set; }
        public string Place { get; set; }
        public string P { get; set; }
        public Gid PersonGid { get; set; }
        public Gid SpouseGid { get; set; }
        public List<Gid> EventEvidences { get; set; }
    }

    /// <summary>A link of a person to Tgid: T is its nature, Mod the target's role (Father, Mother, Parent, Child, Spouse).</summary>
    public class FamilyRelation : EntityBase
    {
        public enum TEnum
        {
            BIRTH,
            ADOPT,
            STEP,
            FOSTER,
            SPOUSE,
            OTHER,
        }

        public Gid Tgid { get; set; }
        public TEnum T { get; set; }
        public string Mod { get; set; }
    }

    public class Note : EntityBase
    {
        public string Txt { get; set; }
    }

    /// <summary>A person; Ep, Mp, Identifiers and Relations are further links the service may carry (the sync only tests them for content).</summary>
    public class Person : EntityBase
    {
        public List<Name> Names { get; set; } = new List<Name>();
        public List<Gender> Genders { get; set; } = new List<Gender>();
        public List<ModelEvent> Events { get; set; } = new List<ModelEvent>();
        public List<FamilyRelation> Family { get; set; } = new List<FamilyRelation>();
        public Note Note { get; set; }
        public MediaTag Ppmp { get; set; }
        public List<Gid> Ep { get; set; } = new List<Gid>();
        public List<Gid> Mp { get; set; } = new List<Gid>();
        public List<string> Identifiers { get; set; } = new List<string>();
        public List<Gid> Relations { get; set; } = new List<Gid>();
    }

    public class CitationRepository : EntityBase
    {
        public CitationRepository()
        {
        }

        public CitationRepository(Gid gid, UsEnum? us, DateTime? cd, DateTime? md, string name, string address,
            string phone, string email, string url, string note)
        {
            Gid = gid;
            Us = us ?? UsEnum.NoAction;
            Cd = cd;
            Md = md;
            Name = name;
            Address = address;
            Phone = phone;
            Email = email;
            Url = url;
            Note = note;
        }

        public string Name { get; set; }
        public string Address { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Url { get; set; }
        public string Note { get; set; }
    }

    public class CitationSource : EntityBase
    {
        public CitationSource()
        {
        }

        public CitationSource(Gid gid, UsEnum? us, DateTime? cd, DateTime? md, string title, string author,
            string publisher, string publisherLocation, string publishDate, string callNumber, string note,
            Gid repositoryGid, bool? isPrivate)
        {
            Gid = gid;
            Us = us ?? UsEnum.NoAction;
            Cd = cd;
            Md = md;
            Title = title;
            Author = author;
            Publisher = publisher;
            PublisherLocation = publisherLocation;
            PublishDate = publishDate;
            CallNumber = callNumber;
            Note = note;
            RepositoryGid = repositoryGid;
            Private = isPrivate ?? false;
        }

        public string Title { get; set; }
        public string Author { get; set; }
        public string Publisher { get; set; }
        public string PublisherLocation { get; set; }
        public string PublishDate { get; set; }
        public string CallNumber { get; set; }
        public string Note { get; set; }
        public Gid RepositoryGid { get; set; }
        public bool Private { get; set; }
    }

    /// <summary>A link of a citation or media to a person, or to one fact of that person when FactId is set.</summary>
    public class PersonLink
    {
        public Gid PersonGid { get; set; }
        public string FactId { get; set; }
    }

    public class Citation : EntityBase
    {
        public Citation()
        {
        }

        public Citation(Gid gid, UsEnum? us, DateTime? cd, DateTime? md, string title, string page, string date,
            string text, string note, string url, string confidence, Gid sourceGid, List<PersonLink> links,
            List<string> mediaIds, bool? isPrivate)
        {
            Gid = gid;
            Us = us ?? UsEnum.NoAction;
            Cd = cd;
            Md = md;
            Title = title;
            Page = page;
            Date = date;
            Text = text;
            Note = note;
            Url = url;
            Confidence = confidence;
            SourceGid = sourceGid;
            Links = links ?? new List<PersonLink>();
            MediaIds = mediaIds ?? new List<string>();
            Private = isPrivate ?? false;
        }

        public string Title { get; set; }
        public string Page { get; set; }
        public string Date { get; set; }
        public string Text { get; set; }
        public string Note { get; set; }
        public string Url { get; set; }
        public string Confidence { get; set; }
        public Gid SourceGid { get; set; }
        public List<PersonLink> Links { get; set; } = new List<PersonLink>();
        public List<string> MediaIds { get; set; } = new List<string>();
        public bool Private { get; set; }
    }

    /// <summary>A media item (Mid) of a tree (Tgid) with its links to persons and facts; citations link to it by MediaIds.</summary>
    public class Media : EntityBase
    {
        public Gid Tgid { get; set; }
        public string Mid { get; set; }
        public string FileName { get; set; }
        public string Caption { get; set; }
        public string Description { get; set; }
        public string Date { get; set; }
        public bool Private { get; set; }
        public List<PersonLink> Links { get; set; } = new List<PersonLink>();
    }

    /// <summary>A person's portrait: the media (Id) and the part of the picture shown; a zero rectangle clears it.</summary>
    public class MediaTag
    {
        public Gid PersonGid { get; set; }
        public string Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    /// <summary>A media item as the service reports it.</summary>
    public class Asset : Media
    {
        public long? Width { get; set; }
        public long? Height { get; set; }
    }

    public class MediaFile : EntityBase
    {
    }

    public class MediaEditHistoryItem : EntityBase
    {
    }

    public class EvidenceInfo : EntityBase
    {
    }

    /// <summary>An online tree.</summary>
    public class Tree : EntityBase
    {
        public string Name { get; set; }
        public bool ExcludeInSearch { get; set; }
        public Gid RootPersonGid { get; set; }
    }

    /// <summary>The items one update or answer carries.</summary>
    public class Container
    {
        public Container()
        {
        }

        public Container(List<Tree> trees, List<Person> persons, List<Citation> citations, List<CitationSource> sources,
            List<CitationRepository> repositories, List<Media> media, List<MediaTag> mediaTags, string apVersion)
        {
            Trees = trees ?? new List<Tree>();
            Persons = persons ?? new List<Person>();
            Citations = citations ?? new List<Citation>();
            Sources = sources ?? new List<CitationSource>();
            Repositories = repositories ?? new List<CitationRepository>();
            Media = media ?? new List<Media>();
            MediaTags = mediaTags ?? new List<MediaTag>();
            ApVersion = apVersion;
        }

        public List<Tree> Trees { get; set; } = new List<Tree>();
        public List<Person> Persons { get; set; } = new List<Person>();
        public List<Citation> Citations { get; set; } = new List<Citation>();
        public List<CitationSource> Sources { get; set; } = new List<CitationSource>();
        public List<CitationRepository> Repositories { get; set; } = new List<CitationRepository>();
        public List<Media> Media { get; set; } = new List<Media>();
        public List<MediaTag> MediaTags { get; set; } = new List<MediaTag>();
        public string ApVersion { get; set; }
    }
}
