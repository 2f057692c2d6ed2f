namespace FTM.Sync.Data
{
    /// <summary>
    /// The change an item carries. The callers use several names for each of four meanings, so the
    /// names of one meaning are aliases of one value.
    /// </summary>
    public enum OperationType
    {
        None = 0,
        Noop = None,
        Nop = None,
        Nothing = None,
        Unknown = None,
        Default = None,
        Unchanged = None,

        Add = 1,
        Added = Add,
        added = Add,
        Create = Add,
        Created = Add,
        New = Add,

        Update = 2,
        Updated = Update,
        updated = Update,
        Edit = Update,
        Change = Update,
        Modify = Update,
        Modified = Update,

        Delete = 3,
        Deleted = Delete,
        deleted = Delete,

        // Media upload: a new item, whose file the uploader stored online, is attached and mapped by the ModifyOnServer pass; an edited one is resent by the AddNew pass.
        ModifyOnServer = Add,
        AddNew = Update,
        DeleteOnServer = Delete
    }

    /// <summary>
    /// The role the target person of a relationship plays for its source person. The int value is
    /// the stored relationship Type and the code in online relationship ids.
    /// </summary>
    public enum Role
    {
        None = 0,
        Unknown = None,
        Undefined = None,
        Mother = 1,
        Father = 2,
        Spouse = 3,
        Child = 4,
        Parent = 5,
        Other = 6
    }

    /// <summary>
    /// How a parent-child link came about; Public is the plain, unqualified link.
    /// </summary>
    public enum RelationshipNature
    {
        Public = 0,
        Birth,
        Adopted,
        Step,
        Foster
    }

    public enum NoteOwnerType
    {
        None = 0,
        Person = None,
        Fact = 1,
        Relationship = 2,
        Media = 4
    }

    public enum ArtifactReferenceOwnerType
    {
        Fact = 2
    }

    public enum EntityType
    {
        Person = 1,
        Fact = 2,
        Citation = 3
    }

    public enum ConflictResolutionType
    {
        None = 0,
        Unresolved,
        Pending
    }

    /// <summary>
    /// Fact tokens the sync code handles by name; other facts carry their event type as token.
    /// </summary>
    public static class FactTokenName
    {
        public const string Name = "Name";
        public const string Sex = "Sex";
    }
}
