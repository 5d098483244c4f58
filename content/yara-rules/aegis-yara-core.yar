/*
 * GalvaLia core YARA rules, in the plainest working form: text strings (nocase/wide/ascii),
 * hex strings, any/all/N of them, metadata and tags.
 */

rule GalvaLia_Test_Marker : test
{
    meta:
        description = "GalvaLia's harmless test marker, for checking that file scanning works end to end"
        author = "GalvaLia"
        reference = "https://galvalia.invalid/docs/test-marker"
        date = "2026-01-15"
        score = 80
        license_url = "N/A"
    strings:
        $marker = "GALVALIA-TEST-MARKER-5c1e" ascii wide nocase
    condition:
        any of them
}

rule HKTL_Mimikatz_Strings : hacktool credential_access
{
    meta:
        description = "Command words of the Mimikatz credential dumper"
        author = "GalvaLia"
        reference = "https://attack.mitre.org/software/S0002/"
        score = 85
        license_url = "https://creativecommons.org/publicdomain/zero/1.0/"
    strings:
        $a = "sekurlsa::logonpasswords" ascii wide nocase
        $b = "lsadump::sam" ascii wide nocase
        $c = "gentilkiwi" ascii wide
    condition:
        any of them
}

rule SUSP_PowerShell_Download_Cradle : powershell
{
    meta:
        description = "PowerShell that downloads and runs a script in one line"
        author = "GalvaLia"
        reference = "https://attack.mitre.org/techniques/T1059/001/"
        score = 60
        license_url = "https://creativecommons.org/publicdomain/zero/1.0/"
    strings:
        $iex = "IEX" nocase
        $web = "Net.WebClient" nocase
        $dl = "DownloadString" nocase
    condition:
        all of them
}

rule MAL_CobaltStrike_Beacon_Config : cobaltstrike
{
    meta:
        description = "Cobalt Strike beacon configuration block, XOR-encoded with 0x69"
        author = "GalvaLia"
        reference = "https://attack.mitre.org/software/S0154/"
        score = 90
        license_url = "https://creativecommons.org/publicdomain/zero/1.0/"
    strings:
        $cfg = { 69 68 69 68 69 6B ?? ?? 69 6B 69 68 69 6B ?? ?? 69 6A }
        $cfg4 = { 2E 2F 2E 2F 2E 2C ?? ?? 2E 2C 2E 2F 2E 2C ?? ?? 2E }
    condition:
        uint16(0) == 0x5A4D and any of them
}
