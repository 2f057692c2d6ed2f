// Stand-in for the online tree service's REST calls (API3): each provider hands its request to the
// in-process OnlineStore and gives back its answer; errors come back in the answer or as the
// exceptions below, as the service's client library reports them.
using System;
using System.Collections.Generic;
using System.Linq;
using Sync.ATM3.JSON;
using Sync.ATM3.Model;

namespace WebServiceProxies.API3.Exception
{
    public class RestServiceProviderException : System.Exception
    {
        public RestServiceProviderException(System.Exception innerException)
            : base(innerException?.Message, innerException)
        {
        }
    }

    public class API3ResponseException : System.Exception
    {
        public API3ResponseException(object response)
            : base(Describe(response))
        {
        }

        private static string Describe(object response)
        {
            var errors = (response as API3Response)?.Errors;
            return response == null ? "The service gave no answer" : errors?.Count > 0 ? string.Join("; ", errors.Select(e => e.Value?.Message ?? e.Key)) : "The service reported an error";
        }
    }

    public class API3ResponseException<TRequest, TResponse> : API3ResponseException
    {
        public API3ResponseException(TRequest request, TResponse response)
            : base(response)
        {
            Response = response;
        }

        public TResponse Response { get; }
    }
}

namespace WebServiceProxies.API3.ServiceProvider
{
    using WebServiceProxies.API3.Exception;

    public class UpdateContainerProvider
    {
        private readonly API3UpdateContainerRequest request;

        public UpdateContainerProvider(API3UpdateContainerRequest request)
        {
            this.request = request;
        }

        public DateTime? ServerDateTime { get; private set; }

        public UpdateContainerResponse SendRequest()
        {
            var response = OnlineStore.Use(s => s.UpdateContainer(request?.Container ?? new Container()));
            ServerDateTime = response.ServerDateTime;
            return response;
        }
    }

    /// <summary>Sets or clears (zero rectangle) the portraits the request's MediaTags name.</summary>
    public class CreateMediaTagsServiceProvider : UpdateContainerProvider
    {
        public CreateMediaTagsServiceProvider(API3UpdateContainerRequest request)
            : base(request)
        {
        }
    }

    public class CreatePersonsServiceProvider
    {
        public API3CreatePersonsRequest PersonsRequest { get; set; }

        public AddPersonsResponse SendRequest() => OnlineStore.Use(s => s.CreatePersons(PersonsRequest));
    }

    public class DeletePersonsServiceProvider
    {
        public API3DeletePersonsRequest PersonsRequest { get; set; }

        public DeletePersonsResponse SendRequest() => OnlineStore.Use(s => s.DeletePersons(PersonsRequest));
    }

    public class GetPersonsServiceProvider
    {
        public API3GetPersonsRequest PersonsRequest { get; set; }

        public GetPersonsResponse SendRequest() => OnlineStore.Use(s => s.GetPersons(PersonsRequest));
    }

    /// <summary>Stores a media file online and gives its new media id.</summary>
    public class UploadMediaFileServiceProvider
    {
        private readonly string filePath;

        public UploadMediaFileServiceProvider(string filePath)
        {
            this.filePath = filePath;
        }

        public string SendRequest()
        {
            try
            {
                return OnlineStore.Use(s => s.UploadMedia(filePath));
            }
            catch (System.Exception e)
            {
                throw new RestServiceProviderException(e);
            }
        }
    }

    /// <summary>The list and get calls: the body's type says which; an answer with errors is thrown as API3ResponseException.</summary>
    public class BaseServiceProvider<TRequest, TResponse> where TResponse : class
    {
        private readonly TRequest body;

        public BaseServiceProvider(IAPI3Endpoint endpoint, TRequest body)
        {
            this.body = body;
        }

        public TResponse SendRequest()
        {
            API3Response response;
            try
            {
                response = OnlineStore.Use<API3Response>(s =>
                {
                    switch ((object)body)
                    {
                        case GetPersonsRequest get: return s.GetPersons(get);
                        case ListPersonsRequest list: return s.ListPersons(list);
                        case IOBaseRequest io: return s.ListTree(io);
                        case ListCitationRepositoriesRequest repositories: return s.ListRepositories(repositories);
                        default: throw new NotSupportedException($"No service call for {typeof(TRequest).Name}");
                    }
                });
            }
            catch (UnauthorizedAccessException e)
            {
                throw new RestServiceProviderException(e);
            }
            catch (KeyNotFoundException e)
            {
                response = (API3Response)Activator.CreateInstance(typeof(TResponse));
                response.Errors = new Dictionary<string, ServiceError> { ["ServiceException"] = new ServiceError { Message = e.Message } };
            }
            if (response.Errors?.Count > 0)
                throw new API3ResponseException<TRequest, TResponse>(body, response as TResponse);
            return response as TResponse;
        }
    }

    /// <summary>The changes of a tree since a time, in the steps the incremental download reports.</summary>
    public class DownloadChangesTreeServiceProvider
    {
        private readonly long treeId;
        private readonly DateTime? since;
        private volatile bool cancelled;

        public DownloadChangesTreeServiceProvider(long treeId, DateTime? since)
        {
            this.treeId = treeId;
            this.since = since;
        }

        public List<string> AmtOfMediasToDownloadInfo { get; set; }
        public Func<string, HashSet<string>> GetAssosiatedWithMediaPersons { get; set; }
        public bool HasErrors { get; private set; }
        public System.Exception DownloadException { get; private set; }
        public Dictionary<Gid, List<Gid>> FailedCitationsLinks { get; } = new Dictionary<Gid, List<Gid>>();
        public Dictionary<Gid, List<Tuple<Gid, Gid>>> FailedSourcesLinks { get; } = new Dictionary<Gid, List<Tuple<Gid, Gid>>>();
        public Dictionary<Gid, List<Gid>> FailedRepositoryLinks { get; } = new Dictionary<Gid, List<Gid>>();

        public event Action<int> OnPeopleChangesLoaded;
        public event Action<int> OnChangeMaxStepsCount;
        public event Action<int> OnPersonsDonwload;
        public event Action<int> OnCitationsDownload;
        public event Action<int> OnSourcesDownload;
        public event Action<int> OnRepositoriesDownload;
        public event Action<int> OnMediaDownload;
        public event Action<string> OnIndefiniteProcessStarted;

        public void Cancel()
        {
            cancelled = true;
        }

        public API3DownloadTreeResponse SendRequest()
        {
            try
            {
                OnIndefiniteProcessStarted?.Invoke("Loading online changes");
                var response = OnlineStore.Use(s => s.Changes(s.Own(treeId), since, AmtOfMediasToDownloadInfo, GetAssosiatedWithMediaPersons));
                if (cancelled)
                    return null;
                OnPeopleChangesLoaded?.Invoke(response.PersonsCollection.Count);
                OnChangeMaxStepsCount?.Invoke(response.PersonsCollection.Count + response.CitationsCollection.Count + response.SourcesCollection.Count
                    + response.RepositoriesCollection.Count + response.Media.Count);
                OnPersonsDonwload?.Invoke(response.PersonsCollection.Count);
                OnCitationsDownload?.Invoke(response.CitationsCollection.Count);
                OnSourcesDownload?.Invoke(response.SourcesCollection.Count);
                OnRepositoriesDownload?.Invoke(response.RepositoriesCollection.Count);
                OnMediaDownload?.Invoke(response.Media.Count);
                return response;
            }
            catch (System.Exception e)
            {
                HasErrors = true;
                DownloadException = new RestServiceProviderException(e);
                return null;
            }
        }
    }
}
