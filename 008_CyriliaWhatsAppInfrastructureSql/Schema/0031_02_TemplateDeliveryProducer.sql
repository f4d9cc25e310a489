-- Every (producer kind, producer id, document type) that may hold a template delivery binding.
CREATE VIEW dbo.TemplateDeliveryProducer AS
SELECT CAST(1 AS tinyint) AS ProducerKind, s.AccountOperationSettingId AS ProducerId,
    CAST(CASE s.OperationCode WHEN N'TransferOutgoing' THEN 2 ELSE 3 END AS tinyint) AS DocumentType
FROM dbo.AccountOperationSetting s
WHERE s.OperationCode IN (N'TransferOutgoing', N'TransferDisbursed')
UNION ALL
SELECT CAST(2 AS tinyint), d.AccountGroupDeliverySettingId, d.DocumentType
FROM dbo.AccountGroupDeliverySetting d
UNION ALL
SELECT CAST(3 AS tinyint), j.ScheduledJobId,
    CAST(CASE j.TaskKind WHEN 1 THEN 1 WHEN 4 THEN 6 WHEN 10 THEN 4 ELSE 0 END AS tinyint)
FROM dbo.ScheduledJob j
WHERE j.TaskKind IN (1, 3, 4, 5, 6, 10)
UNION ALL
SELECT CAST(4 AS tinyint), c.AutoReplyCommandId,
    CAST(CASE WHEN c.ActionCode = N'Account.BalanceConfirmation' THEN 1
        WHEN c.ActionCode = N'Currency.ExchangeRates' THEN 4
        WHEN c.ActionCode LIKE N'Statement.Detailed.%' THEN 0 ELSE 5 END AS tinyint)
FROM dbo.AutoReplyCommand c
WHERE c.ActionCode IN (N'Account.BalanceConfirmation', N'Currency.ExchangeRates', N'Report.Outgoing.SpecificMonth')
    OR c.ActionCode LIKE N'Statement.Detailed.%' OR c.ActionCode LIKE N'Notifications.%'
UNION ALL
SELECT CAST(5 AS tinyint), r.DailyEntryRuleId, CAST(7 AS tinyint)
FROM dbo.DailyEntryDocumentRule r
WHERE r.IsDeleted = 0;
