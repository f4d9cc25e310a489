-- Latest heartbeat of a worker service, with the database clock for the staleness decision.
CREATE PROCEDURE dbo.WorkerDiagnostics_GetLatest
    @ServiceName nvarchar(200)
AS
BEGIN
    SET NOCOUNT ON;
    SELECT TOP (1) ServiceName, InstanceId, MachineName, ProcessId, ApplicationVersion,
        StartedUtc, LastHeartbeatUtc, StoppedUtc, SYSUTCDATETIME() AS DatabaseUtc
    FROM dbo.WorkerHeartbeat
    WHERE ServiceName = @ServiceName
    ORDER BY LastHeartbeatUtc DESC;
END;
