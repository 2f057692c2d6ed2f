/*
 * Turns per-person sets of item ids into batched delete requests for a person's events, names,
 * genders and family relations, sends them, and logs any request that fails. DeleteFromPerson
 * builds every request first and only then sends them one at a time through
 * UpdateContainerProvider. The two selection helpers keep an item when it was created at or after
 * a start time, modified at or before an end time, and passes a caller's predicate; duplicates
 * collapse in the returned set. GetRoleAmt maps a relation type to a power of two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FTM.Sync.Shared;
using Sync.ATM3.Model;
using Sync.ATM3.JSON;
using WebServiceProxies.API3.ServiceProvider;

namespace FTM.Sync.Manager
{
    public partial class SyncManager : IDisposable
    {
        /// <summary>
        /// The four dictionaries are keyed by the same person id strings found in processingPersons
        /// and must not be null, since ContainsKey is called on each. Every category is batched
        /// separately, so a person with both events and names to delete yields at least two
        /// requests.
        /// </summary>
        private void DeleteFromPerson(MemberTreeGid treeGid, HashSet<string> processingPersons, Dictionary<string, HashSet<string>> deleteEvents, Dictionary<string, HashSet<string>> deleteNames, Dictionary<string, HashSet<string>> deleteGenders, Dictionary<string, HashSet<Tuple<string, FamilyRelation.TEnum>>> deleteRelations)
        {
            // A null or empty person set sends nothing.
            if (processingPersons == null || processingPersons.Count == 0) return;
            // Each call yields a new request whose container has its own empty Persons list, so
            // batches never share a list.
            Func<API3UpdateContainerRequest> newRequest = () => new API3UpdateContainerRequest() { Container = new Container() { Persons = new List<Person>() } };
            var requests = new List<API3UpdateContainerRequest>();
            // This initial Person is never sent; every branch replaces it before adding anything.
            Person currPerson = new Person();
            foreach (var item in processingPersons)
            {
                if (deleteEvents.ContainsKey(item))
                {
                    var events = deleteEvents[item];
                    if (events != null && events.Count > 0)
                    {
                        // j counts the items in the current request. When it reaches MaxCount,
                        // that request is queued and a new one for the same person is started. For
                        // example, with MaxCount 50 and 120 event ids this gives three requests
                        // holding 50, 50 and 20 deletes.
                        int j = 0;
                        var req = newRequest();
                        // The person is marked with UsEnum.E and carries only the Events list.
                        // Each event inside it is marked UsEnum.D.
                        currPerson = new Person() { Events = null, Gid = new Gid(item, null), Us = Person.UsEnum.E };
                        req.Container.Persons.Add(currPerson);
                        currPerson.Events = new List<ModelEvent>();
                        foreach (var e in events)
                        {
                            if (j == MaxCount)
                            {
                                j = 0;
                                requests.Add(req);
                                req = newRequest();
                                currPerson = new Person() { Events = null, Gid = new Gid(item, null), Us = Person.UsEnum.E };
                                req.Container.Persons.Add(currPerson);
                                currPerson.Events = new List<ModelEvent>();
                            }
                            currPerson.Events.Add(new ModelEvent() { Id = e, Us = ModelEvent.UsEnum.D });
                            j++;
                        }
                        // This queues the last, possibly partial batch. The loop ran at least once
                        // because the set was non-empty, so j is positive here.
                        if (j > 0) requests.Add(req);
                    }
                }

                if (deleteNames.ContainsKey(item))
                {
                    var names = deleteNames[item];
                    if (names != null && names.Count > 0)
                    {
                        int j = 0;
                        var req = newRequest();
                        // Names use the same batching as events, with only the Names list set on
                        // each person copy.
                        currPerson = new Person() { Names = null, Gid = new Gid(item, null), Us = Person.UsEnum.E };
                        req.Container.Persons.Add(currPerson);
                        currPerson.Names = new List<Name>();
                        foreach (var e in names)
                        {
                            if (j == MaxCount)
                            {
                                j = 0;
                                requests.Add(req);
                                req = newRequest();
                                currPerson = new Person() { Names = null, Gid = new Gid(item, null), Us = Person.UsEnum.E };
                                req.Container.Persons.Add(currPerson);
                                currPerson.Names = new List<Name>();
                            }
                            currPerson.Names.Add(new Name() { Id = e, Us = Name.UsEnum.D });
                            j++;
                        }
                        if (j > 0) requests.Add(req);
                    }
                }

                if (deleteGenders.ContainsKey(item))
                {
                    var genders = deleteGenders[item];
                    if (genders != null && genders.Count > 0)
                    {
                        int j = 0;
                        var req = newRequest();
                        // Genders are batched the same way, with only the Genders list set.
                        currPerson = new Person() { Genders = null, Gid = new Gid(item, null), Us = Person.UsEnum.E };
                        req.Container.Persons.Add(currPerson);
                        currPerson.Genders = new List<Gender>();

                        foreach (var e in genders)
                        {
                            if (j == MaxCount)
                            {
                                j = 0;
                                requests.Add(req);
                                req = newRequest();
                                currPerson = new Person() { Genders = null, Gid = new Gid(item, null), Us = Person.UsEnum.E };
                                req.Container.Persons.Add(currPerson);
                                currPerson.Genders = new List<Gender>();
                            }
                            currPerson.Genders.Add(new Gender() { Id = e, Us = Gender.UsEnum.D });
                            j++;
                        }
                        if (j > 0) requests.Add(req);
                    }
                }

                if (deleteRelations.ContainsKey(item))
                {
                    var rel = deleteRelations[item];
                    if (rel != null && rel.Count > 0)
                    {
                        int j = 0;
                        var req = newRequest();
                        // Relation deletes are keyed by target gid and relation type. Each tuple
                        // is rebuilt as a FamilyRelation marked UsEnum.D.
                        currPerson = new Person() { Family = null, Gid = new Gid(item, null), Us = Person.UsEnum.E };
                        req.Container.Persons.Add(currPerson);
                        currPerson.Family = new List<FamilyRelation>();
                        foreach (var r in rel)
                        {
                            if (j == MaxCount)
                            {
                                j = 0;
                                requests.Add(req);
                                req = newRequest();
                                currPerson = new Person() { Family = null, Gid = new Gid(item, null), Us = Person.UsEnum.E };
                                req.Container.Persons.Add(currPerson);
                                currPerson.Family = new List<FamilyRelation>();
                            }
                            var family = new FamilyRelation() { Tgid = new Gid(r.Item1, null), T = r.Item2, Us = FamilyRelation.UsEnum.D };
                            currPerson.Family.Add(family);
                            j++;
                        }
                        if (j > 0) requests.Add(req);
                    }
                }
            }
            
            // Requests go out in the order they were built. A failed request is logged and the
            // remaining ones are still sent; nothing is retried.
            if(requests.Count > 0)
                foreach (var request in requests)
                {
                    var response = new UpdateContainerProvider(request).SendRequest();
                    if (response == null)
                    {
                        // A fresh Guid prefixes both log lines so a request can be matched with
                        // its missing response in the log.
                        Guid id = Guid.NewGuid();
                        SyncLog.AddLogEntry(string.Concat(id.ToString(), " Error updating person items request * :", request?.ToJson() ?? String.Empty));
                        SyncLog.AddLogEntry(string.Concat(id.ToString(), " Error updating person items response* : Empty responsePersons"));
                    }
                    else if ((response.UpdatePersonsResponse?.Errors?.Any() ?? false) || (response.Errors?.Any() ?? false))
                    {
                        // Errors reported either in the nested UpdatePersonsResponse or at the top
                        // level of the response count as a failure.
                        Guid id = Guid.NewGuid();
                        SyncLog.AddLogEntry(string.Concat(id.ToString(), " Error updating person items request : ", request?.ToJson() ?? String.Empty));
                        SyncLog.AddLogEntry(string.Concat(id.ToString(), " Error updating person items response: ", response.ToJson() ?? String.Empty));
                    }
                }
        }

        /// <summary>
        /// Returns the ids of the items to delete. A null or empty list gives an empty set. If
        /// items share an id, that id appears only once.
        /// </summary>
        private HashSet<string> GetItemsToDelete<T>(List<T> items, DateTime startupdate, DateTime endupdate, Func<string, bool> canDelItem) where T:AttributeBase
        {
            var list = new HashSet<string>();
            if (items?.Count > 0)
            {
                foreach (var a in items)
                {
                    // Because of the && operators, canDelItem runs only for items whose dates fall
                    // inside the window. An item created before startupdate, or last modified
                    // after endupdate, is skipped.
                    if (a.Cd >= startupdate && a.Md <= endupdate && canDelItem(a.Id) && !list.Contains(a.Id))
                        list.Add(a.Id);
                }
            }
            return list;
        }

        /// <summary>
        /// Works like GetItemsToDelete, but the predicate receives the whole relation and each
        /// result is identified by the target gid value together with the relation type.
        /// </summary>
        private HashSet<Tuple<string, FamilyRelation.TEnum>> GetFamilyRelationsToDelete(List<FamilyRelation> items, DateTime startupdate, DateTime endupdate, Func<FamilyRelation, bool> canDelItem)
        {
            var list = new HashSet<Tuple<string, FamilyRelation.TEnum>>();
            if (items?.Count > 0)
            {
                foreach (var a in items)
                {
                    if (a.Cd >= startupdate && a.Md <= endupdate && canDelItem(a))
                    {
                        // Tuple equality compares both components, so two relations with the same
                        // target and type become one entry, while the same target with a different
                        // type stays separate.
                        var tuple = new Tuple<string, FamilyRelation.TEnum>(a.Tgid.V, a.T);
                        if(!list.Contains(tuple))
                            list.Add(tuple);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns 1, 2, 4 or 16 for BIRTH, ADOPT, STEP and FOSTER. Both a missing value and any
        /// other type give 8.
        /// </summary>
        private int GetRoleAmt(FamilyRelation.TEnum? amtType)
        {
            if (!amtType.HasValue)
                return 8;

            if (amtType.HasValue)
            {
                switch (amtType.Value)
                {
                    case FamilyRelation.TEnum.BIRTH: return 1;
                    case FamilyRelation.TEnum.ADOPT: return 2;
                    case FamilyRelation.TEnum.STEP: return 4;
                    case FamilyRelation.TEnum.FOSTER: return 16;
                }
            }
            return 8;
        }
    }
}
