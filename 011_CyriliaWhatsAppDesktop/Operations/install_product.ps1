# Prepares the Product DB and installs (or repoints) and starts the Worker service. Run as
# Administrator by the setup bootstrapper after msiexec, and by the installed Desktop with -DataRoot.
# The ProductDbInstaller and Worker executables stand in the program folder above Operations\.
# Exit 0 and <data root>\UpdateState\product-installation.completed.json mean installation is done.
param(
    [string]$DataRoot = $(if ($env:CYRILIA_DATA_ROOT) { $env:CYRILIA_DATA_ROOT.Trim() }
        else { Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'Cyrilia\WhatsApp' }),
    [string]$ServiceName = $(if ($env:CYRILIA_WORKER_SERVICE_NAME) { $env:CYRILIA_WORKER_SERVICE_NAME.Trim() }
        else { 'Cyrilia.WhatsApp.Worker' })
)

$ErrorActionPreference = 'Stop'
$programFolder = Split-Path -Parent $PSScriptRoot
$installer = Join-Path $programFolder 'Cyrilia.WhatsApp.ProductDbInstaller.exe'
$worker = Join-Path $programFolder 'Cyrilia.WhatsApp.Worker.exe'
$marker = Join-Path $DataRoot 'UpdateState\product-installation.completed.json'

try {
    Remove-Item -LiteralPath $marker -ErrorAction SilentlyContinue

    # Exit 5: the database is empty; the plan printed above names it, and the administrator
    # confirms by typing that name (the installer checks that it matches).
    & $installer prepare --data-root $DataRoot --service-name $ServiceName
    $code = $LASTEXITCODE
    if ($code -eq 5) {
        $database = Read-Host 'Type the database name shown above to initialize it (leave empty to cancel)'
        if (-not $database) { Write-Host 'Initialization was cancelled.'; exit 5 }
        & $installer initialize --confirm-database $database --data-root $DataRoot
        $code = $LASTEXITCODE
    }
    if ($code -ne 0) { Write-Host "ProductDbInstaller exited with code $code."; exit $code }

    $binaryPath = "`"$worker`" --data-root `"$DataRoot`""
    if (Get-Service -Name $ServiceName -ErrorAction SilentlyContinue) {
        $result = Get-CimInstance Win32_Service -Filter "Name='$ServiceName'" |
            Invoke-CimMethod -MethodName Change -Arguments @{ PathName = $binaryPath; StartMode = 'Automatic' }
        if ($result.ReturnValue -ne 0) { throw "The Worker service could not be changed (code $($result.ReturnValue))." }
    } else {
        New-Service -Name $ServiceName -BinaryPathName $binaryPath -StartupType Automatic `
            -DisplayName 'Cyrilia WhatsApp Worker' | Out-Null
    }
    Restart-Service -Name $ServiceName

    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $marker) | Out-Null
    @{ CompletedUtc = (Get-Date).ToUniversalTime().ToString('o'); ServiceName = $ServiceName; ProgramFolder = $programFolder } |
        ConvertTo-Json | Set-Content -LiteralPath $marker -Encoding UTF8
    Write-Host "Product DB is ready and the $ServiceName service is running."
    exit 0
} catch {
    Write-Host "Installation did not complete: $($_.Exception.Message)"
    exit 1
}
