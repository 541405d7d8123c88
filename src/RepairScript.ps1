# RenveRio Assistenza - repair script (embedded in the program, verified by SHA-256 before use).
# Called as: powershell.exe -NoProfile -NonInteractive -ExecutionPolicy Bypass -File script.ps1 -ActionIds "A,B" -RunId yyyyMMdd-HHmmss
# Runs the known actions in the given order, logs each one and keeps a status file up to date.
# Exit code 0 only when every action succeeded, 1 otherwise.
param([string[]]$ActionIds, [string]$RunId)

# -File hands "A,B" over as one string, so everything is joined and split again on ','.
$ids = @((@($ActionIds) -join ',') -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ -ne '' })

# The run id becomes part of the file names, so nothing but yyyyMMdd-HHmmss is accepted.
if ("$RunId" -notmatch '^[0-9]{8}-[0-9]{6}\z') {
    [Console]::Error.WriteLine('RunId non valido: atteso il formato aaaammgg-hhmmss.')
    exit 1
}

$logDir = Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'RenveRio-Assistenza-Logs'
$null = New-Item -ItemType Directory -Force -Path $logDir
$logFile = Join-Path $logDir ("Intervento-$RunId.log")
$statusFile = Join-Path $logDir ("Intervento-$RunId.status.json")
$utf8 = New-Object System.Text.UTF8Encoding($false)

function Write-Log([string]$Text) {
    [System.IO.File]::AppendAllText($logFile, $Text + [Environment]::NewLine, $utf8)
}

# The status is written to a temporary file and then moved, so the program never reads half a file.
function Write-Status([int]$Percent, [string]$Stage, [string]$Details) {
    $json = @{ percent = $Percent; stage = $Stage; details = $Details } | ConvertTo-Json
    $tmp = $statusFile + '.tmp'
    try {
        [System.IO.File]::WriteAllText($tmp, $json, $utf8)
        Move-Item -LiteralPath $tmp -Destination $statusFile -Force
    } catch {
        try { [System.IO.File]::WriteAllText($statusFile, $json, $utf8) } catch { }
    }
}

# Runs one program, writes its output and exit code to the log and returns the exit code.
function Invoke-Native([string]$Exe, [string[]]$Arguments) {
    # Native stderr must not turn into a terminating error (Windows PowerShell 5.1 with 2>&1).
    $ErrorActionPreference = 'Continue'
    Write-Log ('> ' + $Exe + ' ' + ($Arguments -join ' '))
    if (-not (Get-Command $Exe -CommandType Application -ErrorAction SilentlyContinue)) {
        throw "Comando non trovato: $Exe"
    }
    $lines = & $Exe @Arguments 2>&1 | ForEach-Object { "$_" }
    $code = $LASTEXITCODE
    # sfc writes UTF-16; dropping the NUL characters leaves readable text.
    Write-Log ((($lines -join [Environment]::NewLine) -replace "`0", ''))
    Write-Log ("Codice di uscita: $code")
    return $code
}

# Returns $true when the action succeeded.
function Invoke-Action([string]$Id) {
    switch ($Id) {
        'SFC_SCANNOW' { return (Invoke-Native 'sfc' @('/scannow')) -eq 0 }
        'DISM_RESTOREHEALTH' { return (Invoke-Native 'DISM' @('/Online', '/Cleanup-Image', '/RestoreHealth')) -eq 0 }
        'DNS_FLUSH' { return (Invoke-Native 'ipconfig' @('/flushdns')) -eq 0 }
        'SPOOLER_RESTART' {
            # "net stop" fails when the spooler is already stopped; what counts is that it starts again.
            $null = Invoke-Native 'net' @('stop', 'spooler')
            return (Invoke-Native 'net' @('start', 'spooler')) -eq 0
        }
        'CHKDSK_SCAN' { return (Invoke-Native 'chkdsk' @('C:', '/scan')) -eq 0 }
    }
    throw "Azione sconosciuta: $Id"
}

$known = @('SFC_SCANNOW', 'DISM_RESTOREHEALTH', 'DNS_FLUSH', 'SPOOLER_RESTART', 'CHKDSK_SCAN')
Write-Log ('=== Intervento RenveRio ' + $RunId + ' - ' + (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + ' - ' + [Environment]::MachineName + ' ===')
Write-Log ('Azioni richieste: ' + ($ids -join ', '))

# An empty plan or an unknown id fails the run before anything is changed.
$unknown = @($ids | Where-Object { $known -notcontains $_ })
if ($ids.Count -eq 0 -or $unknown.Count -gt 0) {
    $msg = if ($ids.Count -eq 0) { 'Nessuna azione richiesta.' } else { 'Azioni sconosciute: ' + ($unknown -join ', ') }
    Write-Log ($msg + ' Nessuna azione eseguita.')
    Write-Status 100 'Intervento non eseguito' $msg
    [Console]::Error.WriteLine($msg)
    exit 1
}

$summary = @()
$failed = 0
for ($i = 0; $i -lt $ids.Count; $i++) {
    $id = $ids[$i]
    Write-Status ([int]($i * 100 / $ids.Count)) ("In esecuzione: $id") (($summary + "$id in corso...") -join [Environment]::NewLine)
    Write-Log ''
    Write-Log ("--- $id - inizio " + (Get-Date -Format 'HH:mm:ss') + ' ---')
    try {
        $ok = Invoke-Action $id
    } catch {
        Write-Log ('Errore: ' + $_.Exception.Message)
        $ok = $false
    }
    if ($ok) { $summary += "$id - completata" } else { $summary += "$id - NON riuscita"; $failed++ }
    Write-Log ("--- $id - " + $(if ($ok) { 'OK' } else { 'ERRORE' }) + ' ---')
    Write-Status ([int](($i + 1) * 100 / $ids.Count)) ("Completata: $id") ($summary -join [Environment]::NewLine)
}

Write-Log ''
if ($failed -eq 0) {
    Write-Log 'Esito: tutte le azioni completate.'
    Write-Status 100 'Intervento completato' ($summary -join [Environment]::NewLine)
    exit 0
}
Write-Log ("Esito: $failed azioni non riuscite.")
Write-Status 100 'Intervento concluso con errori' ($summary -join [Environment]::NewLine)
exit 1
