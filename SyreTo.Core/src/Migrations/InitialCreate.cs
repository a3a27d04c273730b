/*
 * Builds the whole SQLite schema and tears it down again. Up creates parent tables before child
 * tables, so every foreign key points at a table that already exists: first the six tables with no
 * foreign keys, then StorageDirectories and TaggedEntities, then ImageEntities, then the tables
 * that hang off images and faces, and only after all tables, every index. Down drops tables in the
 * reverse direction, child before parent. Cascading deletes run downward from StorageVolumes
 * through StorageDirectories and ImageEntities to faces, encodings, thumbnails, metadata items and
 * service results.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SyreTo.Core.Models;

#nullable disable

namespace SyreTo.Core.Migrations
{
    /// <summary>
    /// Creates the schema of <see cref="SyreTo_DbContext"/> on an empty database. The two gallery
    /// indexes IX_ImageEntities_Available_Thumbnail_Date_Id and
    /// IX_ImageEntities_Valid_Available_Thumbnail_Date_Id are left to the migrations that follow.
    /// </summary>
    [DbContext(typeof(SyreTo_DbContext))]
    [Migration("20260101000000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table's Id uses the Sqlite:Autoincrement annotation, which makes it INTEGER
            // PRIMARY KEY AUTOINCREMENT. SQLite then does not reuse the id of a deleted row, so an
            // old id kept elsewhere cannot come to match a newer row. ServiceName gets a unique
            // index further down, which allows only one row per service name.
            migrationBuilder.CreateTable(
                name: "ImageProcessingServices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ServiceName = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImageProcessingServices", x => x.Id);
                });

            // Holds only a path. Both StorageDirectories and ImageEntities reference it, and the
            // two foreign keys have different delete rules.
            migrationBuilder.CreateTable(
                name: "MediaSourceDirectories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Path = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MediaSourceDirectories", x => x.Id);
                });

            // The two image id columns have no foreign key and no index. The database does not
            // check that the ids exist, and the cascades that remove an image's other rows do not
            // reach rows in this table.
            migrationBuilder.CreateTable(
                name: "NearDuplicatePairs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FirstImageId = table.Column<int>(type: "INTEGER", nullable: false),
                    SecondImageId = table.Column<int>(type: "INTEGER", nullable: false),
                    HammingDistance = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NearDuplicatePairs", x => x.Id);
                });

            // Name is required and limited to 200 characters, Description to 500. SQLite stores
            // TEXT of any length, so these limits live in the model and not in the table.
            migrationBuilder.CreateTable(
                name: "People",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_People", x => x.Id);
                });

            // VolumeName holds the path root from DirectoryHelper.GetVolumeName, for example "D:\"
            // (3 characters) against the model's limit of 10. SQLite has no date or bool type, so
            // in this migration every DateTime column, such as LastSeen, is TEXT and every bool
            // column, such as IsAvailable, is INTEGER.
            migrationBuilder.CreateTable(
                name: "StorageVolumes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    VolumeName = table.Column<string>(type: "TEXT", maxLength: 10, nullable: false),
                    VolumeGuid = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    HardwareId = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    MountPath = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    IsAvailable = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsMobileDevice = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastSeen = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StorageVolumes", x => x.Id);
                });

            // TagType and Designation store enum values as integers. Name gets an index below, but
            // it is not unique, so the table itself allows two tags with the same name; any name
            // check has to happen in code before the write.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    TagType = table.Column<int>(type: "INTEGER", nullable: false),
                    Designation = table.Column<int>(type: "INTEGER", nullable: false),
                    Metadata = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                });

            // DirectoryName is the path without its root from DriveHelp.GetRelative:
            // "D:\Photos\2024" is stored as "Photos\2024" here, with "D:\" in the referenced
            // volume row. MediaProcessingStatus stores the enum as 0 for Pending and 1 for Ready.
            // MediaSourceDirectoryEntityId is nullable, so a directory row can exist without a
            // source.
            migrationBuilder.CreateTable(
                name: "StorageDirectories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DirectoryName = table.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
                    MediaProcessingStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    StorageVolumeId = table.Column<int>(type: "INTEGER", nullable: false),
                    MediaSourceDirectoryEntityId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_StorageDirectories", x => x.Id);
                    // No onDelete is given, so this key gets the migration default NoAction. The
                    // database neither deletes nor nulls a directory row when its source directory
                    // goes.
                    table.ForeignKey(
                        name: "FK_StorageDirectories_MediaSourceDirectories_MediaSourceDirectoryEntityId",
                        column: x => x.MediaSourceDirectoryEntityId,
                        principalTable: "MediaSourceDirectories",
                        principalColumn: "Id");
                    // Cascade: deleting a volume deletes its directories. Through the directory
                    // key on ImageEntities, it also deletes every image in them, together with
                    // each image's faces, encodings, thumbnails, metadata items and service
                    // results.
                    table.ForeignKey(
                        name: "FK_StorageDirectories_StorageVolumes_StorageVolumeId",
                        column: x => x.StorageVolumeId,
                        principalTable: "StorageVolumes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // The link is polymorphic: EntityType says what kind of row EntityId points at, and
            // EntityId has no foreign key. The database neither checks that target nor cascades
            // from it; only the tag side is enforced.
            migrationBuilder.CreateTable(
                name: "TaggedEntities",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TagId = table.Column<int>(type: "INTEGER", nullable: false),
                    EntityType = table.Column<int>(type: "INTEGER", nullable: false),
                    EntityId = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TaggedEntities", x => x.Id);
                    // Deleting a tag deletes every link to it.
                    table.ForeignKey(
                        name: "FK_TaggedEntities_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsValidImage is a nullable bool, so a row is true, false or not yet known, and a
            // filter on IsValidImage = 1 leaves out the unknown rows. TotalPixels is 64-bit
            // because Width×Height of two ints can pass int.MaxValue: 50,000 × 50,000 =
            // 2,500,000,000. HasThumbnail is the only column in this migration with a database
            // default (false, stored as 0). StorageDirectoryId and MediaSourceDirectoryEntityId
            // are both required, so each image row belongs to exactly one directory and one
            // source.
            migrationBuilder.CreateTable(
                name: "ImageEntities",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    TotalPixels = table.Column<long>(type: "INTEGER", nullable: false),
                    DateImageCreated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DateFileCreated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DateRecordCreated = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DateUnavailable = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AvailabilityState = table.Column<int>(type: "INTEGER", nullable: false),
                    IsValidImage = table.Column<bool>(type: "INTEGER", nullable: true),
                    HasThumbnail = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
                    PrimaryThumbnail = table.Column<string>(type: "TEXT", nullable: true),
                    HasValidExifThumbnail = table.Column<bool>(type: "INTEGER", nullable: true),
                    Hash = table.Column<string>(type: "TEXT", nullable: true),
                    ContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    PerceptualDHash = table.Column<ulong>(type: "INTEGER", nullable: true),
                    LastHashVerifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Latitude = table.Column<double>(type: "REAL", nullable: true),
                    Longitude = table.Column<double>(type: "REAL", nullable: true),
                    ExifFaceDetectionConfidence = table.Column<float>(type: "REAL", nullable: true),
                    DebugNotes = table.Column<string>(type: "TEXT", nullable: true),
                    DatetimeIso = table.Column<string>(type: "TEXT", nullable: true),
                    DateYear = table.Column<int>(type: "INTEGER", nullable: false),
                    DateMonth = table.Column<int>(type: "INTEGER", nullable: false),
                    StorageDirectoryId = table.Column<int>(type: "INTEGER", nullable: false),
                    MediaSourceDirectoryEntityId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImageEntities", x => x.Id);
                    // This source-directory key cascades, unlike the one on StorageDirectories.
                    // Deleting a source directory deletes its images, while StorageDirectories
                    // rows that reference it get no action from the database.
                    table.ForeignKey(
                        name: "FK_ImageEntities_MediaSourceDirectories_MediaSourceDirectoryEntityId",
                        column: x => x.MediaSourceDirectoryEntityId,
                        principalTable: "MediaSourceDirectories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a storage directory deletes its images, and through them their
                    // child rows.
                    table.ForeignKey(
                        name: "FK_ImageEntities_StorageDirectories_StorageDirectoryId",
                        column: x => x.StorageDirectoryId,
                        principalTable: "StorageDirectories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PersonId is nullable, so a face can be stored before it is assigned to anyone.
            // ClusterId is a plain integer with no foreign key. FaceKind and RecognitionState
            // store enum values as integers.
            migrationBuilder.CreateTable(
                name: "Faces",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ImageId = table.Column<int>(type: "INTEGER", nullable: false),
                    PersonId = table.Column<int>(type: "INTEGER", nullable: true),
                    Left = table.Column<double>(type: "REAL", nullable: false),
                    Top = table.Column<double>(type: "REAL", nullable: false),
                    Right = table.Column<double>(type: "REAL", nullable: false),
                    Bottom = table.Column<double>(type: "REAL", nullable: false),
                    Yaw = table.Column<double>(type: "REAL", nullable: false),
                    Pitch = table.Column<double>(type: "REAL", nullable: false),
                    Roll = table.Column<double>(type: "REAL", nullable: false),
                    ClusterId = table.Column<int>(type: "INTEGER", nullable: true),
                    CroppedFaceImagePath = table.Column<string>(type: "TEXT", nullable: true),
                    SuggestedWLPGPersonName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    IsUserSpecifiedIdentity = table.Column<bool>(type: "INTEGER", nullable: false),
                    FaceKind = table.Column<int>(type: "INTEGER", nullable: false),
                    RecognitionState = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Faces", x => x.Id);
                    // Deleting an image deletes its faces, and through the next cascade their
                    // encodings.
                    table.ForeignKey(
                        name: "FK_Faces_ImageEntities_ImageId",
                        column: x => x.ImageId,
                        principalTable: "ImageEntities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so this key uses NoAction. The database does not null
                    // PersonId when a person is deleted, so reassigning faces is left to code.
                    table.ForeignKey(
                        name: "FK_Faces_People_PersonId",
                        column: x => x.PersonId,
                        principalTable: "People",
                        principalColumn: "Id");
                });

            // Nothing here makes ImageEntityId and ServiceId unique as a pair, so the same image
            // and service can have several result rows, one for each run that stored one.
            migrationBuilder.CreateTable(
                name: "ImageProcessingServiceResults",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ImageEntityId = table.Column<int>(type: "INTEGER", nullable: false),
                    ServiceId = table.Column<int>(type: "INTEGER", nullable: false),
                    Success = table.Column<bool>(type: "INTEGER", nullable: false),
                    ProcessedAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DurationSeconds = table.Column<double>(type: "REAL", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImageProcessingServiceResults", x => x.Id);
                    // Deleting an image deletes its service results.
                    table.ForeignKey(
                        name: "FK_ImageProcessingServiceResults_ImageEntities_ImageEntityId",
                        column: x => x.ImageEntityId,
                        principalTable: "ImageEntities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a service row deletes every result recorded for that service.
                    table.ForeignKey(
                        name: "FK_ImageProcessingServiceResults_ImageProcessingServices_ServiceId",
                        column: x => x.ServiceId,
                        principalTable: "ImageProcessingServices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Group, Key and Value are all required, so an item with no value needs an empty
            // string rather than null.
            migrationBuilder.CreateTable(
                name: "MetaDataItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Group = table.Column<string>(type: "TEXT", nullable: false),
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    ImageEntityId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MetaDataItems", x => x.Id);
                    // Deleting an image deletes its metadata items.
                    table.ForeignKey(
                        name: "FK_MetaDataItems_ImageEntities_ImageEntityId",
                        column: x => x.ImageEntityId,
                        principalTable: "ImageEntities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // An image can have several thumbnail rows. IsExif marks the ones taken from the
            // file's embedded thumbnail, and Format and Hash may be null.
            migrationBuilder.CreateTable(
                name: "Thumbnails",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    Format = table.Column<string>(type: "TEXT", nullable: true),
                    Hash = table.Column<string>(type: "TEXT", nullable: true),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    FileSizeBytes = table.Column<long>(type: "INTEGER", nullable: false),
                    IsExif = table.Column<bool>(type: "INTEGER", nullable: false),
                    DateCreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ImageEntityId = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Thumbnails", x => x.Id);
                    // Deleting an image deletes its thumbnail rows; any thumbnail files on disk
                    // are not the database's concern.
                    table.ForeignKey(
                        name: "FK_Thumbnails_ImageEntities_ImageEntityId",
                        column: x => x.ImageEntityId,
                        principalTable: "ImageEntities",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // EncodingData holds a float[] embedding stored as bytes, converted both ways by
            // EncodingArrayExtensions.
            migrationBuilder.CreateTable(
                name: "FaceEncodings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FaceId = table.Column<int>(type: "INTEGER", nullable: false),
                    EncodingData = table.Column<byte[]>(type: "BLOB", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FaceEncodings", x => x.Id);
                    // Deleting a face deletes its encoding, so deleting an image removes its faces
                    // and then their encodings.
                    table.ForeignKey(
                        name: "FK_FaceEncodings_Faces_FaceId",
                        column: x => x.FaceId,
                        principalTable: "Faces",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Unique: each face has at most one encoding row, and a second insert for the same
            // FaceId fails. Replacing an encoding therefore means updating or deleting the
            // existing row.
            migrationBuilder.CreateIndex(
                name: "IX_FaceEncodings_FaceId",
                table: "FaceEncodings",
                column: "FaceId",
                unique: true);

            // Covers finding the faces of an image and the cascade from ImageEntities.
            migrationBuilder.CreateIndex(
                name: "IX_FaceEntities_ImageId",
                table: "Faces",
                column: "ImageId");

            // Covers finding a person's faces, which also lets the database check People deletes
            // against this key without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_Faces_PersonId",
                table: "Faces",
                column: "PersonId");

            // With IsValidImage and AvailabilityState matched by equality, a query can read rows
            // in DateImageCreated order straight from this index. SQLite can scan the index
            // backwards to return the newest first.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntities_Gallery_Available_DateDesc",
                table: "ImageEntities",
                columns: new[] { "IsValidImage", "AvailabilityState", "DateImageCreated" });

            // Id after the date breaks ties between images with the same DateImageCreated. This
            // gives an ordering that is fixed from one query to the next, which keyset-style
            // paging over the gallery needs.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntities_Gallery_DateDesc",
                table: "ImageEntities",
                columns: new[] { "IsValidImage", "DateImageCreated", "Id" });

            // Serves queries that filter on HasThumbnail and then order or range over
            // DateImageCreated.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntities_HasThumbnail_Date",
                table: "ImageEntities",
                columns: new[] { "HasThumbnail", "DateImageCreated" });

            // Single-column index for filters on IsValidImage alone.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntities_IsValidImage",
                table: "ImageEntities",
                column: "IsValidImage");

            // Serves lookups of a source's images and the cascade when a source directory is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntities_MediaSourceDirectoryEntityId",
                table: "ImageEntities",
                column: "MediaSourceDirectoryEntityId");

            // Finds a file by directory and name. It is not unique, so the database allows the
            // same name twice in one directory. Its leading StorageDirectoryId column also serves
            // lookups and cascades by directory.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntity_DirectoryId_FileName",
                table: "ImageEntities",
                columns: new[] { "StorageDirectoryId", "FileName" });

            // The index is used fully only when all five columns are matched by equality. For
            // example, AvailabilityState, 2,483,112 bytes, 4032 × 3024 and one creation time
            // together find matching rows without a table scan. A query that skips a leading
            // column, such as FileSizeBytes, can use only the columns before it.
            migrationBuilder.CreateIndex(
                name: "IX_ImageEntity_Fingerprint",
                table: "ImageEntities",
                columns: new[] { "AvailabilityState", "FileSizeBytes", "Width", "Height", "DateImageCreated" });

            // Serves exact-match lookups on the perceptual hash. A Hamming-distance comparison
            // between different hashes cannot be answered from this index alone.
            migrationBuilder.CreateIndex(
                name: "IX_Images_PerceptualDHash",
                table: "ImageEntities",
                column: "PerceptualDHash");

            // Covers listing an image's service results and the cascade from ImageEntities.
            migrationBuilder.CreateIndex(
                name: "IX_ImageProcessingServiceResults_ImageEntityId",
                table: "ImageProcessingServiceResults",
                column: "ImageEntityId");

            // Covers listing one service's results and the cascade from ImageProcessingServices.
            migrationBuilder.CreateIndex(
                name: "IX_ImageProcessingServiceResults_ServiceId",
                table: "ImageProcessingServiceResults",
                column: "ServiceId");

            // Unique: inserting a second service with an existing name fails, so service rows have
            // to be looked up by name before they are added.
            migrationBuilder.CreateIndex(
                name: "IX_ImageProcessingServices_ServiceName",
                table: "ImageProcessingServices",
                column: "ServiceName",
                unique: true);

            // Finds an image's metadata by key. It is not unique, so one image can hold the same
            // key more than once, for example under different groups.
            migrationBuilder.CreateIndex(
                name: "IX_MetaDataItems_ImageId_Key",
                table: "MetaDataItems",
                columns: new[] { "ImageEntityId", "Key" });

            // Covers the foreign key to MediaSourceDirectories, so finding a source's directories
            // does not scan the table.
            migrationBuilder.CreateIndex(
                name: "IX_StorageDirectories_MediaSourceDirectoryEntityId",
                table: "StorageDirectories",
                column: "MediaSourceDirectoryEntityId");

            // Covers finding a volume's directories and the cascade when a volume is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_StorageDirectories_StorageVolumeId",
                table: "StorageDirectories",
                column: "StorageVolumeId");

            // Finds all tags on one entity, for example every tag of a given image once EntityType
            // and EntityId are known.
            migrationBuilder.CreateIndex(
                name: "IX_TaggedEntities_EntityType_EntityId",
                table: "TaggedEntities",
                columns: new[] { "EntityType", "EntityId" });

            // Unique: the same tag can be attached to the same entity only once. Its leading TagId
            // column also covers the foreign key to Tags, so TagId has no index of its own.
            migrationBuilder.CreateIndex(
                name: "IX_TaggedEntities_TagId_EntityType_EntityId",
                table: "TaggedEntities",
                columns: new[] { "TagId", "EntityType", "EntityId" },
                unique: true);

            // Speeds up lookups of a tag by name; uniqueness is not enforced here.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_Name",
                table: "Tags",
                column: "Name");

            // Serves listing tags of one type and designation, or of one type alone through the
            // leading column.
            migrationBuilder.CreateIndex(
                name: "IX_Tags_TagType_Designation",
                table: "Tags",
                columns: new[] { "TagType", "Designation" });

            // Both thumbnail indexes lead with ImageEntityId. This one orders an image's
            // thumbnails by Id, for example to take the first one stored.
            migrationBuilder.CreateIndex(
                name: "IX_ThumbnailItems_ImageId_Id",
                table: "Thumbnails",
                columns: new[] { "ImageEntityId", "Id" });

            // Finds an image's embedded or generated thumbnails by matching IsExif.
            migrationBuilder.CreateIndex(
                name: "IX_Thumbnails_ImageEntityId_IsExif",
                table: "Thumbnails",
                columns: new[] { "ImageEntityId", "IsExif" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped child before parent, the reverse of Up: FaceEncodings before
            // Faces, Faces before ImageEntities and People, ImageEntities before
            // StorageDirectories and MediaSourceDirectories, and StorageVolumes last.
            migrationBuilder.DropTable(
                name: "FaceEncodings");

            migrationBuilder.DropTable(
                name: "ImageProcessingServiceResults");

            migrationBuilder.DropTable(
                name: "MetaDataItems");

            migrationBuilder.DropTable(
                name: "NearDuplicatePairs");

            migrationBuilder.DropTable(
                name: "TaggedEntities");

            migrationBuilder.DropTable(
                name: "Thumbnails");

            // Faces can go only now, after FaceEncodings, the only table that references it, has
            // been dropped.
            migrationBuilder.DropTable(
                name: "Faces");

            migrationBuilder.DropTable(
                name: "ImageProcessingServices");

            migrationBuilder.DropTable(
                name: "Tags");

            // By this point every table that references ImageEntities (faces, encodings, results,
            // metadata items, thumbnails) is gone.
            migrationBuilder.DropTable(
                name: "ImageEntities");

            migrationBuilder.DropTable(
                name: "People");

            migrationBuilder.DropTable(
                name: "StorageDirectories");

            migrationBuilder.DropTable(
                name: "MediaSourceDirectories");

            // StorageVolumes is last because StorageDirectories, its only dependent, was dropped
            // just before.
            migrationBuilder.DropTable(
                name: "StorageVolumes");
        }
    }
}
