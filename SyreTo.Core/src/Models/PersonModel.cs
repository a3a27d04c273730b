namespace SyreTo.Core.Models;

/// <summary>A person for the people and merge screens: name and the faces assigned to them.</summary>
public class PersonModel
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public List<FaceModel> Faces { get; set; } = [];

    public int FaceCount => Faces.Count;

    /// <summary>Needs the entity's Faces loaded (GetPeopleSegmentAsync includes them).</summary>
    public static PersonModel FromEntity(PersonEntity entity) => new()
    {
        Id = entity.Id,
        Name = entity.Name,
        Faces = entity.Faces.Select(face => face.ToFaceModel()).ToList()
    };
}
