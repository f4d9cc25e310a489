-- Replaces the account's features with <features><feature>CODE</feature>...</features>.
CREATE PROCEDURE dbo.ReplaceProviderFeatures
    @ProviderAccountId bigint,
    @FeaturesXml xml
AS
BEGIN
    SET NOCOUNT ON;
    DELETE dbo.ProviderFeature WHERE ProviderAccountId = @ProviderAccountId;
    INSERT dbo.ProviderFeature(ProviderAccountId, FeatureCode)
    SELECT DISTINCT @ProviderAccountId, f.value(N'.', N'nvarchar(200)')
    FROM @FeaturesXml.nodes(N'/features/feature') AS x(f);
END;
