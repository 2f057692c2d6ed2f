using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Sync.ATM3.Model;

namespace Sync.ATM3.JSON
{
    /// <summary>A request sent to a service endpoint.</summary>
    public interface IAPI3Endpoint
    {
    }

    /// <summary>A bare endpoint for a body that does not name its own.</summary>
    public class API3PostRequest : IAPI3Endpoint
    {
        public API3PostRequest(string url)
        {
        }
    }

    public class ServiceError
    {
        public string Message { get; set; }
    }

    /// <summary>What every answer of the service carries: errors by key ("ServiceException" for the whole call), a code and the server time.</summary>
    public class API3Response
    {
        public Dictionary<string, ServiceError> Errors { get; set; }
        public int ErrorCode { get; set; }
        public DateTime? ServerDateTime { get; set; }
    }

    /// <summary>Part of an update answer: errors and the gids given to new items (temporary gid V → new gid).</summary>
    public class AddItemsResponse
    {
        public Dictionary<string, ServiceError> Errors { get; set; }
        public Dictionary<string, Gid> GidMap { get; set; } = new Dictionary<string, Gid>();
    }

    public class AddCitationsResponse : AddItemsResponse
    {
    }

    public class AddCitationSourcesResponse : AddItemsResponse
    {
    }

    public class AddCitationRepositoriesResponse : AddItemsResponse
    {
    }

    public class UpdateTreesResponse : AddItemsResponse
    {
    }

    /// <summary>Person part of an update answer: errors and the ids given to new facts (temporary id → new id).</summary>
    public class UpdatePersonsResponse
    {
        public Dictionary<string, ServiceError> Errors { get; set; }
        public Dictionary<string, string> AttributeIdMap { get; set; } = new Dictionary<string, string>();
    }

    public class AddMediaResponse
    {
        public int ErrorCode { get; set; }
    }

    /// <summary>Applies every item of a container to the online trees, as each item's Us says.</summary>
    public class UpdateContainerRequest
    {
        public Container Container { get; set; }
    }

    public class API3UpdateContainerRequest : UpdateContainerRequest, IAPI3Endpoint
    {
        /// <summary>True when sending the request twice does no harm, so a failed send may be repeated.</summary>
        public bool UpdateContainerCanBeRetry { get; set; }
    }

    public class UpdateContainerResponse : API3Response
    {
        public UpdateTreesResponse UpdateTreesResponse { get; set; }
        public UpdatePersonsResponse UpdatePersonsResponse { get; set; }
        public AddCitationsResponse AddCitationsResponse { get; set; }
        public AddCitationSourcesResponse AddCitationSourcesResponse { get; set; }
        public AddCitationRepositoriesResponse AddCitationRepositoriesResponse { get; set; }
        public AddMediaResponse AddMediaResponse { get; set; }
    }

    /// <summary>Which parts of the persons a get-persons call returns.</summary>
    public class GetPersonsOptions
    {
        public bool Notes { get; set; } = true;
        public bool Media { get; set; } = true;
    }

    public class GetPersonsRequest
    {
        public List<MemberTreePersonGid> PersonGids { get; set; } = new List<MemberTreePersonGid>();
        public GetPersonsOptions Options { get; set; }
    }

    public class API3GetPersonsRequest : GetPersonsRequest, IAPI3Endpoint
    {
        /// <summary>Facts and relations always; notes and media as asked.</summary>
        public void InitializeOptions(bool notes, bool media)
        {
            Options = new GetPersonsOptions { Notes = notes, Media = media };
        }

        public void InitializeOptionsForFactsAndRelationsOnly()
        {
            Options = new GetPersonsOptions { Notes = false, Media = false };
        }
    }

    public class GetPersonsResponse : API3Response
    {
        public GetPersonsResponse(Container container)
        {
            Container = container;
        }

        public Container Container { get; set; }

        [JsonIgnore]
        public List<Person> PersonsCollection => Container?.Persons;

        /// <summary>The notes of the returned persons, by person gid.</summary>
        [JsonIgnore]
        public Dictionary<Gid, Note> Notes => PersonsCollection?.Where(p => p?.Gid != null && p.Note != null)
            .GroupBy(p => p.Gid).ToDictionary(g => g.Key, g => g.First().Note);

        public List<Asset> Media { get; set; } = new List<Asset>();
        public List<MediaFile> MediaFiles { get; set; } = new List<MediaFile>();
        public List<MediaEditHistoryItem> MediaEditHistoryItems { get; set; } = new List<MediaEditHistoryItem>();
        public List<EvidenceInfo> EvidenceInfoCollection { get; set; } = new List<EvidenceInfo>();
        public List<Gid> OverallChangesByTranscriberInProgress { get; set; } = new List<Gid>();
    }

    public class API3CreatePersonsRequest : IAPI3Endpoint
    {
        public MemberTreeGid TreeGid { get; set; }
        public List<Person> Persons { get; set; } = new List<Person>();
    }

    public class AddPersonsResponse : API3Response
    {
        public Dictionary<string, Gid> GidMap { get; set; } = new Dictionary<string, Gid>();
        public Dictionary<string, string> AttributeIdMap { get; set; } = new Dictionary<string, string>();
    }

    public class API3DeletePersonsRequest : IAPI3Endpoint
    {
        public API3DeletePersonsRequest()
        {
            PersonGids = new List<MemberTreePersonGid>();
        }

        public List<MemberTreePersonGid> PersonGids { get; set; }
    }

    public class DeletePersonsResponse : API3Response
    {
    }

    public class ListPersonOptions
    {
        public bool IncludeLiving { get; set; }
        public string GivenName { get; set; }
    }

    /// <summary>One page (1-based) of a tree's persons, filtered by the options.</summary>
    public class ListPersonsRequest
    {
        public MemberTreeGid TreeGid { get; set; }
        public ListPersonOptions Options { get; set; }
        public string Rows { get; set; }
        public string Page { get; set; }
    }

    public class API3ListPersonsRequest : ListPersonsRequest, IAPI3Endpoint
    {
    }

    public class ListPersonsResponse : API3Response
    {
        public Container Container { get; set; }
    }

    public class IOOptions
    {
        public IOOptions()
        {
        }

        public IOOptions(DateTime? cutoffDateTime)
        {
            CutoffDateTime = cutoffDateTime;
        }

        /// <summary>Only items changed after this time are listed.</summary>
        public DateTime? CutoffDateTime { get; set; }
    }

    /// <summary>One page of a tree's items of one kind.</summary>
    public abstract class IOBaseRequest : IAPI3Endpoint
    {
        public MemberTreeGid TreeGid { get; set; }
        public IOOptions Options { get; set; }
        public string Rows { get; set; }
        public string Page { get; set; }
    }

    public class API3IOListTreePersons : IOBaseRequest
    {
    }

    public class API3IOListTreeCitations : IOBaseRequest
    {
    }

    public class API3IOListTreeCitationSources : IOBaseRequest
    {
    }

    public class IOContainerResponse : API3Response
    {
        public Container Container { get; set; }
    }

    public class ListCitationRepositoriesRequest
    {
        public ListCitationRepositoriesRequest(MemberTreeGid treeGid)
        {
            TreeGid = treeGid;
        }

        public MemberTreeGid TreeGid { get; set; }
    }

    public class ListCitationRepositoriesResponse : API3Response
    {
        public Container Container { get; set; }
    }

    /// <summary>The changes of a tree since a time, as the incremental download gathers them.</summary>
    public class API3DownloadTreeResponse : API3Response
    {
        public int TotalPersonsCount { get; set; }
        public List<Person> PersonsCollection { get; set; } = new List<Person>();
        public List<Citation> CitationsCollection { get; set; } = new List<Citation>();
        public List<CitationSource> SourcesCollection { get; set; } = new List<CitationSource>();
        public List<CitationRepository> RepositoriesCollection { get; set; } = new List<CitationRepository>();
        public List<Asset> Media { get; set; } = new List<Asset>();
        public List<MediaFile> MediaFiles { get; set; } = new List<MediaFile>();
        public List<MediaEditHistoryItem> MediaEditHistoryItems { get; set; } = new List<MediaEditHistoryItem>();
        public List<EvidenceInfo> EvidenceInfoCollection { get; set; } = new List<EvidenceInfo>();
        public List<Gid> OverallChangesByTranscriberInProgress { get; set; } = new List<Gid>();
        public List<Gid> DeletedPersonsIDs { get; set; } = new List<Gid>();
        public List<Gid> DeletedCitationsIDs { get; set; } = new List<Gid>();
        public List<Gid> DeletedSourcesIDs { get; set; } = new List<Gid>();
        public List<Gid> DeletedRepoIDs { get; set; } = new List<Gid>();
        public List<string> DeletedMediasIDs { get; set; } = new List<string>();
    }
}
