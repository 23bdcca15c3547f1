# Copies the pack's mod zips into the game's data folder, keeping each file it replaces in a backup folder.
# With -Restore it removes the pack's mods and moves the kept files back.
param([switch]$Restore)
$ErrorActionPreference = 'Stop'

$data = Join-Path ([Environment]::GetFolderPath('ApplicationData', 'DoNotVerify')) 'VintagestoryData'
$mods = Join-Path $data 'Mods'
$backup = Join-Path $data 'World-of-me-1.22.7-backup'
$packMods = Get-ChildItem -LiteralPath (Join-Path $PSScriptRoot 'Mods') -Filter *.zip

if ($Restore) {
    foreach ($mod in $packMods) {
        $installed = Join-Path $mods $mod.Name
        if (Test-Path -LiteralPath $installed) { Remove-Item -LiteralPath $installed }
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
    # A repeated install keeps the file that was there first, not the pack's own copy.
    if ((Test-Path -LiteralPath $installed) -and -not (Test-Path -LiteralPath $saved)) {
        Move-Item -LiteralPath $installed -Destination $saved
    }
    Copy-Item -LiteralPath $mod.FullName -Destination $installed
    Write-Host "Установлен: $($mod.Name)"
}
Write-Host "Готово: моды в $mods. Откат: Restore.cmd."
