-- The table that BusinessNameTranslator reads, in a database that has the Config schema.
CREATE TABLE [Config].[MappingTranslation] (
    [Sourcesystem] NVARCHAR(100),
    [Casestatus] NVARCHAR(100),
    [Businesstranslation] NVARCHAR(200)
);
