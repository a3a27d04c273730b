/*
 * Adds a second composite index on ImageEntities that starts with IsValidImage, and runs after the
 * earlier index migration because its identifier sorts later; that earlier index is left in place,
 * so both exist together.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SyreTo.Core.Models;

namespace SyreTo.Core.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(SyreTo_DbContext))]
    [Migration("20260101000002_AddValidAvailableThumbnailDateIndex")]
    public class AddValidAvailableThumbnailDateIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // With IsValidImage first, a filter that also fixes validity can seek on all three
            // flags before the DateImageCreated, Id ordering.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntities_Valid_Available_Thumbnail_Date_Id",
                table: "ImageEntities",
                columns: new[] { "IsValidImage", "AvailabilityState", "HasThumbnail", "DateImageCreated", "Id" }
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops only this index; the earlier one stays.
            migrationBuilder.DropIndex(
                name: "IX_ImageEntities_Valid_Available_Thumbnail_Date_Id",
                table: "ImageEntities"
            );
        }
    }
}
