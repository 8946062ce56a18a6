# Quadatec engine: the profile update behind «Проверить обновления». It prints the QUADATEC_APP,
# QUADATEC_OFFER and QUADATEC_RESULT lines that RunEngine reads, and after an offer reads RunEngine's
# answer line.

function Merge-QuadatecProfile
{
    param($Base, $User, $New)
    # Where the user's value still equals the base, the new profile's value is taken; else the user's
    # stays. Objects on both sides merge key by key.
    $result = New-QuadatecTable
    foreach ($name in @($User.Keys) + @($New.Keys | Where-Object { -not $User.Contains($_) }))
    {
        $inUser = $User.Contains($name)
        $inBase = $Base -is [Collections.IDictionary] -and $Base.Contains($name)
        $original = $null
        if ($inBase) { $original = $Base[$name] }
        if ($User[$name] -is [Collections.IDictionary] -and $New[$name] -is [Collections.IDictionary])
        {
            $result[$name] = Merge-QuadatecProfile $original $User[$name] $New[$name]
        }
        elseif ($inUser -eq $inBase -and (-not $inUser -or (ConvertTo-Json $User[$name] -Depth 64 -Compress) -ceq (ConvertTo-Json $original -Depth 64 -Compress)))
        {
            if ($New.Contains($name)) { $result[$name] = $New[$name] }
        }
        elseif ($inUser) { $result[$name] = $User[$name] }
    }
    $result
}

function Invoke-QuadatecInteractiveProfileUpdate
{
    param([string]$LegacyPackage, [string]$SettingsJson, [string]$InstallerVersion)
    $channel = ($SettingsJson | ConvertFrom-Json).uri
    if (-not $channel) { [Console]::WriteLine('QUADATEC_RESULT: unconfigured'); return }
    $manifest = Get-QuadatecChannelManifest $channel
    $installer = $manifest.installer
    if ($installer -and [version]$installer.version -gt [version]$InstallerVersion)
    {
        [Console]::WriteLine("QUADATEC_APP: $($installer.version) $($installer.path) $($installer.sha256)")
        return
    }
    $offered = $manifest.profile
    if ([version]$offered.installer -gt [version]$InstallerVersion) { [Console]::WriteLine('QUADATEC_RESULT: incompatible'); return }

    $work = Join-Path ([IO.Path]::GetTempPath()) ('quadatec-update-' + [Guid]::NewGuid().ToString('N'))
    $null = New-Item -ItemType Directory -Path $work
    try
    {
        # The installed profile is the recorded baseline, else the legacy package this build embeds.
        $installed = Get-QuadatecPath 'Baseline'
        if (-not (Test-Path -LiteralPath (Join-Path $installed 'profile.json')))
        {
            $installed = Join-Path $work 'legacy'
            Expand-Archive -LiteralPath $LegacyPackage -DestinationPath $installed
        }
        $current = ([IO.File]::ReadAllText((Join-Path $installed 'profile.json')) | ConvertFrom-Json).version
        if ([version]$current -ge [version]$offered.version) { [Console]::WriteLine('QUADATEC_RESULT: current'); return }

        [Console]::WriteLine("QUADATEC_OFFER: $current $($offered.version)")
        if ([Console]::ReadLine() -ne 'apply-stop') { [Console]::WriteLine('QUADATEC_RESULT: unchanged'); return }
        if (Get-Process -Name 'OpenCode', 'OpenCode.Desktop', 'opencode-cli' -ErrorAction SilentlyContinue) { [Console]::WriteLine('QUADATEC_RESULT: running'); return }

        $package = Join-Path $work 'profile.zip'
        Save-QuadatecDownload -Uri (New-Object Uri ([Uri]$channel), $offered.path).AbsoluteUri -Path $package -Name 'profile' -Status {} -Sha256 $offered.sha256
        $newProfile = Join-Path $work 'new'
        Expand-Archive -LiteralPath $package -DestinationPath $newProfile

        $base = Read-QuadatecConfig (Join-Path $installed 'opencode.jsonc')
        $existing = Find-QuadatecConfig
        $user = $base
        if ($existing) { $user = Read-QuadatecConfig $existing }
        $config = Merge-QuadatecProfile $base $user (Read-QuadatecConfig (Join-Path $newProfile 'opencode.jsonc'))
        # The key is the user's, whatever the profiles hold.
        $key = $user
        foreach ($name in 'providers', 'quadatec', 'settings', 'apiKey') { $key = if ($key -is [Collections.IDictionary]) { $key[$name] } }
        if ($key -is [string]) { Set-QuadatecApiKey $config $key }
        if (-not $existing) { $existing = Join-Path (Get-QuadatecPath 'Config') 'opencode.jsonc' }
        Write-QuadatecConfig $existing $config
        Copy-QuadatecSkills $newProfile
        Save-QuadatecBaseline $newProfile
        [Console]::WriteLine("QUADATEC_RESULT: installed $($offered.version)")
    }
    finally { Remove-Item -LiteralPath $work -Recurse -Force }
}
