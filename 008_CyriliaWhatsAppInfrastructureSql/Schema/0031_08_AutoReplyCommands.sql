-- Built-in auto-reply commands, one for each action code the request router hands to a handler:
-- HandlerKind 2 (System) for the menu and activation, 0 (BusinessQuery) for the rest. Each answers
-- to its action code, the name the menu tells the sender to send when it has no legacy number.
INSERT dbo.AutoReplyCommand(ActionCode, ServiceName, HandlerKind, UpdatedUtc) VALUES
    (N'System.Menu', N'الخدمات المتوفرة', 2, SYSUTCDATETIME()),
    (N'Account.Balance', N'رصيد حسابكم', 0, SYSUTCDATETIME()),
    (N'Account.BalanceConfirmation', N'مصادقة الأرصدة', 0, SYSUTCDATETIME()),
    (N'Account.LastTransaction', N'آخر حركة على حسابكم', 0, SYSUTCDATETIME()),
    (N'Transfer.LastIncoming', N'آخر حوالة مستلمة', 0, SYSUTCDATETIME()),
    (N'Transfer.LastOutgoing', N'آخر حوالة مرسلة', 0, SYSUTCDATETIME()),
    (N'Currency.ExchangeRates', N'أسعار الصرف', 0, SYSUTCDATETIME()),
    (N'Statement.Summary.Today', N'ملخص كشف الحساب لليوم', 0, SYSUTCDATETIME()),
    (N'Statement.Summary.Week', N'ملخص كشف الحساب للأسبوع', 0, SYSUTCDATETIME()),
    (N'Statement.Summary.Month', N'ملخص كشف الحساب للشهر', 0, SYSUTCDATETIME()),
    (N'Statement.Detailed.Today', N'كشف حساب تفصيلي لليوم', 0, SYSUTCDATETIME()),
    (N'Statement.Detailed.Week', N'كشف حساب تفصيلي للأسبوع', 0, SYSUTCDATETIME()),
    (N'Statement.Detailed.Month', N'كشف حساب تفصيلي للشهر', 0, SYSUTCDATETIME()),
    (N'Statement.Detailed.Period', N'كشف حساب تفصيلي لفترة محددة', 0, SYSUTCDATETIME()),
    (N'Statement.Detailed.SpecificMonth', N'كشف حساب تفصيلي لشهر محدد', 0, SYSUTCDATETIME()),
    (N'Statement.Detailed.ToToday', N'كشف حساب تفصيلي حتى اليوم', 0, SYSUTCDATETIME()),
    (N'Statement.Detailed.SpecificDayMonth', N'كشف حساب تفصيلي ليوم محدد', 0, SYSUTCDATETIME()),
    (N'Statement.Detailed.CurrencyMonth', N'كشف حساب تفصيلي لعملة في شهر محدد', 0, SYSUTCDATETIME()),
    (N'Notifications.Outgoing.Today', N'إشعارات إرسال الحوالات لليوم', 0, SYSUTCDATETIME()),
    (N'Notifications.Incoming.Today', N'إشعارات استلام الحوالات لليوم', 0, SYSUTCDATETIME()),
    (N'Notifications.DailyEntries.Today', N'إشعارات قيود اليومية لليوم', 0, SYSUTCDATETIME()),
    (N'Notifications.Outgoing.Month', N'إشعارات إرسال الحوالات للشهر', 0, SYSUTCDATETIME()),
    (N'Notifications.Incoming.Month', N'إشعارات استلام الحوالات للشهر', 0, SYSUTCDATETIME()),
    (N'Notifications.DailyEntries.Month', N'إشعارات قيود اليومية للشهر', 0, SYSUTCDATETIME()),
    (N'Notifications.Outgoing.SpecificMonth', N'إشعارات إرسال الحوالات لشهر محدد', 0, SYSUTCDATETIME()),
    (N'Report.Outgoing.SpecificMonth', N'تقرير إرسال الحوالات لشهر محدد', 0, SYSUTCDATETIME()),
    (N'Notification.Activate', N'تفعيل خدمة الإشعارات', 2, SYSUTCDATETIME());

INSERT dbo.AutoReplyAlias(AutoReplyCommandId, AliasText, NormalizedAlias, UpdatedUtc)
SELECT AutoReplyCommandId, ActionCode, LOWER(ActionCode), SYSUTCDATETIME() FROM dbo.AutoReplyCommand;
