using Microsoft.EntityFrameworkCore.Migrations;

namespace SyreTo.Core.Migrations
{
    /// <inheritdoc />
    public class AddValidAvailableThumbnailDateIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IsValidImage leads, so queries must filter it by equality to use the index; queries
            // that skip it still need the older index.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntities_Valid_Available_Thumbnail_Date_Id",
                table: "ImageEntities",
                columns: new[] { "IsValidImage", "AvailabilityState", "HasThumbnail", "DateImageCreated", "Id" }
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back removes only this index, leaving the earlier one in place.
            migrationBuilder.DropIndex(
                name: "IX_ImageEntities_Valid_Available_Thumbnail_Date_Id",
                table: "ImageEntities"
            );
        }
    }
}
