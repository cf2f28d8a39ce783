# Undoes what MelsaNia-Setup did: quits MelsaNia, removes its shortcuts, its uninstall entry and its folder.
$folder = $PSScriptRoot
# The elevated VPN helper outlives Stop-Process; removing its config tells it to end.
Remove-Item (Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'MelsaNia\tunnel.json') -ErrorAction SilentlyContinue
Get-Process MelsaNia -ErrorAction SilentlyContinue | Stop-Process -Force
Start-Sleep -Seconds 1
foreach ($shortcuts in [Environment]::GetFolderPath('Desktop'), [Environment]::GetFolderPath('Programs')) {
    Remove-Item (Join-Path $shortcuts 'MelsaNia.lnk') -ErrorAction SilentlyContinue
}
Remove-Item 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\MelsaNia' -Recurse -ErrorAction SilentlyContinue
Set-Location $env:TEMP
Remove-Item $folder -Recurse -Force
