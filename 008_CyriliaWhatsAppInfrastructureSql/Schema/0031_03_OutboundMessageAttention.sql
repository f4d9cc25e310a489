-- Failed and dead-letter messages; IsReviewed holds only for a review of the current episode.
CREATE VIEW dbo.OutboundMessageAttention AS
SELECT m.OutboundMessageId,
    CAST(CASE WHEN r.IsReviewed = 1 AND r.State = m.State AND r.StateChangedUtc = m.StateChangedUtc
        AND r.AttemptCount = m.AttemptCount THEN 1 ELSE 0 END AS bit) AS IsReviewed
FROM dbo.OutboundMessage m
LEFT JOIN dbo.OutboundMessageAttentionReview r ON r.OutboundMessageId = m.OutboundMessageId
WHERE m.State IN (6, 7, 10);
