# RenveRio Assistenza - read-only diagnosis of this computer (embedded in the program).
# Called as: powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File script.ps1 -Profilo Completa -Destinazione FOLDER
# Writes FOLDER\RenveRio-Diagnosi-yyyyMMdd-HHmmss.txt (UTF-8) and prints its path. Changes nothing.
param([string]$Profilo = 'Completa', [string]$Destinazione)

if (-not $Destinazione) { $Destinazione = (Get-Location).Path }
$null = New-Item -ItemType Directory -Force -Path $Destinazione
$file = Join-Path $Destinazione ('RenveRio-Diagnosi-' + (Get-Date -Format 'yyyyMMdd-HHmmss') + '.txt')
$report = New-Object System.Text.StringBuilder

# Each section runs on its own: an error is written into the report and the next section goes on.
function Add-Section([string]$Title, [scriptblock]$Body) {
    $null = $report.AppendLine('=== ' + $Title + ' ===')
    try {
        $text = & $Body 2>&1 | Out-String
        $null = $report.AppendLine($text.TrimEnd())
    } catch {
        $null = $report.AppendLine('Errore: ' + $_.Exception.Message)
    }
    $null = $report.AppendLine('')
}

$null = $report.AppendLine('RenveRio Assistenza - Diagnosi in sola lettura (profilo ' + $Profilo + ')')
$null = $report.AppendLine('')

Add-Section 'COMPUTER' { 'Nome: ' + [Environment]::MachineName; 'Utente: ' + [Environment]::UserName }
Add-Section 'SISTEMA OPERATIVO' {
    'Versione: ' + [Environment]::OSVersion.VersionString
    'PowerShell: ' + $PSVersionTable.PSVersion
    'Sistema a 64 bit: ' + [Environment]::Is64BitOperatingSystem
}
Add-Section 'DATA E ORA' { Get-Date -Format 'yyyy-MM-dd HH:mm:ss zzz' }
Add-Section 'TEMPO DI ATTIVITA' {
    if (Get-Command Get-Uptime -ErrorAction SilentlyContinue) { $up = Get-Uptime }
    else { $up = (Get-Date) - (Get-CimInstance Win32_OperatingSystem -ErrorAction Stop).LastBootUpTime }
    '{0} giorni, {1} ore, {2} minuti' -f $up.Days, $up.Hours, $up.Minutes
}
Add-Section 'DISCHI' {
    Get-PSDrive -PSProvider FileSystem | Select-Object Name, Root,
        @{ Name = 'Usato (GB)'; Expression = { [math]::Round($_.Used / 1GB, 1) } },
        @{ Name = 'Libero (GB)'; Expression = { [math]::Round($_.Free / 1GB, 1) } } | Format-Table -AutoSize
}
Add-Section 'RETE (ipconfig /all)' { ipconfig /all }
Add-Section 'INFORMAZIONI DI SISTEMA (systeminfo)' { systeminfo }

try {
    [System.IO.File]::WriteAllText($file, $report.ToString(), (New-Object System.Text.UTF8Encoding($true)))
} catch {
    [Console]::Error.WriteLine('Impossibile scrivere il report: ' + $_.Exception.Message)
    exit 1
}
Write-Output $file
exit 0
