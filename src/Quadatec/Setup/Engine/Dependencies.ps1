# Quadatec engine: portable Python and Pandoc for the skills in the OpenCode config folder.
# Install-QuadatecDependencies installs each tool that a skill needs and that is not already there.

function Install-QuadatecDependencies
{
    param([scriptblock]$Status)
    # Needs follows ValidateSkillDirectory: .py files (Python only) or a whole-word mention in SKILL.md.
    $tools = @(
        @{ Name = 'python'; Exe = 'python.exe'; Version = '3.12.8'; Files = '*.py'; Mention = '(?i)\b(python|python3|py|docx|xlsx|pptx)\b'
           Uri = 'https://www.python.org/ftp/python/3.12.8/python-3.12.8-embed-amd64.zip' },
        @{ Name = 'pandoc'; Exe = 'pandoc.exe'; Version = '3.6'; Files = $null; Mention = '(?i)\b(pandoc|pdf|conversion)\b'
           Uri = 'https://github.com/jgm/pandoc/releases/download/3.6/pandoc-3.6-windows-x86_64.zip' }
    )
    $skills = Join-Path (Get-QuadatecPath 'Config') 'skills'
    $needed = @()
    foreach ($skill in @(Get-ChildItem -LiteralPath $skills -Directory -ErrorAction SilentlyContinue))
    {
        $manifest = Get-ChildItem -LiteralPath $skill.FullName -Filter 'SKILL.md' -File -Recurse | Select-Object -First 1
        if (-not $manifest) { continue }
        $content = [IO.File]::ReadAllText($manifest.FullName)
        foreach ($tool in $tools)
        {
            if ($needed -contains $tool) { continue }
            if ($content -match $tool.Mention -or ($tool.Files -and (Get-ChildItem -LiteralPath $skill.FullName -Filter $tool.Files -File -Recurse | Select-Object -First 1)))
            {
                $needed += $tool
            }
        }
    }

    $done = 0
    foreach ($tool in $tools | Where-Object { $needed -contains $_ })
    {
        Install-QuadatecTool -Tool $tool -Status $Status
        $done++
        & $Status "DEPENDENCIES $done/$($needed.Count)"
    }
}

function Install-QuadatecTool
{
    param([hashtable]$Tool, [scriptblock]$Status)
    $name = $Tool.Name
    $folder = Join-Path (Get-QuadatecPath 'Tools') $name
    & $Status "BEGIN dependency $name"
    try
    {
        # Found on PATH, outside the WindowsApps aliases, or in the per-user tools folder, as IsToolInstalled looks.
        $onPath = $env:PATH -split [IO.Path]::PathSeparator | Where-Object { $_ } | ForEach-Object { Join-Path $_ $Tool.Exe } |
            Where-Object { $_ -notmatch 'windowsapps' -and (Test-Path -LiteralPath $_ -PathType Leaf) -and (Get-Item -LiteralPath $_).Length -gt 0 }
        if ($onPath -or (Test-Path -LiteralPath (Join-Path $folder $Tool.Exe)))
        {
            & $Status "OK dependency $name found"
            return
        }

        & $Status "INSTALL dependency $name $($Tool.Version)"
        $archive = Join-Path ([IO.Path]::GetTempPath()) ("quadatec-$name-" + [Guid]::NewGuid().ToString('N') + '.zip')
        try
        {
            Save-QuadatecDownload -Uri (Get-QuadatecVendorUri $Tool.Uri) -Path $archive -Name $name -Status $Status
            & $Status "EXTRACT $name"
            Expand-Archive -LiteralPath $archive -DestinationPath $folder -Force
        }
        finally { if (Test-Path -LiteralPath $archive) { Remove-Item -LiteralPath $archive -Force } }
        # An archive that holds a single top folder is lifted, so the exe sits in tools/<name>.
        $top = @(Get-ChildItem -LiteralPath $folder)
        if ($top.Count -eq 1 -and $top[0].PSIsContainer)
        {
            foreach ($item in @(Get-ChildItem -LiteralPath $top[0].FullName -Force)) { Move-Item -LiteralPath $item.FullName -Destination $folder }
            Remove-Item -LiteralPath $top[0].FullName -Recurse -Force
        }
        if (-not (Test-Path -LiteralPath (Join-Path $folder $Tool.Exe))) { throw "$($Tool.Exe) is missing after the extraction." }
        & $Status "OK dependency $name installed"
    }
    catch
    {
        & $Status "FAIL dependency $name"
        throw
    }
}
