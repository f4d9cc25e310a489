-- Settings the auto-reply store only updates, then the schema version this bundle reaches.
INSERT dbo.ProductSetting(SettingKey, SettingValue, UpdatedUtc) VALUES
    (N'AutoReply.Enabled', N'true', SYSUTCDATETIME()),
    (N'AutoReply.AllowUnknownNumbers', N'false', SYSUTCDATETIME()),
    (N'AutoReply.UnknownCommandReturnsMenu', N'true', SYSUTCDATETIME()),
    (N'AutoReply.StatementMaxDays', N'31', SYSUTCDATETIME());

INSERT dbo.ProductSchemaVersion(VersionNo) VALUES (31);
