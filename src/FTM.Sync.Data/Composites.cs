using System;
using System.Collections.Generic;

namespace FTM.Sync.Data
{
    /// <summary>
    /// Relationship ids. Online: "{sourceAmtId}_{targetAmtId}_{(int)role}", the role being the one
    /// the target plays for the source. Local (ClientId): "{sourceId}_{targetId}_{ownerId}", the
    /// owner being the local couple or child record.
    /// </summary>
    public class RelationshipComposite
    {
        public string Source { get; set; }
        public string Target { get; set; }
        public string Id { get; set; }
        public Role Role { get; set; }

        public static string ComposeAmtId(string source, string target, Role role)
        {
            return source + "_" + target + "_" + (int)role;
        }

        public static string ComposeFtmId(string source, string target, string id)
        {
            return source + "_" + target + "_" + id;
        }

        /// <summary>
        /// False (and Role None) when the id is not made of two person ids and a known role code.
        /// </summary>
        public bool ParseAmtRelationship(string amtId)
        {
            Role = Role.None;
            if (!Split(amtId, out var parts) || !int.TryParse(parts[2], out var code) || !Enum.IsDefined(typeof(Role), code))
            {
                return false;
            }
            Role = (Role)code;
            return true;
        }

        public bool ParseFtmRelationship(string clientId)
        {
            if (!Split(clientId, out var parts))
            {
                return false;
            }
            Id = parts[2];
            return true;
        }

        /// <summary>
        /// Other online ids naming the same pair: first the pair seen from the target's side, then
        /// the spellings with a related role. None for an unknown role.
        /// </summary>
        public IEnumerable<string> GetAlternateAmtId()
        {
            switch (Role)
            {
                case Role.Mother:
                case Role.Father:
                case Role.Parent:
                    yield return ComposeAmtId(Target, Source, Role.Child);
                    foreach (var role in new[] { Role.Parent, Role.Mother, Role.Father })
                    {
                        if (role != Role)
                        {
                            yield return ComposeAmtId(Source, Target, role);
                        }
                    }
                    break;
                case Role.Child:
                    yield return ComposeAmtId(Target, Source, Role.Parent);
                    yield return ComposeAmtId(Target, Source, Role.Mother);
                    yield return ComposeAmtId(Target, Source, Role.Father);
                    break;
                case Role.Spouse:
                case Role.Other:
                    var otherRole = Role == Role.Spouse ? Role.Other : Role.Spouse;
                    yield return ComposeAmtId(Target, Source, Role);
                    yield return ComposeAmtId(Source, Target, otherRole);
                    yield return ComposeAmtId(Target, Source, otherRole);
                    break;
            }
        }

        private bool Split(string value, out string[] parts)
        {
            parts = value?.Split('_');
            if (parts == null || parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0 || parts[2].Length == 0)
            {
                Source = Target = Id = null;
                return false;
            }
            Source = parts[0];
            Target = parts[1];
            return true;
        }
    }

    /// <summary>
    /// Local fact id: "{factId}_{ownerPersonId}".
    /// </summary>
    public class FactComposite
    {
        public string Id { get; set; }
        public string Owner { get; set; }

        public static string Compose(string id, string owner)
        {
            return id + "_" + owner;
        }

        /// <summary>
        /// A bare id gives an empty Owner; false when there is no id.
        /// </summary>
        public bool ParseFact(string clientId)
        {
            var parts = clientId?.Split('_', 2) ?? new string[0];
            Id = parts.Length > 0 ? parts[0] : null;
            Owner = parts.Length > 1 ? parts[1] : string.Empty;
            return !string.IsNullOrEmpty(Id);
        }
    }

    /// <summary>
    /// Local citation id: "{citationId}_{ownerPersonId}".
    /// </summary>
    public class CitationComposite
    {
        public string Id { get; set; }
        public string OwnerId { get; set; }

        public static string Compose(string id, string ownerId)
        {
            return id + "_" + ownerId;
        }

        /// <summary>
        /// A bare id gives an empty OwnerId; false when there is no id.
        /// </summary>
        public bool ParseCitation(string clientId)
        {
            var parts = clientId?.Split('_', 2) ?? new string[0];
            Id = parts.Length > 0 ? parts[0] : null;
            OwnerId = parts.Length > 1 ? parts[1] : string.Empty;
            return !string.IsNullOrEmpty(Id);
        }
    }

    /// <summary>
    /// Local citation reference id: "{personId}_{factId}_{citationId}", factId 0 for a reference to
    /// the person only.
    /// </summary>
    public class CitationReferenceComposite
    {
        public string PersonId { get; set; }
        public string FactId { get; set; }
        public string CitationId { get; set; }

        public static string Compose(string personId, string factId, string citationId)
        {
            return personId + "_" + factId + "_" + citationId;
        }

        public bool ParseReference(string clientId)
        {
            var parts = clientId?.Split('_');
            if (parts == null || parts.Length != 3)
            {
                PersonId = FactId = CitationId = null;
                return false;
            }
            PersonId = parts[0];
            FactId = parts[1];
            CitationId = parts[2];
            return true;
        }
    }
}
