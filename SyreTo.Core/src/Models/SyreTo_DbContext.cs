using SyreTo.Core.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SyreTo.Core.Models
{
    public class SyreTo_DbContext : DbContext
    {
        #region Database Model Definition

        public SyreTo_DbContext(DbContextOptions<SyreTo_DbContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// This method does not override anything, so EF Core never calls it, and it forwards to
        /// the public Dispose whatever disposing is.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            base.Dispose();
        }

        public override async ValueTask DisposeAsync()
        {
            await base.DisposeAsync();
        }

        // Core entities
        public DbSet<ImageEntity> ImageEntities { get; set; }
        public DbSet<MetaDataItem> MetaDataItems { get; set; }
        public DbSet<ImageProcessingService> ImageProcessingServices { get; set; }
        public DbSet<ImageProcessingServiceResult> ImageProcessingServiceResults { get; set; }
        public DbSet<ThumbnailItem> Thumbnails { get; set; }

        // Face recognition entities
        public DbSet<PersonEntity> People { get; set; }
        public DbSet<FaceEntity> Faces { get; set; }
        public DbSet<FaceEncodingEntity> FaceEncodings { get; set; }

        // Storage location tracking entities
        public DbSet<StorageDirectory> StorageDirectories { get; set; }
        public DbSet<StorageVolume> StorageVolumes { get; set; }

        // Image sources
        public DbSet<MediaSourceDirectoryEntity> MediaSourceDirectories { get; set; }

        // Tagging system
        public DbSet<TagEntity> Tags { get; set; }
        public DbSet<TaggedEntity> TaggedEntities { get; set; }

        // Duplicate detection
        public DbSet<NearDuplicatePair> NearDuplicatePairs { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);


            // The unique service name lets callers look up or create a processing service by name
            // without producing duplicate rows. Inserting a second service with an existing name
            // fails at the database.
            modelBuilder.Entity<ImageProcessingService>()
            .HasIndex(s => s.ServiceName)
            .IsUnique();

            modelBuilder.Entity<MetaDataItem>()
           .HasOne(m => m.ImageEntity)
           .WithMany(e => e.MetadataItems)
           .HasForeignKey(m => m.ImageEntityId)
           .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<ImageProcessingServiceResult>()
              .HasOne(r => r.ImageEntity)
              .WithMany(i => i.ImageProcessingServiceResults)
              .HasForeignKey(r => r.ImageEntityId)
              .OnDelete(DeleteBehavior.Cascade);

            // Removing a processing service deletes every result it produced for every image. Rows
            // that should outlive a retired service need this rule changed first.
            modelBuilder.Entity<ImageProcessingServiceResult>()
                .HasOne(r => r.ImageProcessingService)
                .WithMany(s => s.ImageProcessingServiceResults)
                .HasForeignKey(r => r.ServiceId)
                .OnDelete(DeleteBehavior.Cascade);

            modelBuilder.Entity<ThumbnailItem>()
                .HasOne(t => t.ImageEntity)
                .WithMany(e => e.ThumbnailItems)
                .HasForeignKey(t => t.ImageEntityId)
                .OnDelete(DeleteBehavior.Cascade);

            // Person/Face/FaceEncoding relationships

            // Person configuration
            modelBuilder.Entity<PersonEntity>(entity =>
            {
                entity.HasKey(p => p.Id);

                entity.Property(p => p.Name)
                    .IsRequired()
                    .HasMaxLength(200);

                entity.Property(p => p.Description)
                    .HasMaxLength(500);

                // Person → Faces (one-to-many)
                entity.HasMany(p => p.Faces)
                    .WithOne(f => f.Person)
                    .HasForeignKey(f => f.PersonId)
                    .OnDelete(DeleteBehavior.NoAction);
            });

            // Face configuration
            modelBuilder.Entity<FaceEntity>(entity =>
            {
                entity.HasKey(f => f.Id);

                entity.Property(f => f.SuggestedWLPGPersonName)
                    .HasMaxLength(200);

                // Face → ImageEntity (many-to-one)
                entity.HasOne(f => f.Image)
                    .WithMany(i => i.Faces)
                    .HasForeignKey(f => f.ImageId)
                    .OnDelete(DeleteBehavior.Cascade);

                // Face → Person (many-to-one)
                // Note: Person.Faces already defines HasMany, so we only need HasOne here
                entity.HasOne(f => f.Person)
                    .WithMany(p => p.Faces)
                    .HasForeignKey(f => f.PersonId);

                // Face → FaceEncoding (one-to-one, optional)
                // FaceEncodingEntity holds the FaceId FK pointing to FaceEntity.Id
                entity.HasOne(f => f.FaceEncoding)
                    .WithOne(e => e.Face)
                    .HasForeignKey<FaceEncodingEntity>(e => e.FaceId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // StorageVolume configuration
            modelBuilder.Entity<StorageVolume>(entity =>
            {
                // VolumeName is limited to 10 characters, which only fits short volume names.
                // Longer labels belong in other columns, or the limit must be raised in a
                // migration.
                entity.HasKey(v => v.Id);
                entity.Property(v => v.VolumeName).HasMaxLength(10);
                entity.Property(v => v.VolumeGuid).HasMaxLength(100);
                entity.Property(v => v.HardwareId).HasMaxLength(300);
                entity.Property(v => v.MountPath).HasMaxLength(500);
                entity.Property(v => v.IsAvailable).IsRequired();
                entity.Property(v => v.LastSeen).IsRequired();

                // StorageVolume → StorageDirectories (one-to-many)
                entity.HasMany(v => v.StorageDirectories)
                    .WithOne(d => d.StorageVolume)
                    .HasForeignKey(d => d.StorageVolumeId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // FaceEncodingEntity configuration
            modelBuilder.Entity<FaceEncodingEntity>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.Property(e => e.EncodingData).IsRequired();
            });

            // StorageDirectory configuration - simpler version
            modelBuilder.Entity<StorageDirectory>(entity =>
            {
                // Deleting a directory removes all images recorded under it, and through them
                // their thumbnails, metadata, faces and processing results. StorageVolume also
                // cascades to directories, so losing a volume row empties its whole tree.
                entity.HasKey(d => d.Id);
                entity.Property(d => d.DirectoryName)
                    .IsRequired()
                    .HasMaxLength(500);

                // StorageDirectory → ImageEntity relationship
                // Note: StorageVolume relationship is already configured above
                entity.HasMany(d => d.Images)
                    .WithOne(i => i.StorageDirectory)
                    .HasForeignKey(i => i.StorageDirectoryId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // ImageEntity configuration
            modelBuilder.Entity<ImageEntity>(entity =>
            {
                // Deleting a media source directory cascades to its images, and through them to
                // each image's metadata, processing results, thumbnails and faces. The same image
                // also cascades from its storage directory, so an image has two cascade paths that
                // both reach its dependent rows.
                entity.HasKey(e => e.Id);

                // Add relationship configurations
                entity.HasOne(e => e.MediaSourceDirectoryEntity)
                    .WithMany(m => m.Images)
                    .HasForeignKey(e => e.MediaSourceDirectoryEntityId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // Composite index for gallery ORDER BY: IsValidImage filter + DateImageCreated DESC + Id DESC
            // This single index covers the EXISTS subquery filter, sort, and tie-breaking
            modelBuilder.Entity<ImageEntity>().HasIndex(e => new
            {
                e.IsValidImage,
                e.DateImageCreated,
                e.Id
            }).HasDatabaseName("IX_ImageEntities_Gallery_DateDesc");

            // Composite index for gallery queries: filter + sort
            // Query pattern: WHERE IsValidImage=1 AND AvailabilityState>=N ORDER BY DateImageCreated DESC
            modelBuilder.Entity<ImageEntity>().HasIndex(e => new
            {
                e.IsValidImage,
                e.AvailabilityState,
                e.DateImageCreated
            }).HasDatabaseName("IX_ImageEntities_Gallery_Available_DateDesc");

            // Composite index for thumbnail backfill queries and HasThumbnail filter
            // Query pattern: WHERE ... HasThumbnail=0/1 ... ORDER BY DateImageCreated DESC, Id DESC
            modelBuilder.Entity<ImageEntity>().HasIndex(e => new
            {
                e.HasThumbnail,
                e.DateImageCreated
            }).HasDatabaseName("IX_ImageEntities_HasThumbnail_Date");

            // Composite index for thumbnail backfill with Available state filter
            // Query pattern: WHERE AvailabilityState > 0 AND HasThumbnail = false AND ISnull(IsValidImage,false)
            //                ORDER BY DateImageCreated DESC, Id DESC
            // This avoids partial table scan and full sort operation
            modelBuilder.Entity<ImageEntity>().HasIndex(e => new
            {
                e.AvailabilityState,
                e.HasThumbnail,
                e.DateImageCreated,
                e.Id
            }).HasDatabaseName("IX_ImageEntities_Available_Thumbnail_Date_Id");

            // Composite index for recursive count query with all WHERE conditions
            // Query pattern: WHERE IsValidImage=true AND HasThumbnail=true AND AvailabilityState>=N ORDER BY DateImageCreated DESC, Id DESC
            // This index makes the count query O(index_seeks) instead of O(table_scan)
            modelBuilder.Entity<ImageEntity>().HasIndex(e => new
            {
                e.IsValidImage,
                e.AvailabilityState,
                e.HasThumbnail,
                e.DateImageCreated,
                e.Id
            }).HasDatabaseName("IX_ImageEntities_Valid_Available_Thumbnail_Date_Id");

            // Add default value constraint for HasThumbnail at database level
            modelBuilder.Entity<ImageEntity>().Property(e => e.HasThumbnail).HasDefaultValue(false);

            // Index on PerceptualDHash for efficient duplicate detection and similarity queries
            modelBuilder.Entity<ImageEntity>().HasIndex(e => e.PerceptualDHash).HasDatabaseName("IX_Images_PerceptualDHash");

            // Index on IsValidImage for efficient filtering of valid images
            modelBuilder.Entity<ImageEntity>().HasIndex(e => e.IsValidImage).HasDatabaseName("IX_ImageEntities_IsValidImage");

            // Composite index on (StorageDirectoryId, FileName) for EXISTS queries by directory and filename
            modelBuilder.Entity<ImageEntity>().HasIndex(e => new { e.StorageDirectoryId, e.FileName }).HasDatabaseName("IX_ImageEntity_DirectoryId_FileName");

            // Composite index on fingerprint columns for early-exit queries
            // Helps with queries checking AvailabilityState, FileSizeBytes, Width, Height, and DateImageCreated
            modelBuilder.Entity<ImageEntity>().HasIndex(e => new
            {
                e.AvailabilityState,
                e.FileSizeBytes,
                e.Width,
                e.Height,
                e.DateImageCreated
            }).HasDatabaseName("IX_ImageEntity_Fingerprint");

            // MetaDataItem index for efficient lookups by ImageEntityId and Key
            modelBuilder.Entity<MetaDataItem>().HasIndex(e => new { e.ImageEntityId, e.Key }).HasDatabaseName("IX_MetaDataItems_ImageId_Key");

            // FaceEntity optimized index for ImageId (to support covering index)
            modelBuilder.Entity<FaceEntity>().HasIndex(e => e.ImageId).HasDatabaseName("IX_FaceEntities_ImageId");

            // The key order matters: an index starts with ImageEntityId so it can serve lookups by
            // image alone, and Id as the second column gives a stable order among one image's
            // thumbnails.
            modelBuilder.Entity<ThumbnailItem>().HasIndex(e => new { e.ImageEntityId, e.Id })
                .HasDatabaseName("IX_ThumbnailItems_ImageId_Id");

            // Performance index for GetThumbnail query which filters by ImageEntityId and IsExif
            modelBuilder.Entity<ThumbnailItem>().HasIndex(e => new { e.ImageEntityId, e.IsExif })
                .HasDatabaseName("IX_Thumbnails_ImageEntityId_IsExif");

            #region Tag Configuration

            // TagEntity configuration
            modelBuilder.Entity<TagEntity>(entity =>
            {
                entity.HasKey(t => t.Id);

                entity.Property(t => t.Name)
                    .IsRequired()
                    .HasMaxLength(200);

                entity.Property(t => t.Description)
                    .HasMaxLength(500);

                entity.Property(t => t.TagType)
                    .IsRequired();

                entity.Property(t => t.Designation)
                    .IsRequired();

                entity.Property(t => t.CreatedAtUtc)
                    .IsRequired();

                entity.Property(t => t.UpdatedAtUtc)
                    .IsRequired();

                // TagEntity → TaggedEntity(s) (one-to-many)
                entity.HasMany(t => t.TaggedEntities)
                    .WithOne(te => te.Tag)
                    .HasForeignKey(te => te.TagId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            // TaggedEntity configuration
            modelBuilder.Entity<TaggedEntity>(entity =>
            {
                entity.HasKey(te => te.Id);

                entity.Property(te => te.EntityType)
                    .IsRequired();

                // EntityId is not tied to any table, so its meaning depends on EntityType. The
                // pair must be read together.
                entity.Property(te => te.EntityId)
                    .IsRequired();

                entity.Property(te => te.CreatedAtUtc)
                    .IsRequired();

                // TaggedEntity → TagEntity (many-to-one)
                entity.HasOne(te => te.Tag)
                    .WithMany(t => t.TaggedEntities)
                    .HasForeignKey(te => te.TagId)
                    .OnDelete(DeleteBehavior.Cascade);

                // Unique constraint: Same tag cannot be applied twice to same entity
                entity.HasIndex(te => new { te.TagId, te.EntityType, te.EntityId })
                    .IsUnique()
                    .HasDatabaseName("IX_TaggedEntities_TagId_EntityType_EntityId");
            });

            #endregion

            #region Tag Index Optimizations

            // Index for filtering tags by name (used in FetchTagFilter)
            modelBuilder.Entity<TagEntity>().HasIndex(t => t.Name)
                .HasDatabaseName("IX_Tags_Name");

            // Composite index for filtering tags by type and designation
            modelBuilder.Entity<TagEntity>().HasIndex(t => new { t.TagType, t.Designation })
                .HasDatabaseName("IX_Tags_TagType_Designation");

            // Index for looking up TaggedEntity records by EntityType and EntityId (media/folder lookup)
            modelBuilder.Entity<TaggedEntity>().HasIndex(te => new { te.EntityType, te.EntityId })
                .HasDatabaseName("IX_TaggedEntities_EntityType_EntityId");

            #endregion
        }

        #endregion
    }
}
