-- Settings the auto-reply store only updates and the scheduler switch (on), then the schema version
-- this bundle reaches.
INSERT dbo.ProductSetting(SettingKey, SettingValue, UpdatedUtc) VALUES
    (N'AutoReply.Enabled', N'true', SYSUTCDATETIME()),
    (N'AutoReply.AllowUnknownNumbers', N'false', SYSUTCDATETIME()),
    (N'AutoReply.UnknownCommandReturnsMenu', N'true', SYSUTCDATETIME()),
    (N'AutoReply.StatementMaxDays', N'31', SYSUTCDATETIME()),
    (N'Scheduler.IsEnabled', N'true', SYSUTCDATETIME());

INSERT dbo.ProductSchemaVersion(VersionNo) VALUES (31);
