# Stand-in for the Windows service manager on Linux, where pwsh has no *-Service cmdlets and there is no SCM.
# Keeps each registered service in stubs/state/<Name>/ (its binary, start type and process id), starts the
# binary in the background and stops it by its process id. Only what install-service.ps1, uninstall-service.ps1
# and MailPrintConfig call: New-Service, Get-Service, Start-Service, Stop-Service and `sc.exe delete`.

$script:State = Join-Path (Split-Path $PSScriptRoot) 'state'

function New-Service {
    param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$BinaryPathName,
          [string]$DisplayName, [string]$Description, [string]$StartupType = 'Manual')
    $dir = Join-Path $script:State $Name
    if (Test-Path $dir) { throw "Dienst '$Name' ist bereits vorhanden." }
    New-Item -ItemType Directory -Path $dir | Out-Null
    Set-Content (Join-Path $dir 'binary') $BinaryPathName.Trim('"')
    Set-Content (Join-Path $dir 'starttype') $StartupType
    Get-Service -Name $Name
}

function Get-Service {
    param([Parameter(Mandatory)][string]$Name)
    $dir = Join-Path $script:State $Name
    if (-not (Test-Path $dir)) { throw "Dienst '$Name' nicht gefunden." }
    $pidFile = Join-Path $dir 'pid'
    $running = (Test-Path $pidFile) -and (Get-Process -Id (Get-Content $pidFile) -ErrorAction SilentlyContinue)
    [pscustomobject]@{
        Name           = $Name
        Status         = if ($running) { 'Running' } else { 'Stopped' }
        StartType      = Get-Content (Join-Path $dir 'starttype')
        BinaryPathName = Get-Content (Join-Path $dir 'binary')
    }
}

function Start-Service {
    param([Parameter(Mandatory)][string]$Name)
    $service = Get-Service -Name $Name
    if ($service.Status -eq 'Running') { return }
    $dir  = Join-Path $script:State $Name
    $proc = Start-Process -FilePath $service.BinaryPathName -WorkingDirectory (Split-Path $service.BinaryPathName) -PassThru `
                          -RedirectStandardOutput (Join-Path $dir 'out.log') -RedirectStandardError (Join-Path $dir 'err.log')
    Set-Content (Join-Path $dir 'pid') $proc.Id
}

function Stop-Service {
    param([Parameter(Mandatory)][string]$Name, [switch]$Force)
    $service = Get-Service -Name $Name
    $pidFile = Join-Path $script:State $Name 'pid'
    if ($service.Status -eq 'Running') { Stop-Process -Id (Get-Content $pidFile) }
    Remove-Item $pidFile -ErrorAction SilentlyContinue
}

function sc.exe {
    param([string]$Command, [string]$Name)
    if ($Command -ne 'delete') { throw "sc.exe $Command wird von diesem Stand-in nicht nachgebildet." }
    $dir = Join-Path $script:State $Name
    $global:LASTEXITCODE = if (Test-Path $dir) { Remove-Item $dir -Recurse; 0 } else { 1060 }
}
