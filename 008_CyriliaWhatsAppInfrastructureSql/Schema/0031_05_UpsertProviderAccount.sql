-- Inserts or refreshes the provider account with this code, address and user; returns its id.
CREATE PROCEDURE dbo.UpsertProviderAccount
    @ProviderCode nvarchar(50),
    @BaseUrl nvarchar(500),
    @UserName nvarchar(200),
    @CustomerId nvarchar(100),
    @CompanyName nvarchar(250)
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @Id bigint;
    SELECT @Id = ProviderAccountId FROM dbo.ProviderAccount WITH (UPDLOCK, HOLDLOCK)
    WHERE ProviderCode = @ProviderCode AND BaseUrl = @BaseUrl
        AND (UserName = @UserName OR (UserName IS NULL AND @UserName IS NULL));
    IF @Id IS NULL
    BEGIN
        INSERT dbo.ProviderAccount(ProviderCode, BaseUrl, UserName, CustomerId, CompanyName, IsEnabled, UpdatedUtc)
        VALUES(@ProviderCode, @BaseUrl, @UserName, @CustomerId, @CompanyName, 1, SYSUTCDATETIME());
        SET @Id = CAST(SCOPE_IDENTITY() AS bigint);
    END
    ELSE
        UPDATE dbo.ProviderAccount SET CustomerId = @CustomerId, CompanyName = @CompanyName,
            IsEnabled = 1, UpdatedUtc = SYSUTCDATETIME()
        WHERE ProviderAccountId = @Id;
    SELECT @Id;
END;
