# Quadatec engine: downloads and the release channel. Save-QuadatecDownload fetches and checks a file,
# Get-QuadatecVendorUri points a vendor's official address at the QUADATEC_MIRROR when it is set, and
# Get-QuadatecChannelManifest reads the channel's channel.json.

function Get-QuadatecVendorUri
{
    param([string]$Uri)
    # A mirror serves each vendor download under the file name of its official address.
    if ($env:QUADATEC_MIRROR) { return $env:QUADATEC_MIRROR.TrimEnd('/') + '/' + ([Uri]$Uri).Segments[-1] }
    $Uri
}

function Save-QuadatecDownload
{
    param([string]$Uri, [string]$Path, [string]$Name, [scriptblock]$Status, [string]$Sha256)
    Add-Type -AssemblyName System.Net.Http
    $client = New-Object System.Net.Http.HttpClient
    try
    {
        $response = $client.GetAsync($Uri, [System.Net.Http.HttpCompletionOption]::ResponseHeadersRead).GetAwaiter().GetResult()
        $null = $response.EnsureSuccessStatusCode()
        # A total of 0 tells RunEngine that the size is unknown.
        $total = $response.Content.Headers.ContentLength
        if ($null -eq $total) { $total = 0 }
        $source = $response.Content.ReadAsStreamAsync().GetAwaiter().GetResult()
        $target = [IO.File]::Create($Path)
        try
        {
            $buffer = New-Object byte[] 81920
            $done = 0L
            $reported = 0L
            while (($read = $source.Read($buffer, 0, $buffer.Length)) -gt 0)
            {
                $target.Write($buffer, 0, $read)
                $done += $read
                # One line a megabyte keeps the progress bar moving without flooding the wizard.
                if ($done - $reported -ge 1MB) { & $Status "DOWNLOAD $Name $done $total"; $reported = $done }
            }
            & $Status "DOWNLOAD $Name $done $total"
        }
        finally { $target.Dispose(); $source.Dispose() }
    }
    finally { $client.Dispose() }

    & $Status "VERIFY $Name"
    if ($total -gt 0 -and (Get-Item -LiteralPath $Path).Length -ne $total) { throw "$Name download is incomplete." }
    if ($Sha256 -and (Get-FileHash -LiteralPath $Path -Algorithm SHA256).Hash -ne $Sha256) { throw "$Name download does not match its SHA-256." }
}

function Get-QuadatecChannelManifest
{
    param([string]$ChannelUri)
    # {"installer": {"version", "path", "sha256"}, "profile": {"version", "path", "sha256", "installer"}};
    # each path is relative to the channel, and profile.installer is the lowest installer version it needs.
    Add-Type -AssemblyName System.Net.Http
    $client = New-Object System.Net.Http.HttpClient
    try { $client.GetStringAsync($ChannelUri + 'channel.json').GetAwaiter().GetResult() | ConvertFrom-Json }
    finally { $client.Dispose() }
}
