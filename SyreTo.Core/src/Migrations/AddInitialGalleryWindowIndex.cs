/*
 * Adds a composite index on the ImageEntities table, and removes it again when the migration is
 * rolled back; the identifier string orders this migration before the valid-image index migration.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SyreTo.Core.Models;

namespace SyreTo.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SyreTo_DbContext))]
    [Migration("20260101000001_AddInitialGalleryWindowIndex")]
    public class AddInitialGalleryWindowIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column order matters here: equality filters on AvailabilityState and HasThumbnail
            // can use the leading columns and find matching rows already in DateImageCreated, then
            // Id order.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntities_Available_Thumbnail_Date_Id",
                table: "ImageEntities",
                columns: new[] { "AvailabilityState", "HasThumbnail", "DateImageCreated", "Id" }
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name and table must match those used in Up, or rollback cannot find the index.
            migrationBuilder.DropIndex(
                name: "IX_ImageEntities_Available_Thumbnail_Date_Id",
                table: "ImageEntities"
            );
        }
    }
}
