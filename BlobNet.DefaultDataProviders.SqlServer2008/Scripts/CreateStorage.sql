CREATE TABLE {CONTEXT_PREFIX}BlobStatusTable (
	Id UNIQUEIDENTIFIER NOT NULL,
	PropertyName NVARCHAR({SIZE_PROPERTIES}) NOT NULL,
	ValueType NVARCHAR(1) NOT NULL,
	FullyQualifiedType NVARCHAR(512) NOT NULL,
	Value VARBINARY(MAX) NULL
)
GO
CREATE TABLE {CONTEXT_PREFIX}BlobPartsListTable (
	Id UNIQUEIDENTIFIER NOT NULL,
	Position INT NOT NULL,
	FullyQualifiedType NVARCHAR(MAX) NOT NULL,
	Value VARBINARY(MAX) NULL
)
GO
CREATE PROCEDURE {CONTEXT_PREFIX}AddBlobStatusTable
	@Id UNIQUEIDENTIFIER, @PropertyName NVARCHAR({SIZE_PROPERTIES}), @ValueType NVARCHAR(1), @FullyQualifiedType NVARCHAR(512), @Value VARBINARY(MAX)
AS
	INSERT INTO {CONTEXT_PREFIX}BlobStatusTable (Id, PropertyName, ValueType, FullyQualifiedType, Value)
	VALUES (@Id, @PropertyName, @ValueType, @FullyQualifiedType, @Value);
GO
CREATE PROCEDURE {CONTEXT_PREFIX}UpdateBlobStatusTable
	@Id UNIQUEIDENTIFIER, @PropertyName NVARCHAR({SIZE_PROPERTIES}), @ValueType NVARCHAR(1), @FullyQualifiedType NVARCHAR(512), @Value VARBINARY(MAX)
AS
	UPDATE {CONTEXT_PREFIX}BlobStatusTable SET ValueType = @ValueType, FullyQualifiedType = @FullyQualifiedType, Value = @Value
	WHERE Id = @Id AND PropertyName = @PropertyName;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}SelectValueBlobStatusTable
	@Id UNIQUEIDENTIFIER, @PropertyName NVARCHAR({SIZE_PROPERTIES})
AS
	SELECT ValueType, Value FROM {CONTEXT_PREFIX}BlobStatusTable WHERE Id = @Id AND PropertyName = @PropertyName;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}HasValueBlobStatusTable
	@Id UNIQUEIDENTIFIER, @PropertyName NVARCHAR({SIZE_PROPERTIES})
AS
	SELECT COUNT(1) FROM {CONTEXT_PREFIX}BlobStatusTable WHERE Id = @Id AND PropertyName = @PropertyName;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}SelectPropertiesBlobStatusTable
	@Id UNIQUEIDENTIFIER
AS
	SELECT PropertyName FROM {CONTEXT_PREFIX}BlobStatusTable WHERE Id = @Id;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}DeleteEntityBlobStatusTable
	@Id UNIQUEIDENTIFIER
AS
	DELETE FROM {CONTEXT_PREFIX}BlobStatusTable WHERE Id = @Id;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}BlobPartReferenced
	@EntityIdBin VARBINARY(MAX)
AS
	SELECT (SELECT COUNT(1) FROM {CONTEXT_PREFIX}BlobStatusTable WHERE ValueType = '2' AND Value = @EntityIdBin)
		+ (SELECT COUNT(1) FROM {CONTEXT_PREFIX}BlobPartsListTable WHERE Value = @EntityIdBin);
GO
CREATE PROCEDURE {CONTEXT_PREFIX}SelectItemsOfTypeBlobStatusTable
	@FullyQualifiedType NVARCHAR(512)
AS
	SELECT Value FROM {CONTEXT_PREFIX}BlobStatusTable WHERE FullyQualifiedType = @FullyQualifiedType
	UNION
	SELECT Value FROM {CONTEXT_PREFIX}BlobPartsListTable WHERE FullyQualifiedType = @FullyQualifiedType;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}AddBlobPartsListTable
	@Id UNIQUEIDENTIFIER, @Position INT, @Value VARBINARY(MAX), @FullyQualifiedType NVARCHAR(MAX)
AS
	UPDATE {CONTEXT_PREFIX}BlobPartsListTable SET Position = Position + 1 WHERE Id = @Id AND Position >= @Position;
	INSERT INTO {CONTEXT_PREFIX}BlobPartsListTable (Id, Position, FullyQualifiedType, Value)
	VALUES (@Id, @Position, @FullyQualifiedType, @Value);
GO
CREATE PROCEDURE {CONTEXT_PREFIX}UpdateBlobPartsListTable
	@Id UNIQUEIDENTIFIER, @Position INT, @Value VARBINARY(MAX), @FullyQualifiedType NVARCHAR(MAX)
AS
	UPDATE {CONTEXT_PREFIX}BlobPartsListTable SET FullyQualifiedType = @FullyQualifiedType, Value = @Value
	WHERE Id = @Id AND Position = @Position;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}DeleteBlobPartsListTableEntity
	@Id UNIQUEIDENTIFIER, @Position INT
AS
	DELETE FROM {CONTEXT_PREFIX}BlobPartsListTable WHERE Id = @Id AND Position = @Position;
	UPDATE {CONTEXT_PREFIX}BlobPartsListTable SET Position = Position - 1 WHERE Id = @Id AND Position > @Position;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}CountBlobPartsListTable
	@Id UNIQUEIDENTIFIER
AS
	SELECT COUNT(1) FROM {CONTEXT_PREFIX}BlobPartsListTable WHERE Id = @Id;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}DeleteBlobPartsListTable
	@Id UNIQUEIDENTIFIER
AS
	DELETE FROM {CONTEXT_PREFIX}BlobPartsListTable WHERE Id = @Id;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}SelectBlobPartsListTable
	@Id UNIQUEIDENTIFIER
AS
	SELECT Position, FullyQualifiedType, Value FROM {CONTEXT_PREFIX}BlobPartsListTable WHERE Id = @Id ORDER BY Position;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}SelectBlobPartsListTableEntity
	@Id UNIQUEIDENTIFIER, @Position INT
AS
	SELECT FullyQualifiedType, Value FROM {CONTEXT_PREFIX}BlobPartsListTable WHERE Id = @Id AND Position = @Position;
GO
CREATE PROCEDURE {CONTEXT_PREFIX}SelectBlobPartsListTableEntityByEntityId
	@Id UNIQUEIDENTIFIER, @EntityId VARBINARY(MAX)
AS
	SELECT Position, FullyQualifiedType, Value FROM {CONTEXT_PREFIX}BlobPartsListTable
	WHERE Id = @Id AND Position = (SELECT MIN(Position) FROM {CONTEXT_PREFIX}BlobPartsListTable WHERE Id = @Id AND Value = @EntityId);
GO
CREATE PROCEDURE {CONTEXT_PREFIX}CopyRangeBlobPartsListTable
	@SourceCollectionId UNIQUEIDENTIFIER, @DestinationCollectionId UNIQUEIDENTIFIER, @InitialPosition INT, @NumItems INT
AS
	INSERT INTO {CONTEXT_PREFIX}BlobPartsListTable (Id, Position, FullyQualifiedType, Value)
	SELECT @DestinationCollectionId, Position - @InitialPosition, FullyQualifiedType, Value FROM {CONTEXT_PREFIX}BlobPartsListTable
	WHERE Id = @SourceCollectionId AND Position >= @InitialPosition AND Position < @InitialPosition + @NumItems;
GO
