# Quadatec engine: Invoke-QuadatecSetup installs, upgrades or removes OpenCode Desktop with the
# Quadatec profile, with the hashtable that RunEngine passes (Key, Config, Mode, Profile,
# RecordBaseline, Status). The helpers below read and write OpenCode configs for it and for the
# profile update.

function Get-QuadatecPath
{
    param([string]$Name)
    # The folders the wizard uses, taken from the same special folders as the C# code.
    $localData = [Environment]::GetFolderPath('LocalApplicationData')
    switch ($Name)
    {
        'Config' { [IO.Path]::Combine([Environment]::GetFolderPath('UserProfile'), '.config', 'opencode') }
        'Tools' { [IO.Path]::Combine($localData, 'OpenCode', 'tools') }
        'Baseline' { [IO.Path]::Combine($localData, 'Quadatec', 'Profile') }
    }
}

function New-QuadatecTable
{
    # A JSON object as an ordered table whose keys compare exactly, so configs merge key by key.
    New-Object Collections.Specialized.OrderedDictionary ([StringComparer]::Ordinal)
}

function ConvertTo-QuadatecTable
{
    param($Value)
    if ($Value -is [Management.Automation.PSCustomObject])
    {
        $table = New-QuadatecTable
        foreach ($property in $Value.PSObject.Properties) { $table[$property.Name] = ConvertTo-QuadatecTable $property.Value }
        return $table
    }
    if ($Value -is [Array]) { return , @(foreach ($item in $Value) { , (ConvertTo-QuadatecTable $item) }) }
    $Value
}

function Read-QuadatecConfig
{
    param([string]$Path)
    # JSONC is read as DetectInstalledEnvironment reads it: comments, then trailing commas, are
    # dropped outside strings.
    $text = [IO.File]::ReadAllText($Path)
    $text = [regex]::Replace($text, '(?s)"(?:\\.|[^"\\])*"|/\*.*?\*/|//[^\r\n]*', { param($match) if ($match.Value.StartsWith('"')) { $match.Value } else { ' ' } })
    $text = [regex]::Replace($text, '(?s)"(?:\\.|[^"\\])*"|,(?=\s*[}\]])', { param($match) if ($match.Value -eq ',') { '' } else { $match.Value } })
    ConvertTo-QuadatecTable ($text | ConvertFrom-Json)
}

function Write-QuadatecConfig
{
    param([string]$Path, $Config)
    $null = New-Item -ItemType Directory -Force -Path (Split-Path -Parent $Path)
    [IO.File]::WriteAllText($Path, (ConvertTo-Json $Config -Depth 64), (New-Object Text.UTF8Encoding $false))
}

function Find-QuadatecConfig
{
    # The user's config file: opencode.jsonc before opencode.json, as the wizard looks.
    foreach ($name in 'opencode.jsonc', 'opencode.json')
    {
        $path = Join-Path (Get-QuadatecPath 'Config') $name
        if (Test-Path -LiteralPath $path) { return $path }
    }
}

function Set-QuadatecApiKey
{
    param($Config, [string]$Key)
    # The key lives where DetectInstalledEnvironment reads it: providers.quadatec.settings.apiKey.
    $node = $Config
    foreach ($name in 'providers', 'quadatec', 'settings')
    {
        if ($node[$name] -isnot [Collections.IDictionary]) { $node[$name] = New-QuadatecTable }
        $node = $node[$name]
    }
    $node['apiKey'] = $Key
}

function Merge-QuadatecConfig
{
    param($Existing, $Reference)
    # The reference's values win, keys only in the existing config stay, and objects merge deeply.
    foreach ($name in @($Reference.Keys))
    {
        if ($Existing[$name] -is [Collections.IDictionary] -and $Reference[$name] -is [Collections.IDictionary]) { Merge-QuadatecConfig $Existing[$name] $Reference[$name] }
        else { $Existing[$name] = $Reference[$name] }
    }
}

function Copy-QuadatecSkills
{
    param([string]$ProfileFolder)
    $skills = Join-Path $ProfileFolder 'skills'
    if (-not (Test-Path -LiteralPath $skills)) { return }
    $target = Join-Path (Get-QuadatecPath 'Config') 'skills'
    $null = New-Item -ItemType Directory -Force -Path $target
    Copy-Item -Path (Join-Path $skills '*') -Destination $target -Recurse -Force
}

function Save-QuadatecBaseline
{
    param([string]$ProfileFolder)
    # The profile as installed; the profile update merges against it.
    $baseline = Get-QuadatecPath 'Baseline'
    $null = New-Item -ItemType Directory -Force -Path $baseline
    foreach ($name in 'profile.json', 'opencode.jsonc') { Copy-Item -LiteralPath (Join-Path $ProfileFolder $name) -Destination $baseline -Force }
}

function Invoke-QuadatecSetup
{
    param([hashtable]$Setup)
    $Status = $Setup.Status
    if ($Setup.Mode -eq 'remove' -or $Setup.Mode -eq 'purge')
    {
        Remove-QuadatecDesktop -Status $Status
        if ($Setup.Mode -eq 'purge') { Remove-QuadatecConfiguration -Status $Status }
        return
    }
    if ($Setup.Mode -ne 'replace' -and $Setup.Mode -ne 'merge') { throw "Unknown mode '$($Setup.Mode)'." }

    & $Status 'BEGIN embedded profile extraction'
    $profileFolder = Join-Path ([IO.Path]::GetTempPath()) ('quadatec-profile-' + [Guid]::NewGuid().ToString('N'))
    try
    {
        Expand-Archive -LiteralPath $Setup.Profile -DestinationPath $profileFolder
        $version = ([IO.File]::ReadAllText((Join-Path $profileFolder 'profile.json')) | ConvertFrom-Json).version
        & $Status "OK embedded profile $version"

        Install-QuadatecDesktop -Status $Status
        Install-QuadatecDependencies -Status $Status

        & $Status 'BEGIN configuration write'
        $reference = if ($Setup.Config) { $Setup.Config } else { Join-Path $profileFolder 'opencode.jsonc' }
        $existing = Find-QuadatecConfig
        $config = Read-QuadatecConfig $reference
        if ($Setup.Mode -eq 'merge' -and $existing)
        {
            $merged = Read-QuadatecConfig $existing
            Merge-QuadatecConfig $merged $config
            $config = $merged
        }
        Set-QuadatecApiKey $config $Setup.Key
        $target = if ($existing) { $existing } else { Join-Path (Get-QuadatecPath 'Config') 'opencode.jsonc' }
        Write-QuadatecConfig $target $config
        Copy-QuadatecSkills $profileFolder
        $null = Read-QuadatecConfig $target
        & $Status 'OK configuration parsed after writing'

        if ($Setup.RecordBaseline) { Save-QuadatecBaseline $profileFolder }
    }
    finally { if (Test-Path -LiteralPath $profileFolder) { Remove-Item -LiteralPath $profileFolder -Recurse -Force } }
}
