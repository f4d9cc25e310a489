# Stops and removes the Worker service before the product is uninstalled. Run elevated by the
# installed Desktop's before-uninstall hook (InstalledWorkerServiceLifecycle). The data root, the
# Product DB and the logs are left as they are.
# Exit 0 when the service is gone or was never installed; 1, with the reason, when it can't be
# stopped within -TimeoutSeconds or removed.
param(
    [string]$ServiceName = 'Cyrilia.WhatsApp.Worker',
    [int]$TimeoutSeconds = 12
)

$ErrorActionPreference = 'Stop'

try {
    $service = Get-Service -Name $ServiceName -ErrorAction SilentlyContinue
    if (-not $service) { Write-Host "The $ServiceName service is not installed."; exit 0 }

    if ($service.Status -ne 'Stopped') {
        if ($service.Status -ne 'StopPending') { $service.Stop() }
        $service.WaitForStatus('Stopped', [TimeSpan]::FromSeconds($TimeoutSeconds))
    }

    # Windows PowerShell has no Remove-Service; the service is deleted through its CIM instance.
    $result = Get-CimInstance Win32_Service -Filter "Name='$ServiceName'" | Invoke-CimMethod -MethodName Delete
    if ($result -and $result.ReturnValue -ne 0) { throw "The service could not be removed (code $($result.ReturnValue))." }
    Write-Host "The $ServiceName service was stopped and removed."
    exit 0
} catch {
    Write-Host "The $ServiceName service was not removed: $($_.Exception.Message)"
    exit 1
}
