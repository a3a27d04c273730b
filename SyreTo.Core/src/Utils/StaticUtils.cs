/*
 * Builds an HTML page of face clusters. Each extra field becomes a paragraph, then the groups are
 * listed largest first. Each group is numbered and shows its face images sorted by path at 100 by
 * 100 pixels.
 */
using SyreTo.Core.Models;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection.Emit;
using System.Text;

#pragma warning disable IDE0290 // Use primary constructor
namespace SyreTo.Core.Utils
{
	public static class StaticUtils
	{
		/// <summary>
		/// Sorting creates a new list, so the caller's list keeps its original order.
		/// </summary>
		public static string GenerateHtmlFile ( List<List<FaceEmbedding>> groups, List<string> additionalFields )
		{
			var htmlPage = new System.Text.StringBuilder ( );

			htmlPage.AppendLine ( "<html><body>" );

			foreach ( var field in additionalFields ) {
				htmlPage.AppendLine ( $"<p>{field}</p>" );
			}

			htmlPage.AppendLine ( "<h1>Facial Recognition Results</h1>" );

			// Sort groups by number of embeddings (descending)
			groups = groups.OrderByDescending ( g => g.Count ).ToList ( );

			// Iterate through each cluster array
			for ( int i = 0; i < groups.Count; i++ ) {
				var group = groups [ i ]; // Get the current cluster

				htmlPage.AppendLine ( "<div style='margin-bottom: 20px;'>" );
				// Numbers follow the sorted order, so Group 1 is the largest cluster. For example,
				// cluster sizes 2, 5 and 3 are numbered 1, 2 and 3 as sizes 5, 3 and 2.
				htmlPage.AppendLine ( $"<h2>Group {i + 1}</h2>" );

				// Iterate through each embeddingResult in the cluster
				foreach ( var embeddingResult in group.OrderBy ( p => p.FaceImagePath ) ) {
					// HtmlEncode turns an apostrophe in the path into an entity, so it does not
					// close the single-quoted src attribute.
					htmlPage.AppendLine ( $"<img src='{System.Net.WebUtility.HtmlEncode ( embeddingResult.FaceImagePath )}' style='width: 100px; height: 100px;' />" );
				}

				htmlPage.AppendLine ( "</div>" );
			}

			htmlPage.AppendLine ( "</body></html>" );

			return htmlPage.ToString ( );
		}
	}
}
#pragma warning restore IDE0290 // Use primary constructor
