/*
 * Speeds up the image gallery's grouping and filtering queries by adding six indexes through raw
 * SQL in Up and dropping the same six in Down. The SQL is SQLite syntax (strftime, partial indexes
 * with WHERE), and the IF NOT EXISTS and IF EXISTS guards let each step run even when some indexes
 * already exist or are absent.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SyreTo.Core.Models;

namespace SyreTo.Core.Migrations;

/// <summary>
/// The DbContext attribute binds this migration to SyreTo_DbContext, and the timestamp prefix of
/// the Migration id places it in the ordered migration history.
/// </summary>
[DbContext(typeof(SyreTo_DbContext))]
[Migration("20260101000003_AddGroupedGalleryIndexes")]
public class AddGroupedGalleryIndexes : Migration
{
    /// <summary>
    /// SQLite uses the strftime expression index only when a query groups or filters on the
    /// identical expressions, and uses a partial index only when the query's WHERE implies its
    /// filter, such as IsValidImage = 1 or Key = 'Model'.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Index for efficient year/month extraction and grouping
        migrationBuilder.Sql(@"
            CREATE INDEX IF NOT EXISTS IX_ImageEntities_DateImageCreated_Year_Month 
            ON ImageEntities (
                strftime('%Y', DateImageCreated), 
                strftime('%m', DateImageCreated)
            ) 
            WHERE IsValidImage = 1;
        ");

        // Index for person filtering with join optimization
        migrationBuilder.Sql(@"
            CREATE INDEX IF NOT EXISTS IX_Faces_PersonId_ImageId 
            ON Faces (PersonId, ImageId) 
            WHERE PersonId IS NOT NULL;
        ");

        // Index for directory filtering  
        migrationBuilder.Sql(@"
            CREATE INDEX IF NOT EXISTS IX_ImageEntities_StorageDirectoryId 
            ON ImageEntities (StorageDirectoryId) 
            WHERE IsValidImage = 1;
        ");

        // Composite index for metadata Model filtering
        migrationBuilder.Sql(@"
            CREATE INDEX IF NOT EXISTS IX_MetaDataItems_Key_Value 
            ON MetaDataItems (Key, Value) 
            WHERE Key = 'Model';
        ");

        // Covering index for main gallery queries (includes common columns)
        migrationBuilder.Sql(@"
            CREATE INDEX IF NOT EXISTS IX_ImageEntities_IsValidImage_DateImageCreated_Id 
            ON ImageEntities (IsValidImage, DateImageCreated, Id);
        ");

        // Index for location-based grouping
        migrationBuilder.Sql(@"
            CREATE INDEX IF NOT EXISTS IX_ImageEntities_Latitude_Longitude 
            ON ImageEntities (Latitude, Longitude) 
            WHERE Latitude IS NOT NULL AND Longitude IS NOT NULL;
        ");
    }

    /// <summary>
    /// Drops the indexes in reverse creation order; IF EXISTS keeps a rollback from failing on an
    /// index that is missing.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_ImageEntities_Latitude_Longitude;");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_ImageEntities_IsValidImage_DateImageCreated_Id;");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_MetaDataItems_Key_Value;");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_ImageEntities_StorageDirectoryId;");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_Faces_PersonId_ImageId;");
        migrationBuilder.Sql("DROP INDEX IF EXISTS IX_ImageEntities_DateImageCreated_Year_Month;");
    }
}
