/*
 * Reads, converts and deletes the sync-database rows that pair FtmID values with AmtID values for
 * people, facts, relationships, citations, artifacts and settings. Most public methods first call
 * IsSyncDataBaseExists and return an empty, null or false result when it fails. Lookups take
 * provider rows from this.dataProvider and turn them into Data.* objects. Deletions cascade:
 * DeleteMappings walks a project and calls DeletePerson, DeleteCitation, DeleteArtifact and
 * similar methods, and each removes notes and references before the owning row. The
 * Improve/Disable methods create and drop temporary indexes, so they are called in pairs.
 */
using FTM.Data.DF.Sync.DataObjects;
using FTM.Data.NextDB;
using FTM.Shared;
using FTM.Sync.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FTM.Sync.Manager
{
  public partial class SyncManager : IDisposable
  {
    /// <summary>
    /// Resolves the citation row by AmtId and hands it to the other overload, which returns without
    /// work if the lookup gives null.
    /// </summary>
    public void DeleteCitation(string amtId)
    {
      if (!this.IsSyncDataBaseExists())
        return;
      Citation entry = this.dataProvider.SyncCitationProvider.GetCitation(amtId);
      this.DeleteCitation(entry);
    }

    public void DeleteCitation(Citation entry)
    {
      if (!this.IsSyncDataBaseExists() || entry == null)
        return;
      long result;
      // Notes are removed only when FtmID parses as a long. A null or non-numeric FtmID skips this
      // step, but the references and the citation row are still deleted.
      if (entry.FtmID != null && long.TryParse(entry.FtmID, out result))
        this.dataProvider.SyncNoteProvider.DeleteNoteBy(result, 3, false);
      // Citation and artifact references owned by this citation are cleared before the citation
      // row, so no reference row is left pointing at a removed citation.
      this.dataProvider.SyncCitationReferenceProvider.DeleteByCitationIdAndPersonId(entry.CitationID, entry.OwnerID);
      this.dataProvider.SyncArtifactReferenceProvider.DeleteByPersonAndOwnerOfType(entry.OwnerID, entry.CitationID, (int) DataSourceType.Citation);
      this.dataProvider.SyncCitationProvider.DeleteCitationByAmtId(entry.AmtID);
    }

    public List<FTM.Data.DF.Sync.DataObjects.Person> GetPeople()
    {
      // Returns an empty list rather than null when the database is absent, so callers can
      // enumerate the result directly.
      return !this.IsSyncDataBaseExists() ? new List<FTM.Data.DF.Sync.DataObjects.Person>() : this.dataProvider.SyncPersonProvider.GetAllPersons();
    }

    public Data.Person GetPerson(long personId)
    {
      if (!this.IsSyncDataBaseExists())
        return null;
      // Item1 holds the AmtId and Item2 the FamilySearchStored value. A null tuple means no
      // mapping, and the method then returns null.
      Tuple<string, string> dataPerson = this.dataProvider.SyncPersonProvider.GetDataPerson(personId);
      return dataPerson != null ? new Data.Person()
      {
        Id = personId.ToString(),
        AmtId = dataPerson.Item1,
        FamilySearchStored = dataPerson.Item2,
        Note = null
      } : null;
    }

    /// <summary>
    /// Has no database check of its own and returns an empty list whenever GetFtmRelationships
    /// yields null. Every relationship is marked Public. Role is a direct integer cast of Type, so
    /// the two enums must keep matching numbers. Source and Target are the numeric person ids as
    /// strings: PersonID 12 and OtherID 40 give "12" and "40".
    /// </summary>
    public List<Data.Relationship> GetRelationships(long personId)
    {
      List<Data.Relationship> relationshipList = new List<Data.Relationship>();
      List<FTM.Data.DF.Sync.DataObjects.Relationship> ftmRelationships = this.GetFtmRelationships(personId);
      if (ftmRelationships != null)
      {
        foreach (FTM.Data.DF.Sync.DataObjects.Relationship relationship in ftmRelationships)
        {
          Data.Relationship syncRelationship = new Data.Relationship();
          syncRelationship.Id = relationship.ID.ToString();
          syncRelationship.AmtId = relationship.AmtID;
          syncRelationship.ClientId = relationship.FtmID;
          syncRelationship.Nature = Data.RelationshipNature.Public;
          syncRelationship.Role = (Data.Role) relationship.Type;
          syncRelationship.Source = relationship.PersonID.ToString();
          syncRelationship.Target = relationship.OtherID.ToString();
          relationshipList.Add(syncRelationship);
        }
      }
      return relationshipList;
    }

    /// <summary>
    /// Creates a temporary person-id index in the relationship store.
    /// DisablePerformanceOfGetRelationships drops it, so the two calls belong together.
    /// </summary>
    public void ImprovePerformanceOfGetRelationships()
    {
      if (!this.IsSyncDataBaseExists())
        return;
      this.dataProvider.SyncRelationshipProvider.CreateTemporaryIndexForPersonId();
    }

    public void DisablePerformanceOfGetRelationships()
    {
      if (!this.IsSyncDataBaseExists())
        return;
      this.dataProvider.SyncRelationshipProvider.DeleteTemporaryIndexForPersonId();
    }

    /// <summary>
    /// Returns all reference rows for one AmtId, grouped into Data.ArtifactReference entries by
    /// BuildArtifactReferences.
    /// </summary>
    public List<Data.ArtifactReference> GetArtifactReferences(string amtId)
    {
      if (!this.IsSyncDataBaseExists())
        return new List<Data.ArtifactReference>();
      List<FTM.Data.DF.Sync.DataObjects.ArtifactReference> references = this.dataProvider.SyncArtifactReferenceProvider.GetArtifactReferencesByAmtId(amtId);
      return this.BuildArtifactReferences(references);
    }

    /// <summary>
    /// Same as the single-argument overload, but the provider also narrows the rows by person id.
    /// </summary>
    public List<Data.ArtifactReference> GetArtifactReferences(string amtId, long personId)
    {
      if (!this.IsSyncDataBaseExists())
        return new List<Data.ArtifactReference>();
      List<FTM.Data.DF.Sync.DataObjects.ArtifactReference> references = this.dataProvider.SyncArtifactReferenceProvider.GetArtifactReferencesByAmtIdAndPersonId(amtId, personId);
      return this.BuildArtifactReferences(references);
    }

    public int GetArtifactReferencesCount(string amtId)
    {
      // Counts the raw provider rows, including types that BuildArtifactReferences drops. The
      // result can therefore differ from the length of the list GetArtifactReferences returns.
      return !this.IsSyncDataBaseExists() ? 0 : this.dataProvider.SyncArtifactReferenceProvider.GetArtifactReferencesByAmtId(amtId).Count;
    }

    public List<Data.ArtifactReference> GetMediaReferences(long personId)
    {
      if (!this.IsSyncDataBaseExists())
        return new List<Data.ArtifactReference>();
      List<FTM.Data.DF.Sync.DataObjects.ArtifactReference> references = this.dataProvider.SyncArtifactReferenceProvider.GetArtifactReferencesByPersonId(personId);
      return this.BuildArtifactReferences(references);
    }

    /// <summary>
    /// Narrows the rows by FtmId, owner id and owner type. The ownerType values are compared by the
    /// provider, so they must use the same integers as DataSourceType.
    /// </summary>
    public List<Data.ArtifactReference> GetMediaReferences(
      string ftmClientId,
      long ownerId,
      int ownerType)
    {
      if (!this.IsSyncDataBaseExists())
        return new List<Data.ArtifactReference>();
      List<FTM.Data.DF.Sync.DataObjects.ArtifactReference> references = this.dataProvider.SyncArtifactReferenceProvider.GetArtifactReferencesByFtmIdAndOwnerIdOfType(ftmClientId, ownerId, ownerType);
      return this.BuildArtifactReferences(references);
    }

    public bool ExistsMediaReferenceMapping(
      string amtId,
      string ftmClientId,
      long ownerId,
      int ownerType)
    {
      // Returns false both when the database is absent and when no matching row exists.
      return this.IsSyncDataBaseExists() && this.dataProvider.SyncArtifactReferenceProvider.Exists(amtId, ftmClientId, ownerId, ownerType);
    }

    /// <summary>
    /// Groups the raw rows by AmtId, producing one entry per AmtId. It makes three passes, for
    /// Citation, Fact and Person rows, and drops rows of any other type. The first row seen for an
    /// AmtId creates the entry. For example, rows (A, Citation, FtmId 7) and (A, Fact, FtmId 9)
    /// give one entry with Id and ClientId set to "7", holding one citation reference and one fact
    /// reference.
    /// </summary>
    private List<Data.ArtifactReference> BuildArtifactReferences(
      IEnumerable<FTM.Data.DF.Sync.DataObjects.ArtifactReference> references)
    {
      if (!this.IsSyncDataBaseExists())
        return new List<Data.ArtifactReference>();
      Dictionary<string, Data.ArtifactReference> dictionary = new Dictionary<string, Data.ArtifactReference>();
      // A null input yields an empty list instead of an exception.
      if (references == null)
        return dictionary.Values.ToList();
      // The citation pass runs first and is the only one that sets Id. An entry created later by a
      // fact or person row has no Id.
      foreach (FTM.Data.DF.Sync.DataObjects.ArtifactReference reference in references.Where(r => r.Type == (int) DataSourceType.Citation))
      {
        Data.ArtifactReference artifactReference;
        if (!dictionary.TryGetValue(reference.AmtId, out artifactReference))
        {
          artifactReference = new Data.ArtifactReference()
          {
            Id = reference.FtmId,
            AmtId = reference.AmtId,
            ClientId = reference.FtmId
          };
          dictionary.Add(reference.AmtId, artifactReference);
        }
        // Looks up the citation AmtIds by the reference's OwnerId and takes the first. When none
        // are found, it falls back to the artifact's own AmtId.
        List<string> amtIds = this.dataProvider.SyncCitationProvider.GetAmtIds(reference.OwnerId);
        string citationAmtId = amtIds == null ? null : amtIds.FirstOrDefault();
        artifactReference.AddCitationReference(new Data.CitationReference()
        {
          Id = reference.FtmId,
          AmtId = citationAmtId ?? reference.AmtId,
          CitationId = reference.OwnerId.ToString(),
          ClientId = reference.FtmId
        });
      }
      // Adds fact links to existing entries or creates new ones. Entries created here get AmtId
      // and ClientId but no Id.
      foreach (FTM.Data.DF.Sync.DataObjects.ArtifactReference reference in references.Where(r => r.Type == (int) DataSourceType.Fact))
      {
        Data.ArtifactReference artifactReference;
        if (!dictionary.TryGetValue(reference.AmtId, out artifactReference))
        {
          artifactReference = new Data.ArtifactReference();
          artifactReference.AmtId = reference.AmtId;
          artifactReference.ClientId = reference.FtmId;
          dictionary.Add(reference.AmtId, artifactReference);
        }
        // The fact AmtId is looked up by the reference's FtmId, while the citation and person
        // passes look up by OwnerId. A null result falls back to the artifact AmtId.
        string factAmtId = this.dataProvider.SyncFactProvider.GetFactAmtId(reference.FtmId);
        artifactReference.AddFactReference(new Data.FactReference()
        {
          Id = reference.FtmId,
          AmtId = factAmtId ?? reference.AmtId,
          FactId = reference.OwnerId.ToString(),
          ClientId = reference.FtmId
        });
      }
      // Adds person links. Each PersonReference gets the owning person's numeric id as Id, and the
      // person's AmtId, falling back to the artifact AmtId.
      foreach (FTM.Data.DF.Sync.DataObjects.ArtifactReference reference in references.Where(r => r.Type == (int) DataSourceType.Person))
      {
        Data.ArtifactReference artifactReference;
        if (!dictionary.TryGetValue(reference.AmtId, out artifactReference))
        {
          artifactReference = new Data.ArtifactReference()
          {
            AmtId = reference.AmtId,
            ClientId = reference.FtmId
          };
          dictionary.Add(reference.AmtId, artifactReference);
        }
        string personAmtId = this.dataProvider.SyncPersonProvider.GetPersonAmtId(reference.OwnerId);
        artifactReference.AddPersonReference(new Data.PersonReference()
        {
          AmtId = personAmtId ?? reference.AmtId,
          Id = reference.OwnerId.ToString(),
          ClientId = reference.FtmId
        });
      }
      return dictionary.Values.ToList();
    }

    public string GetMediaFtmId(string amtId)
    {
      // Converts both an absent database and a missing mapping to an empty string.
      // GetArtifactFtmIdByAmtId, by contrast, passes the provider's result through as is.
      return !this.IsSyncDataBaseExists() ? string.Empty : this.dataProvider.SyncArtifactProvider.GetItemFtmId(amtId) ?? string.Empty;
    }

    /// <summary>
    /// Returns an empty list when the database is absent or GetFtmFacts gives null.
    /// </summary>
    public List<Data.Fact> GetFacts(long ownerId)
    {
      List<Data.Fact> factsList = new List<Data.Fact>();
      if (!this.IsSyncDataBaseExists())
        return factsList;
      List<FTM.Data.DF.Sync.DataObjects.Fact> ftmFacts = this.GetFtmFacts(ownerId);
      if (ftmFacts != null)
        this.DfFact2SyncFact(ftmFacts, factsList);
      return factsList;
    }

    /// <summary>
    /// Pairs with DisablePerformanceOfGetFacts: one creates the temporary owner-id index on the
    /// fact store and the other drops it.
    /// </summary>
    public void ImprovePerformanceOfGetFacts()
    {
      if (!this.IsSyncDataBaseExists())
        return;
      this.dataProvider.SyncFactProvider.CreateTemporaryIndexForOwnerId();
    }

    public void DisablePerformanceOfGetFacts()
    {
      if (!this.IsSyncDataBaseExists())
        return;
      this.dataProvider.SyncFactProvider.DeleteTemporaryIndexForOwnerId();
    }

    /// <summary>
    /// Async twin of GetFacts, with the same empty-list results.
    /// </summary>
    public async Task<List<Data.Fact>> GetFactsAsync(long ownerId)
    {
      List<Data.Fact> factsList = new List<Data.Fact>();
      if (!this.IsSyncDataBaseExists())
        return factsList;
      List<FTM.Data.DF.Sync.DataObjects.Fact> facts = await this.GetFtmFactsAsync(ownerId);
      if (facts != null)
        this.DfFact2SyncFact(facts, factsList);
      return factsList;
    }

    /// <summary>
    /// Appends to the caller's list rather than building a new one. Both Id and ClientId take the
    /// fact's FtmID.
    /// </summary>
    private void DfFact2SyncFact(List<FTM.Data.DF.Sync.DataObjects.Fact> facts, List<Data.Fact> factsList)
    {
      foreach (FTM.Data.DF.Sync.DataObjects.Fact fact in facts)
        factsList.Add(new Data.Fact()
        {
          Id = fact.FtmID,
          AmtId = fact.AmtID,
          ClientId = fact.FtmID
        });
    }

    public List<string> GetFactsDeleted(long ownerId)
    {
      // Returns null, not an empty list, when the database is absent, so callers must check for
      // null.
      return !this.IsSyncDataBaseExists() ? null : this.dataProvider.SyncFactDeleteProvider.GetAmtIdByOwner(ownerId);
    }

    public async Task<List<string>> GetFactsDeletedAsync(long ownerId)
    {
      // Async twin of GetFactsDeleted, which also returns null without a database.
      return this.IsSyncDataBaseExists() ? await this.dataProvider.SyncFactDeleteProvider.GetAmtIdByOwnerAsync(ownerId) : null;
    }

    public List<Data.Artifact> GetArtifacts()
    {
      List<Data.Artifact> artifacts = new List<Data.Artifact>();
      if (!this.IsSyncDataBaseExists())
        return artifacts;
      // Copies every stored artifact. Size is turned into a string and the date goes through
      // Data.Date.Parse. AmtHeight and AmtWidth are not copied here, unlike in GetArtifactByAmtId.
      foreach (FTM.Data.DF.Sync.DataObjects.Artifact dfArtifact in this.dataProvider.SyncArtifactProvider.GetAllArtifacts())
      {
        Data.Artifact artifact = new Data.Artifact();
        artifact.AmtId = dfArtifact.AmtId;
        artifact.ClientId = dfArtifact.FtmId;
        artifact.Size = dfArtifact.Size.ToString();
        artifact.Wid = dfArtifact.FtmWid;
        artifact.Name = dfArtifact.FtmFileCaption;
        artifact.Description = dfArtifact.FtmFileDescription;
        artifact.Date = Data.Date.Parse(dfArtifact.FtmFileDate);
        artifacts.Add(artifact);
      }
      return artifacts;
    }

    /// <summary>
    /// Returns null when the database is absent or no row matches. Otherwise it returns the same
    /// fields as GetArtifacts plus AmtHeight and AmtWidth.
    /// </summary>
    public Data.Artifact GetArtifactByAmtId(string amtMediaId)
    {
      Data.Artifact artifact = null;
      if (this.IsSyncDataBaseExists())
      {
        FTM.Data.DF.Sync.DataObjects.Artifact dfArtifact = this.dataProvider.SyncArtifactProvider.GetArtifactsByAmtID(amtMediaId);
        if (dfArtifact != null)
          return new Data.Artifact()
          {
            AmtId = dfArtifact.AmtId,
            ClientId = dfArtifact.FtmId,
            Size = dfArtifact.Size.ToString(),
            Wid = dfArtifact.FtmWid,
            Name = dfArtifact.FtmFileCaption,
            Description = dfArtifact.FtmFileDescription,
            Date = Data.Date.Parse(dfArtifact.FtmFileDate),
            AmtHeight = dfArtifact.AmtHeight,
            AmtWidth = dfArtifact.AmtWidth
          };
      }
      return artifact;
    }

    public bool UpdateArtifactFtmId(string currentFtmId, string newFtmId)
    {
      // Returns false without a database. Otherwise it returns the provider's own success flag.
      return this.IsSyncDataBaseExists() && this.dataProvider.SyncArtifactProvider.UpdateArtifactFtmId(currentFtmId, newFtmId);
    }

    public string GetArtifactAmtIdByFtmId(string ftmId)
    {
      // Gives an empty string only when the database is absent. A missing mapping returns whatever
      // the provider returns.
      return !this.IsSyncDataBaseExists() ? string.Empty : this.dataProvider.SyncArtifactProvider.GetItemAmtId(ftmId);
    }

    public string GetArtifactFtmIdByAmtId(string amtId)
    {
      return !this.IsSyncDataBaseExists() ? string.Empty : this.dataProvider.SyncArtifactProvider.GetItemFtmId(amtId);
    }

    public long? GetArtifactWatermarkIDByFtmID(string ftmID)
    {
      // new long?() is null, so callers get null when the database is absent.
      return !this.IsSyncDataBaseExists() ? new long?() : this.dataProvider.SyncArtifactProvider.GetArtifactWatermarkIDByFtmID(ftmID);
    }

    /// <summary>
    /// Resolves the FtmId first. With no mapping it returns early, leaving any reference rows for
    /// this AmtId in place. Notes are removed only for a numeric FtmId. The references go before
    /// the artifact row.
    /// </summary>
    public void DeleteArtifact(string amtId)
    {
      if (!this.IsSyncDataBaseExists())
        return;
      string ftmId = this.dataProvider.SyncArtifactProvider.GetItemFtmId(amtId);
      if (ftmId == null)
        return;
      long result;
      if (long.TryParse(ftmId, out result))
        this.dataProvider.SyncNoteProvider.DeleteNoteBy(result, (int) Data.NoteOwnerType.Media, false);
      this.dataProvider.SyncArtifactReferenceProvider.DeleteByAmtId(amtId);
      this.dataProvider.SyncArtifactProvider.DeleteArtifact(amtId);
    }

    /// <summary>
    /// Removes only the references linking this artifact to one owner. The int value of ownerType
    /// is what the provider matches on.
    /// </summary>
    public void DeleteArtifactReferences(
      string amtId,
      long ownerId,
      SyncManager.OwnerType ownerType)
    {
      if (!this.IsSyncDataBaseExists())
        return;
      this.dataProvider.SyncArtifactReferenceProvider.DeleteByAmtIdAndOwnerOfType(amtId, ownerId, (int) ownerType);
    }

    /// <summary>
    /// Removes every reference row for the artifact but keeps the artifact row itself.
    /// </summary>
    public void DeleteArtifactReferences(string amtId)
    {
      if (!this.IsSyncDataBaseExists())
        return;
      this.dataProvider.SyncArtifactReferenceProvider.DeleteByAmtId(amtId);
    }

    public List<MediaTag> GetMediaTagListByPerson(string amtPersonId)
    {
      // Returns null, not an empty list, when the database is absent.
      return !this.IsSyncDataBaseExists() ? null : this.dataProvider.SyncMediaTagProvider.GetMediaTagsByPersonAmtId(amtPersonId);
    }

    /// <summary>
    /// Starts from a default FtmSyncSetting and fills fields by setting name. Unknown names are
    /// ignored, and a repeated name overwrites the earlier value. Boolean fields become true only
    /// for the exact string "1".
    /// </summary>
    public FtmSyncSetting GetSettings()
    {
      FtmSyncSetting ftmSyncSetting = new FtmSyncSetting();
      if (!this.IsSyncDataBaseExists())
        return ftmSyncSetting;
      try
      {
        // Any exception inside this block is swallowed. Values read before the failure stay set,
        // and the rest keep their defaults.
        if (this.dataProvider != null && this.dataProvider.IsDatabaseSyncTablesExist())
        {
          List<Setting> settings = this.dataProvider.SyncSettingsProvider.GetSettings();
          // The null-conditional makes a null list compare as false, so a null list is skipped
          // like an empty one.
          if (settings?.Count > 0)
          {
            foreach (Setting setting in settings)
            {
              if (setting.Name == "AutoUpdate")
                ftmSyncSetting.AutoUpdate = setting.StringValue == "1";
              else if (setting.Name == "IncludePrivateFacts")
                ftmSyncSetting.IncludePrivateFacts = setting.StringValue == "1";
              else if (setting.Name == "IncludePrivateNotes")
                ftmSyncSetting.IncludePrivateNotes = setting.StringValue == "1";
              else if (setting.Name == "IsRunningInPortableMode")
                ftmSyncSetting.IsRunningInPortableMode = setting.StringValue == "1";
              else if (setting.Name == "WasMigratedFrom2012")
                ftmSyncSetting.WasMigratedFrom2012 = setting.StringValue == "1";
              else if (setting.Name == "CustomMachineName")
                ftmSyncSetting.CustomMachineName = setting.StringValue;
              else if (setting.Name == "LastFtmFilePath")
                ftmSyncSetting.LastFtmFilePath = setting.StringValue;
              else if (setting.Name == "LastOpenedOnMachine")
                ftmSyncSetting.LastOpenedOnMachine = setting.StringValue;
              else if (setting.Name == "TemporaryImageMediaID")
                ftmSyncSetting.TemporaryImageMediaID = setting.StringValue;
              else if (setting.Name == "StartUpdateByAncServerTime")
                ftmSyncSetting.StartUpdateByAncServerTime = setting.StringValue;
              else if (setting.Name == "CrashUpdateByAncServerTime")
                ftmSyncSetting.CrashUpdateByAncServerTime = setting.StringValue;
              else if (setting.Name == "FTMSyncID")
                ftmSyncSetting.FTMSyncID = setting.StringValue;
              else if (setting.Name == "SyncErrorLogID")
                ftmSyncSetting.SyncErrorLogID = setting.StringValue;
            }
          }
        }
      }
      catch
      {
      }
      return ftmSyncSetting;
    }

    public void SetSetting(FtmSyncSetting ftmSettings)
    {
      if (!this.IsSyncDataBaseExists())
        return;
      // Writes all thirteen settings on every call, with booleans stored as "1" or "0" and strings
      // passed through unchanged. The names must match the ones GetSettings compares against, or a
      // value will not round-trip.
      List<Setting> settingList = new List<Setting>()
      {
        new Setting()
        {
          Name = "AutoUpdate",
          StringValue = ftmSettings.AutoUpdate ? "1" : "0"
        },
        new Setting()
        {
          Name = "IncludePrivateFacts",
          StringValue = ftmSettings.IncludePrivateFacts ? "1" : "0"
        },
        new Setting()
        {
          Name = "IncludePrivateNotes",
          StringValue = ftmSettings.IncludePrivateNotes ? "1" : "0"
        },
        new Setting()
        {
          Name = "WasMigratedFrom2012",
          StringValue = ftmSettings.WasMigratedFrom2012 ? "1" : "0"
        },
        new Setting()
        {
          Name = "IsRunningInPortableMode",
          StringValue = ftmSettings.IsRunningInPortableMode ? "1" : "0"
        },
        new Setting()
        {
          Name = "CustomMachineName",
          StringValue = ftmSettings.CustomMachineName
        },
        new Setting()
        {
          Name = "LastFtmFilePath",
          StringValue = ftmSettings.LastFtmFilePath
        },
        new Setting()
        {
          Name = "LastOpenedOnMachine",
          StringValue = ftmSettings.LastOpenedOnMachine
        },
        new Setting()
        {
          Name = "TemporaryImageMediaID",
          StringValue = ftmSettings.TemporaryImageMediaID
        },
        new Setting()
        {
          Name = "StartUpdateByAncServerTime",
          StringValue = ftmSettings.StartUpdateByAncServerTime
        },
        new Setting()
        {
          Name = "CrashUpdateByAncServerTime",
          StringValue = ftmSettings.CrashUpdateByAncServerTime
        },
        new Setting()
        {
          Name = "FTMSyncID",
          StringValue = ftmSettings.FTMSyncID
        },
        new Setting()
        {
          Name = "SyncErrorLogID",
          StringValue = ftmSettings.SyncErrorLogID
        }
      };
      this.dataProvider.SyncSettingsProvider.SetSettings(settingList);
    }

    /// <summary>
    /// Walks the whole project and removes the mapping rows for everything marked Delete, and for
    /// some private items. A deleted person is removed whole; for any other person, only the
    /// flagged sub-objects go. Sources, artifacts, repositories and crop rectangles are handled
    /// after all people.
    /// </summary>
    public void DeleteMappings(Data.Project projectData, bool isFromFtm = false)
    {
      if (!this.IsSyncDataBaseExists())
        return;
      // When called with isFromFtm, every fact-delete record is cleared first, whatever the
      // project contains.
      if (isFromFtm)
        this.dataProvider.SyncFactDeleteProvider.DeleteAll();
      foreach (Data.Person person in projectData.People)
      {
        if (person.Operation == Data.OperationType.Delete)
        {
          this.DeletePerson(person.AmtId);
        }
        else
        {
          if (person.Note != null && person.Note.Operation == Data.OperationType.Delete)
            this.dataProvider.SyncNoteProvider.DeleteNoteByAmtId(person.Note.AmtId);
          foreach (Data.Fact fact in person.Facts)
          {
            // Private facts are removed just like deleted ones. The owner id comes from person.Id,
            // and a non-numeric Id skips the fact silently.
            if (fact.Operation == Data.OperationType.Delete || fact.IsPrivate)
            {
              long result;
              if (long.TryParse(person.Id, out result))
                this.DeleteFact(fact.AmtId, result, false);
            }
          }
          foreach (Data.Relationship relationship in person.Relationships)
          {
            if (relationship.Operation == Data.OperationType.Delete)
              this.DeleteRelationship(relationship.AmtId, relationship.ClientId);
          }
          foreach (Data.Citation citation in person.Citations)
          {
            // A deleted or private citation is removed whole. Otherwise only its references marked
            // Delete are removed.
            if (citation.Operation == Data.OperationType.Delete || citation.IsPrivate)
              this.DeleteCitation(citation.AmtId);
            else if (citation.References != null)
            {
              foreach (Data.CitationReference reference in citation.References)
              {
                if (reference.Operation == Data.OperationType.Delete)
                  this.DeleteCitationReference(reference.AmtId);
              }
            }
          }
          // Each deleted fact, citation or person link of an artifact removes the matching
          // reference row. Links whose id does not parse as a long are skipped.
          foreach (Data.ArtifactReference artifact in person.Artifacts)
          {
            foreach (Data.FactReference factReference in artifact.FactReferences)
            {
              long result;
              if (factReference.Operation == Data.OperationType.Delete && long.TryParse(factReference.FactId, out result))
                this.DeleteArtifactReferences(artifact.AmtId, result, SyncManager.OwnerType.Fact);
            }
            foreach (Data.CitationReference citationReference in artifact.CitationReferences)
            {
              long result;
              if (citationReference.Operation == Data.OperationType.Delete && long.TryParse(citationReference.CitationId, out result))
                this.DeleteArtifactReferences(artifact.AmtId, result, SyncManager.OwnerType.Citation);
            }
            foreach (Data.PersonReference personReference in artifact.PersonReferences)
            {
              long result;
              if (personReference.Operation == Data.OperationType.Delete && long.TryParse(personReference.Id, out result))
                this.DeleteArtifactReferences(artifact.AmtId, result, SyncManager.OwnerType.Person);
            }
          }
        }
      }
      foreach (Data.Source source in projectData.Sources)
      {
        // Private sources and repositories are removed just like deleted ones. Artifacts are
        // removed only when marked Delete.
        if (source.Operation == Data.OperationType.Delete || source.IsPrivate)
          this.DeleteSource(source.AmtId);
      }
      foreach (Data.Artifact artifact in projectData.Artifacts)
      {
        if (artifact.Operation == Data.OperationType.Delete)
          this.DeleteArtifact(artifact.AmtId);
      }
      foreach (Data.Repository repository in projectData.Repositories)
      {
        if (repository.Operation == Data.OperationType.Delete || repository.IsPrivate)
          this.DeleteRepository(repository.AmtId);
      }
      foreach (Data.CropRect cropRect in projectData.CropRects)
      {
        // Null entries in CropRects are skipped rather than dereferenced.
        if (cropRect != null && cropRect.Operation == Data.OperationType.Delete)
          this.DeleteCrop(cropRect.AmtId, cropRect.AmtPreferredMediaId);
      }
    }

    public void DeletePerson(string amtId)
    {
      if (!this.IsSyncDataBaseExists())
        return;
      // A result of 0 means there is no mapping for this AmtId, and then nothing is deleted.
      long personId = this.dataProvider.SyncPersonProvider.GetPersonFtmId(amtId);
      if (personId == 0L)
        return;
      List<FTM.Data.DF.Sync.DataObjects.Fact> ftmFacts = this.GetFtmFacts(personId);
      if (ftmFacts != null)
      {
        // Each fact goes through DeleteFact one at a time, so its own dependent rows are removed
        // along with it.
        foreach (FTM.Data.DF.Sync.DataObjects.Fact entry in ftmFacts)
          this.DeleteFact(entry);
      }
      this.dataProvider.SyncWeblinkProvider.DeleteItemsByOwner(personId);
      // Passing the same id for both arguments collects the relationships where this person is on
      // either side.
      List<FTM.Data.DF.Sync.DataObjects.Relationship> relationships = this.dataProvider.SyncRelationshipProvider.GetRelationshipsByPersonIdOrOtherId(personId, personId);
      if (relationships != null)
      {
        foreach (FTM.Data.DF.Sync.DataObjects.Relationship relationship in relationships)
          this.DeleteRelationship(relationship.AmtID, relationship.FtmID);
      }
      // Notes are deleted twice, once with each value of the final flag, so both kinds tied to the
      // person go.
      this.dataProvider.SyncNoteProvider.DeleteNoteBy(personId, (int) Data.NoteOwnerType.Person, false);
      this.dataProvider.SyncNoteProvider.DeleteNoteBy(personId, (int) Data.NoteOwnerType.Person, true);
      List<Citation> citationsByPerson = this.GetCitationsByPerson(personId);
      if (citationsByPerson != null)
      {
        foreach (Citation entry in citationsByPerson)
          this.DeleteCitation(entry);
      }
      // The person row is deleted last, after facts, weblinks, relationships, notes, citations,
      // artifact references and fact-delete records.
      this.dataProvider.SyncArtifactReferenceProvider.DeleteByPersonFtmId(personId);
      this.dataProvider.SyncFactDeleteProvider.DeleteItemsByOwner(personId);
      this.dataProvider.SyncPersonProvider.DeletePerson(personId);
    }

    /// <summary>
    /// For each relationship of the person, reads the target AmtId from the relationship AmtId. If
    /// that target is neither in the project nor already in newRefPeople, a self-closing Add
    /// placeholder is built for it. Only targets found in the FTM database are added to
    /// newRefPeople; missing ones are only logged, so a later call can log them again.
    /// </summary>
    public void FindMissingPersonSubObjects(
      Data.Project project,
      IFtmDatabaseNext ftmDatabase,
      Data.Person person,
      ref Dictionary<string, Data.Person> newRefPeople)
    {
      // Self-closing people are skipped. Placeholders built here are self-closing, so they are
      // never expanded in turn.
      if (person == null || person.IsSelfClosing)
        return;
      foreach (Data.Relationship relationship in person.Relationships)
      {
        Data.RelationshipComposite relationshipComposite = new Data.RelationshipComposite();
        relationshipComposite.ParseAmtRelationship(relationship.AmtId);
        if (!string.IsNullOrEmpty(relationshipComposite.Target))
        {
          Data.Person targetPerson = project.People.Where(p => p.AmtId == relationshipComposite.Target).FirstOrDefault();
          if (targetPerson == null && !newRefPeople.ContainsKey(relationshipComposite.Target))
          {
            targetPerson = new Data.Person();
            targetPerson.Operation = Data.OperationType.Add;
            targetPerson.IsSelfClosing = true;
            targetPerson.AmtId = relationshipComposite.Target;
            targetPerson.IsMissingInFtm = true;
            // A target counts as present only if its mapped id is positive and DbPersonManager
            // returns a row. The placeholder then takes that id as both Id and ClientId.
            long personFtmId = this.GetPersonFtmId(relationshipComposite.Target);
            if (personFtmId > 0L && ftmDatabase.DbPersonManager.Get((int) personFtmId) != null)
            {
              targetPerson.IsMissingInFtm = false;
              targetPerson.Id = personFtmId.ToString();
              targetPerson.ClientId = targetPerson.Id;
            }
            if (targetPerson.IsMissingInFtm)
              SyncLog.AddLogEntry("Adding missing (not exists in FTM) person(Target) from Relation :" + relationship.AmtId);
            else
              newRefPeople.Add(relationshipComposite.Target, targetPerson);
          }
        }
      }
    }
  }
}
