# Copies the pack's mod zips into the game's data folder, keeping each file it replaces in a backup folder.
# With -Restore it removes the pack's own copies and moves the kept files back.
param([switch]$Restore)
$ErrorActionPreference = 'Stop'

$data = Join-Path ([Environment]::GetFolderPath('ApplicationData', 'DoNotVerify')) 'VintagestoryData'
$mods = Join-Path $data 'Mods'
$backup = Join-Path $data 'World-of-me-1.22.7-backup'
$packMods = Get-ChildItem -LiteralPath (Join-Path $PSScriptRoot 'Mods') -Filter *.zip
# True when the file in Mods is the pack's own copy of the mod (same bytes).
function IsPackCopy($path, $mod) { (Test-Path -LiteralPath $path) -and (Get-FileHash -LiteralPath $path).Hash -eq (Get-FileHash -LiteralPath $mod.FullName).Hash }

if ($Restore) {
    foreach ($mod in $packMods) {
        $installed = Join-Path $mods $mod.Name
        if (IsPackCopy $installed $mod) { Remove-Item -LiteralPath $installed }
    }
    if (Test-Path -LiteralPath $backup) {
        Get-ChildItem -LiteralPath $backup | Move-Item -Destination $mods
        Remove-Item -LiteralPath $backup
    }
    Write-Host "Откат выполнен: моды комплекта удалены из $mods, прежние файлы возвращены."
    exit 0
}

New-Item -ItemType Directory -Force -Path $mods, $backup | Out-Null
foreach ($mod in $packMods) {
    $installed = Join-Path $mods $mod.Name
    $saved = Join-Path $backup $mod.Name
    # Only a file that is not the pack's own copy is kept, and a repeated install keeps the one that was there first.
    if ((Test-Path -LiteralPath $installed) -and -not (IsPackCopy $installed $mod) -and -not (Test-Path -LiteralPath $saved)) {
        Move-Item -LiteralPath $installed -Destination $saved
    }
    Copy-Item -LiteralPath $mod.FullName -Destination $installed
    Write-Host "Установлен: $($mod.Name)"
}
Write-Host "Готово: моды в $mods. Откат: Restore.cmd."
