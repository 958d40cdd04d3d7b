# Beendet den Windows-Dienst 'MailPrint' und entfernt ihn.
# Für Windows PowerShell 5.1, als Administrator. Ein Fehler beendet das Skript mit einem Exit-Code ungleich 0.
$ErrorActionPreference = 'Stop'

$service = Get-Service -Name 'MailPrint'
if ($service.Status -ne 'Stopped') { Stop-Service -Name 'MailPrint' -Force }

sc.exe delete MailPrint | Out-Null
if ($LASTEXITCODE -ne 0) { throw "Dienst 'MailPrint' konnte nicht entfernt werden (sc.exe: $LASTEXITCODE)." }
Write-Host "Dienst 'MailPrint' entfernt."
