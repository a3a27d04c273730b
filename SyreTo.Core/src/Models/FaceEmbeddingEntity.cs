/*
 * Pairs an integer face identifier with an optional raw byte encoding.
 */
namespace SyreTo.Core.Models;

public class FaceEmbeddingEntity
{
    public int FaceId { get; set; }
    public byte[]? Encoding { get; set; }
}
