# Quadatec engine: removal. Remove-QuadatecDesktop uninstalls OpenCode Desktop;
# Remove-QuadatecConfiguration deletes its settings, tools and the recorded Quadatec profile.

function Remove-QuadatecDesktop
{
    param([scriptblock]$Status)
    & $Status 'BEGIN desktop removal'
    $exe = Get-QuadatecDesktopExe
    if ($exe)
    {
        $folder = Split-Path -Parent $exe
        $uninstaller = Get-ChildItem -LiteralPath $folder -File | Where-Object { $_.Name -like 'Uninstall*.exe' -or $_.Name -like 'unins*.exe' } | Select-Object -First 1
        if ($uninstaller) { Start-Process -FilePath $uninstaller.FullName -ArgumentList '/S' -Wait -NoNewWindow }
        if (Test-Path -LiteralPath $folder) { Remove-Item -LiteralPath $folder -Recurse -Force }
    }
    & $Status 'OK desktop removal'
}

function Remove-QuadatecConfiguration
{
    param([scriptblock]$Status)
    & $Status 'BEGIN configuration removal'
    foreach ($folder in (Get-QuadatecPath 'Config'), (Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'OpenCode'), (Get-QuadatecPath 'Baseline'))
    {
        if (Test-Path -LiteralPath $folder) { Remove-Item -LiteralPath $folder -Recurse -Force }
    }
    & $Status 'OK configuration removal'
}
