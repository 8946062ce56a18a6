# Quadatec engine: OpenCode Desktop. Get-QuadatecDesktopExe finds OpenCode.exe where
# DetectInstalledEnvironment looks; Install-QuadatecDesktop installs it when it is missing.

function Get-QuadatecDesktopExe
{
    $perUser = [IO.Path]::Combine([Environment]::GetFolderPath('LocalApplicationData'), 'Programs', 'ai.opencode.desktop', 'OpenCode.exe')
    if (Test-Path -LiteralPath $perUser) { return $perUser }
    $machine = [IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'), 'OpenCode', 'OpenCode.exe')
    if (Test-Path -LiteralPath $machine) { return $machine }
}

function Install-QuadatecDesktop
{
    param([scriptblock]$Status)
    if (Get-QuadatecDesktopExe) { return }
    & $Status 'BEGIN OpenCode Desktop installation'
    $installer = Join-Path ([IO.Path]::GetTempPath()) ('opencode-desktop-' + [Guid]::NewGuid().ToString('N') + '.exe')
    try
    {
        Save-QuadatecDownload -Uri (Get-QuadatecVendorUri 'https://github.com/sst/opencode/releases/latest/download/opencode-desktop-windows-x64.exe') -Path $installer -Name 'opencode-desktop' -Status $Status
        # Where PowerShell 7 stands in for Windows PowerShell, the download needs its run bit.
        if ([Environment]::OSVersion.Platform -eq 'Unix') { & chmod +x $installer }
        $process = Start-Process -FilePath $installer -ArgumentList '/S' -Wait -PassThru -NoNewWindow
        if ($process.ExitCode -ne 0) { throw "OpenCode Desktop installer failed (exit code $($process.ExitCode))." }
    }
    finally { if (Test-Path -LiteralPath $installer) { Remove-Item -LiteralPath $installer -Force } }
    if (-not (Get-QuadatecDesktopExe)) { throw 'OpenCode.exe is missing after the installation.' }
    & $Status 'OK OpenCode Desktop executable found'
}
