# Registriert publish\MailPrint.exe (neben diesem Skript) als automatisch startenden Windows-Dienst 'MailPrint'.
# Für Windows PowerShell 5.1, als Administrator. Ein Fehler beendet das Skript mit einem Exit-Code ungleich 0.
$ErrorActionPreference = 'Stop'

$exe = Join-Path (Join-Path $PSScriptRoot 'publish') 'MailPrint.exe'
if (-not (Test-Path $exe)) { throw "MailPrint.exe nicht gefunden: $exe" }

New-Service -Name 'MailPrint' -BinaryPathName "`"$exe`"" -DisplayName 'MailPrint' `
            -Description 'Automatischer PDF-Druck per E-Mail und REST API.' -StartupType Automatic | Out-Null
Write-Host "Dienst 'MailPrint' installiert: $exe"
