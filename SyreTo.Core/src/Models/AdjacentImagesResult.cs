/*
 * Holds the image lists before and after a position, plus flags saying whether either end was
 * reached.
 */
using SyreTo.Core.Interfaces;
using System.Collections.Generic;

namespace SyreTo.Core.Models;

public sealed class AdjacentImagesResult
{
	public IReadOnlyList<ImageModel> Before { get; init; } = System.Array.Empty<ImageModel> ( );

	public IReadOnlyList<ImageModel> After { get; init; } = System.Array.Empty<ImageModel> ( );

	public bool IsAtStart { get; init; }

	public bool IsAtEnd { get; init; }

	/// <summary>
	/// Shared result with no neighbours, flagged as being at both ends.
	/// </summary>
	public static AdjacentImagesResult Empty { get; } = new AdjacentImagesResult {
		IsAtStart = true,
		IsAtEnd = true
	};
}
