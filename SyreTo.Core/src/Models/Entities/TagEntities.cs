namespace SyreTo.Core.Models;

/// <summary>A tag (table Tags), created by the user or inferred by the system.</summary>
public class TagEntity
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public TagType TagType { get; set; } = TagType.Custom;

    public TagDesignation Designation { get; set; } = TagDesignation.UserCreated;

    public string? Metadata { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public List<TaggedEntity> TaggedEntities { get; set; } = [];
}

/// <summary>A tag applied to one entity (table TaggedEntities); EntityId is read together with EntityType.</summary>
public class TaggedEntity
{
    public int Id { get; set; }

    public int TagId { get; set; }

    public TagEntity Tag { get; set; }

    public TaggedEntityType EntityType { get; set; } = TaggedEntityType.Image;

    public int EntityId { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
